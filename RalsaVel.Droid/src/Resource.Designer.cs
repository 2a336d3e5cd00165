#pragma warning disable 1591
namespace RalsaVel.Droid
{
	[System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "13.2.0.93")]
	public partial class Resource
	{
		static Resource()
		{
			global::Android.Runtime.ResourceIdManager.UpdateIdValues();
		}
		
		public partial class Style {
			static Style()
			{
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Style() {
			}
			
		}
		
		public partial class Styleable {
			
			static Styleable() {
				Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Styleable() {
			}
		}
		
		public partial class Xml {
			
			// aapt resource value: 0x7F120000
			public const int file_paths = 2131886080;
			
			// aapt resource value: 0x7F120001
			public const int image_share_filepaths = 2131886081;
			
			// aapt resource value: 0x7F120002
			public const int standalone_badge = 2131886082;
			
			// aapt resource value: 0x7F120003
			public const int standalone_badge_gravity_bottom_end = 2131886083;
			
			// aapt resource value: 0x7F120004
			public const int standalone_badge_gravity_bottom_start = 2131886084;
			
			// aapt resource value: 0x7F120005
			public const int standalone_badge_gravity_top_start = 2131886085;
			
			// aapt resource value: 0x7F120006
			public const int standalone_badge_offset = 2131886086;
			
			// aapt resource value: 0x7F120007
			public const int xamarin_essentials_fileprovider_file_paths = 2131886087;
			
			static Xml() {
				Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Xml() {
			}
		}
	}
}
#pragma warning restore 1591
