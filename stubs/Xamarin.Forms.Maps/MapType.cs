// Stand-in for Xamarin.Forms.Maps' MapType: how the map draws the ground.
namespace Xamarin.Forms.Maps
{
    public enum MapType
    {
        Street,
        Satellite
    }
}
