/*
 * Presents a fixed list of embedded game names. When one is tapped, it hands that name back to the
 * activity that started it for a result, then closes.
 */
using Android.App;
using Android.OS;
using Android.Views;
using Android.Content;
using Android.Widget;

namespace OraoX
{
    [Activity(Label = "ListGamesActivity")]
	public class ListGamesActivity : ListActivity
	{
		string[] items;
		
		protected override void OnCreate (Bundle bundle)
		{
			base.OnCreate (bundle);
			
			items = new string[]{
				"Manic Miner",
				"Boulder Dash",
    			"Jumping Jack", 
				"Space Invaders",
				"Avion",
				"Crvic",
				"Dvorac",
				"Labirint",
				"Breakout"
			};
			
			ListAdapter = new ArrayAdapter<string>(this, Android.Resource.Layout.SimpleListItem1, items);
			Title = "Select embedded game:";
		}
		
		protected override void OnListItemClick (ListView l, View v, int position, long id)
		{
			var result = new Intent ();
			// position indexes the same array the adapter was built from, so it always maps to the
			// tapped name; the result carries it under the extra key "Selected".
			result.PutExtra ("Selected", items[position]);
			SetResult(Android.App.Result.Ok, result);
			this.Finish();
		}
	}
}
