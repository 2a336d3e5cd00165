// Stand-in for Android.Runtime.ResourceIdManager (Mono.Android): the generated Resource class calls it to
// update library resource ids; the ids here are the ones in Resource.Designer.cs, so nothing changes.
namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        public static void UpdateIdValues()
        {
        }
    }
}
