/*
 * Holds resource id constants generated by the Android build tools, grouped in nested classes by
 * resource type, such as Xml.preferences, which the activity uses to load preference defaults. The
 * static constructor of each class calls ResourceIdManager.UpdateIdValues, so the ids are
 * refreshed on first use of that class. The private constructors keep these constant holders from
 * being instantiated.
 */
#pragma warning disable 1591

namespace OraoX {
	
	
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "1.0.0.0")]
	public partial class Resource {
		
		static Resource() {
			global::Android.Runtime.ResourceIdManager.UpdateIdValues();
		}
		
		/// <summary>
		/// Has an empty body, so calling it changes nothing.
		/// </summary>
		public static void UpdateIdValues() {
		}

		public partial class Array {
			
			// aapt resource value: 0x7f040000
			public const int entries_list_preference = 2130968576;
			
			// aapt resource value: 0x7f040001
			public const int entryvalues_list_preference = 2130968577;
			
			// aapt resource value: 0x7f040002
			public const int locations = 2130968578;
			
			static Array() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Array() {
			}
		}
		
		public partial class Attribute {
			
			static Attribute() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Attribute() {
			}
		}
		
		public partial class Drawable {
			
			// aapt resource value: 0x7f020000
			public const int ic_launcher_orao = 2130837504;
			
			// aapt resource value: 0x7f020001
			public const int Icon = 2130837505;
			
			static Drawable() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Drawable() {
			}
		}
		
		public partial class Xml {
			
			// aapt resource value: 0x7f030000
			public const int preferences = 2130903040;
			
			static Xml() {
				global::Android.Runtime.ResourceIdManager.UpdateIdValues();
			}
			
			private Xml() {
			}
		}
	}
}
#pragma warning restore 1591
