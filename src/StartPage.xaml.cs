/*
 * Shows the login screen and signs the user in against the user service. The password is turned
 * into a digit-derived string, which is sent with the username as a GET query. On success the
 * customer id goes into the App-level globals, the device is registered with a POST, and MainPage
 * is pushed. The remember toggle controls what is kept: Preferences hold the flag, username,
 * first-login time and push token, and SecureStorage holds the password.
 */
namespace my_lorlaTra;

using System;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using RestSharp;
using Newtonsoft.Json;
using static my_lorlaTra.App;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Devices;
using Microsoft.Maui.ApplicationModel;


public partial class StartPage : ContentPage
{

	public StartPage()
    {
        InitializeComponent();
        Startbild.Source = "logo.png";
        Startbild.Aspect = Aspect.AspectFit;
        lblInfo.Text = "Version "+ global_version_nummer + " vom " + global_version_datum;

        // The default of 1 turns the toggle on for a fresh install, but with no stored username
        // the empty text keeps gespeichertAnmelden from calling anmelden.
        if (Preferences.Get("mylorlaTra-Angemeldet", 1) == 1)
        {
            chkangemeldet.IsToggled = true;
            txtUsername.Text = Preferences.Get("mylorlaTra-Username", string.Empty);
            gespeichertAnmelden();
        }
        else
        {
            chkangemeldet.IsToggled = false;
        }


    }

    /// <summary>
    /// Runs unawaited from the constructor, so the page appears before the stored password is read
    /// and any automatic login starts.
    /// </summary>
    async void gespeichertAnmelden()
    {
        string passwort = null;
        try
        {
            passwort = await SecureStorage.Default.GetAsync("mylorlaTra-Password");
            // A password still held in Preferences is moved into SecureStorage and deleted from
            // Preferences, so later reads find it in SecureStorage only.
            if (string.IsNullOrEmpty(passwort))
            {
                passwort = Preferences.Get("mylorlaTra-Password", string.Empty);
                if (passwort != "")
                {
                    await SecureStorage.Default.SetAsync("mylorlaTra-Password", passwort);
                    Preferences.Remove("mylorlaTra-Password");
                }
            }
        }
        catch (Exception)
        {
            // Any storage failure leaves the password empty, which skips the automatic login
            // below.
            passwort = "";
        }
        txtPassword.Text = passwort ?? "";
        if(txtUsername.Text != "" && txtPassword.Text != "")
        {
            await anmelden();
        }
    }

	async Task anmelden()
	{
        // Both fields need at least four characters; otherwise the field gets focus and no request
        // is sent.
        if (txtUsername.Text.Length < 4)
        {
            DisplayAlert("Eingabefehler", "Bitte tragen Sie einen gültigen Benutzernamen ein", "Ok");
            txtUsername.Focus();
            return;
        }
        if (txtPassword.Text.Length < 4)
        {
            DisplayAlert("Eingabefehler", "Bitte tragen Sie ein gültiges Passwort ein", "Ok");
            txtPassword.Focus();
            return;
        }


        string zeigerResult = "";
        string NumStr = "";
        string NumStr2 = "";
        string ResultStr = "";
        string Satz = txtPassword.Text;

        try
        {
            // Each character's numeric code is appended in decimal, so "Ab" gives 65 and 98,
            // producing "6598"; a four-character minimum therefore yields at least eight digits.
            foreach (char z in Satz)
            NumStr2 += (int)z;
            for (int i = 1; i <= NumStr2.Length; i++)
            {
                // Zeros become 8, so every two-digit pair lies in 11..99. Pairs such as 00 or 40
                // would give roots that print as "0" or "2", too short for the Substring below.
                if (NumStr2.Substring(i - 1, 1) == "0")
                {
                    NumStr += "8";
                }
                else
                {
                    NumStr += NumStr2.Substring(i - 1, 1);
                }
            }
            // Each adjacent digit pair n gives sqrt(n/10), which lies between 1.04 and 3.15. The
            // digit after the pair, plus one, indexes into the root's string. For "6598" the first
            // step takes sqrt(6.5) ≈ 2.5495 and uses digit 9 to pick character 10.
            for (int i = 1; i <= NumStr.Length - 2; i++)
            {
                zeigerResult = Math.Sqrt(double.Parse(NumStr.Substring(i - 1, 1) + NumStr.Substring(i, 1)) / 10).ToString();
                ResultStr += zeigerResult.Substring(int.Parse(NumStr.Substring(i + 1, 1)) + 1, 1);
            }
            // The last two steps wrap around. The final pair uses the first digit as its index,
            // and the pair of last and first digit uses the second digit. ResultStr thus gets one
            // character per digit.
            zeigerResult = Math.Sqrt(double.Parse(NumStr.Substring(NumStr.Length - 2, 1) + NumStr.Substring(NumStr.Length - 1, 1)) / 10).ToString();
            ResultStr += zeigerResult.Substring(int.Parse(NumStr.Substring(0, 1)) + 1, 1);
            zeigerResult = Math.Sqrt(double.Parse(NumStr.Substring(NumStr.Length - 1, 1) + NumStr.Substring(0, 1)) / 10).ToString();
            ResultStr += zeigerResult.Substring(int.Parse(NumStr.Substring(1, 1)) + 1, 1);

        }
        catch(Exception ex)
        {
            DisplayAlert("Fehler", "Fehler bei der Passwortverschlüsseleung. "+ex.Message, "Ok");
        }

        // The token request runs on a worker thread and finishes before the user lookup starts.
        await Task.Run(App.token.request_token);

        var client = new RestClient(global_server_benutzer + "/api/Benutzer/byAppUserAndAppHash?appUser="+Uri.EscapeDataString(txtUsername.Text)+"&AppHash="+Uri.EscapeDataString(ResultStr));
        var request = new RestRequest();
        request.Method=Method.Get;
        try
        {
            var response = await client.ExecuteAsync(request);
            var content = response.Content;
            // An empty body is reported as the server not answering. A body containing "No user
            // found" is reported as wrong credentials, and anything else is parsed as the user
            // record.
            if (!string.IsNullOrEmpty(content) && content.IndexOf("No user found", 0) == -1)
            {
                var benutzer = JsonConvert.DeserializeObject<usersatztyp>(response.Content);
                global_customer_id = benutzer.id;
                global_customer_name = "";

                DateTime thisDay = DateTime.UtcNow;
                string erstanmeldung= Preferences.Get("mylorlaTra-Erstanmeldung", string.Empty);
                // The first-login time is written only once, in the default DateTime string
                // format. It is then read back so both the new and the existing case send the same
                // stored value.
                if (erstanmeldung == string.Empty)
                {
                    Preferences.Set("mylorlaTra-Erstanmeldung", thisDay.ToString());
                }
                erstanmeldung= Preferences.Get("mylorlaTra-Erstanmeldung", string.Empty);
                string Geraet =DeviceInfo.Manufacturer+" "+DeviceInfo.Model+" "+DeviceInfo.VersionString+" "+DeviceInfo.Name;
                string PushToken = Preferences.Get("mylorlaTra-PushToken", string.Empty);
                var client2 = new RestClient(new RestClientOptions(global_server_benutzer + "/api/Mobilgeraete"));

                var request2 = new RestRequest();
                request2.Method=Method.Post;
                request2.AddHeader("Content-Type", "application/json");
                // Serialized as the JSON body of the device registration. The last login uses a
                // fixed sortable format, unlike the first-login value.
                var mobilgeraet = new
                {
                    obenid = global_customer_id,
                    Geraet = Geraet,
                    appVersion = App.global_version_nummer,
                    ersteAnmeldung = erstanmeldung,
                    aktiv = 1,
                    Pushtoken = PushToken,
                    letzteAnmeldung = thisDay.ToString("yyyy-MM-ddTHH:mm:ss")
                };
                request2.AddJsonBody(mobilgeraet);
                await client2.ExecuteAsync(request2);

                // Eintragung in die Angemeldet-Tabelle vornehmen
                if (chkangemeldet.IsToggled)
                {
                    Preferences.Set("mylorlaTra-Angemeldet", 1);
                    Preferences.Set("mylorlaTra-Username", txtUsername.Text);
                    Preferences.Remove("mylorlaTra-Password");
                    await SecureStorage.Default.SetAsync("mylorlaTra-Password", txtPassword.Text);
                }
                else
                {
                    Preferences.Set("mylorlaTra-Angemeldet", 0);
                    Preferences.Set("mylorlaTra-Username", "");
                    Preferences.Remove("mylorlaTra-Password");
                    SecureStorage.Default.Remove("mylorlaTra-Password");
                }
                await Navigation.PushAsync(new MainPage());
                return;
            }
            else 
            {
                if(string.IsNullOrEmpty(content))
                {
                    DisplayAlert("Fehler bei der Anmeldung", "Server antwortet nicht", "Ok");
                }
                else
                {
                    DisplayAlert("Fehler bei der Anmeldung", "Ungültiger Benutzername oder ungültiges Passwort", "Ok");
                }
            }
        }
        catch(Exception ex)
        {
            DisplayAlert("Fehler", "Fehler bei der Benutzeranmeldung. "+ex.Message, "Ok");
        }
    }
    /// <summary>
    /// The button stays disabled until anmelden returns, so repeated taps cannot start parallel
    /// logins.
    /// </summary>
    async void Button_Clicked(object sender, EventArgs e)
    {
        cmdanmelden.IsEnabled = false;
        await anmelden();
        cmdanmelden.IsEnabled = true;
    } 
    /// <summary>
    /// Sets the customer id to 7 and opens MainPage without contacting the server.
    /// </summary>
    async void ButtonDemo_Clicked(object sender, EventArgs e)
    {
        global_customer_id = 7;
        await Navigation.PushAsync(new MainPage());
    }

    /// <summary>
    /// The thumb colour tracks the toggle: blue when on and light grey when off.
    /// </summary>
    void chkangemeldet_Toggled(object sender, ToggledEventArgs e)
    {
        if (e.Value)
        {
            chkangemeldet.ThumbColor = Color.FromHex("#0066B1");
        }
        else
        {
            chkangemeldet.ThumbColor = Color.FromHex("#eeeeee");
        }
    }
    async void ButtonRegistrieren_Clicked(object sender, EventArgs e)
    {
        await OpenBrowserAsync();
    }

    /// <summary>
    /// Opens the account web page through the platform launcher.
    /// </summary>
    public async Task OpenBrowserAsync()
    {
        await Launcher.OpenAsync("https://www.farmdata.example/home/mein-konto/");
    }


    }
