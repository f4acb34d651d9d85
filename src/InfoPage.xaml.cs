using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

namespace my_lorlaTra;

public partial class InfoPage : ContentPage
{
    //variable für Bildschirmbreite und Bildschirmhöhe
    public double bildschirmbreite;
    public double bildschirmhöhe;

    //Konstruktor
    public InfoPage()
    {
        //xaml initialisieren
        InitializeComponent();

        //Paadding abhängig vom OS anpassen
        if (Device.RuntimePlatform == "iOS")
        {
            // iOS gets 20 extra top padding; every other platform keeps the same -5 as the XAML
            // default.
            grdInfo.Padding = new Thickness(5, 20, 5, 0);
        }
        else
        {
            grdInfo.Padding = new Thickness(5, -5, 5, 0);
        }

        //Funktion Positionieren aufrufen
        Positionieren();

        //Version und Name mit global variable befüllen
        lblVersionNummer.Text = App.global_version_nummer;
        // App globals must be set before this page is constructed, since the labels are filled
        // only once here.
        lblVersionName.Text = App.global_version_name;
        lblVersionDatum.Text = App.global_version_datum;

    }

    //browser öffnen mit Homepage
    private void ButtonWeb_Clicked(object sender, EventArgs e)
    {
        // OpenAsync is not awaited, so the handler returns at once and any failure goes
        // unobserved.
        Launcher.OpenAsync(new Uri("https://www.firma.example"));
    }

    //browser öffnen mit Datenschutz
    private void ButtonDS_Clicked(object sender, EventArgs e)
    {
        Launcher.OpenAsync(new Uri("https://www.firma.example/de/datenschutz-smartbeam-app"));
    }

    //funktion positionierung - Bildschirmauflösung auslesen und elemente anpassen
    public void Positionieren()
    {
        // Pixel size divided by density gives device-independent units, the same units as FontSize
        // and layout; e.g. 750 px at density 2 gives 375. The result is rounded to whole units
        // before storing.
        bildschirmbreite = Convert.ToInt32(Math.Round(DeviceDisplay.Current.MainDisplayInfo.Width / DeviceDisplay.Current.MainDisplayInfo.Density));
        bildschirmhöhe = Convert.ToInt32(Math.Round(DeviceDisplay.Current.MainDisplayInfo.Height / DeviceDisplay.Current.MainDisplayInfo.Density));

        //bildschirmauflösung von kleineren geräten wie iPhone SE
        if (bildschirmhöhe < 600)
        {
            // Only shrinks, never restores; the XAML sizes of 20 stay when the height is 600 or
            // more.
            lblName.FontSize = 18;
            lblVersion.FontSize = 14;
            lblVersionNummer.FontSize = 14;
            lblVersionDatum.FontSize = 14;
            lblVersionName.FontSize = 14;

            lblImpressum.FontSize = 18;
            lblImpressum1.FontSize = 14;
            lblImpressum2.FontSize = 14;
            lblImpressum3.FontSize = 14;
            lblImpressum4.FontSize = 14;
        }
    }
}
