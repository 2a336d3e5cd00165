/*
 * XAML page whose constructor only loads its markup, compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalsaVel
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class MediaFormsPage : ContentPage
	{
		public MediaFormsPage ()
		{
			InitializeComponent ();
        }
    }
}
