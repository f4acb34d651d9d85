/*
 * Settings page whose logout button clears the stored login flag and credentials, then restarts
 * navigation at the start page.
 */
namespace my_lorlaTra;

public partial class EinstPage : ContentPage
{

	public EinstPage()
	{
		InitializeComponent();
	}

	private void ButtonAbmelden_Clicked(object sender, EventArgs e)
	{
		Preferences.Set("mylorlaTra-Angemeldet", 0);
		Preferences.Set("mylorlaTra-Username", "");
		Preferences.Set("mylorlaTra-Password", "");
		// Replacing MainPage discards the existing navigation stack, so back navigation cannot
		// return here.
		Application.Current.MainPage = new NavigationPage(new StartPage());
	}
}
