/*
 * Marks the Android launcher activity, which handles size, orientation, UI mode and density
 * changes itself rather than being recreated.
 */
using Android.App;
using Android.Content.PM;

namespace my_lorlaTra;

[Activity(Theme = "@style/Maui.MainTheme.NoActionBar", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density)]
public class MainActivity : MauiAppCompatActivity
{
}
