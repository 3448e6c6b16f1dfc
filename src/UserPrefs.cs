/*
 * Shows the settings screen built from the preferences XML resource; PreferenceActivity saves each
 * edit to the app's default shared preferences.
 */
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.OS;
using Android.Preferences;

namespace OraoX
{
	[Activity (Label = "UserPrefs")]			
	public class UserPrefs : PreferenceActivity
	{
		protected override void OnCreate (Bundle savedInstance)
		{
			base.OnCreate (savedInstance);

			AddPreferencesFromResource (Resource.Xml.preferences);
		}
		
	}

}
