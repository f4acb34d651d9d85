using System.Net;
using System.Net.Sockets;
using Maui.GoogleMaps;
using my_lorlaTra;
using Stubs.Phone;
using Stubs.Server;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace my_lorlaTra.Tests;

public class AppTests : IDisposable
{
    static readonly string Server = StartServer();

    readonly string store = Path.GetTempFileName();
    readonly StringWriter output = new();
    Phone phone;

    static string StartServer()
    {
        // Port 0 lets the operating system pick a free port; once StartAsync has bound it, Urls
        // holds the real address, which tests then pass to Phone.SetServer.
        var app = Stubs.Server.Server.Build(new[] { "--urls", "http://127.0.0.1:0" });
        app.StartAsync().GetAwaiter().GetResult();
        return app.Urls.First();
    }

    /// <summary>
    /// Gives the address of a loopback port that was free a moment ago and has no listener now, so
    /// the app's requests there are refused and its failure paths run.
    /// </summary>
    static string DeadServer()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        listener.Stop();
        return "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public AppTests()
    {
        // GetTempFileName leaves an empty file, and Store would fail to parse empty text as JSON,
        // so it is deleted to make Store start with no saved values.
        File.Delete(store);
        // Signed-in user, token and received device records are statics that outlive a test, so
        // each test starts from zero, an empty token and no records.
        App.global_customer_id = 0;
        App.global_access_token = "";
        Stubs.Server.Server.Mobilgeraete.Clear();
    }

    public void Dispose() => File.Delete(store);

    /// <summary>Starts the app as the phone does, against the given server (the stand-in by default).</summary>
    void Start(DisplayInfo? display = null, string server = null)
    {
        // A new Phone over the same store file means a second Start in one test sees whatever the
        // first run saved.
        phone = new Phone(output, store, display);
        // The address is set before Start so that requests the app makes while starting, such as
        // an automatic login, already go to this server.
        Phone.SetServer(server ?? Server);
        phone.Start();
    }

    void Run(params string[] commands)
    {
        foreach (var command in commands)
            phone.Run(command);
    }

    /// <summary>
    /// Extra commands run after the two fields are typed and before Anmelden is tapped, which is
    /// how a test turns the stay-signed-in switch off for that login.
    /// </summary>
    void Login(string user, string password, params string[] more) =>
        Run(new[] { "type txtUsername " + user, "type txtPassword " + password }.Concat(more).Append("tap Anmelden").ToArray());

    /// <summary>
    /// Reads the secure part of the store file directly; a key that was never set gives null.
    /// </summary>
    string Secret(string key) => phone.Store.Get<string>(key, null, Store.Secure);

    /// <summary>
    /// Each pin becomes label, icon id and anchor Y rounded to two places, so "Traktor Fendt marker
    /// 1" is label "Traktor Fendt", icon "marker", anchor Y 1; labels may hold spaces.
    /// </summary>
    string[] Pins => phone.Find<Maui.GoogleMaps.Map>("karte").Pins.Select(p => FormattableString.Invariant($"{p.Label} {p.Icon.Id} {p.Anchor.Y:0.##}")).ToArray();

    [Fact]
    public void Start_shows_the_login_in_a_navigation_page()
    {
        Start();

        Assert.IsType<NavigationPage>(phone.Window.Page);
        Assert.IsType<StartPage>(phone.Page);
        Assert.Equal("Version 1.0 vom 15.11.2024", phone.Find<Label>("lblInfo").Text);
        Assert.True(phone.Find<Switch>("chkangemeldet").IsToggled);
    }

    [Fact]
    public void Login_opens_the_main_page_and_keeps_the_user()
    {
        Start();
        Login("hofer", "Traktor24");

        Assert.IsType<MainPage>(phone.Page);
        // The login page stays below the main page, so the stack holds two pages.
        Assert.Equal(2, phone.Page.Navigation.NavigationStack.Count);
        Assert.Equal(3, App.global_customer_id);
        // Exactly one device record was posted, and its obenid carries the signed-in user's id, 3.
        Assert.Equal(3, (int)Assert.Single(Stubs.Server.Server.Mobilgeraete)["obenid"]);
        Assert.Equal(1, Preferences.Get("mylorlaTra-Angemeldet", -1));
        Assert.Equal("hofer", Preferences.Get("mylorlaTra-Username", ""));
        Assert.Equal("Traktor24", Secret("mylorlaTra-Password"));
    }

    [Fact]
    public void Stay_signed_in_follows_the_switch()
    {
        Start();
        Login("hofer", "Traktor24");
        // Starting again on the same store reopens the app already signed in, straight onto the
        // main page.
        Start();
        Assert.IsType<MainPage>(phone.Page);

        // With the store gone, the next Start shows the login, whose switch is on by default.
        File.Delete(store);
        Start();
        // Turning the switch off before the tap makes the login save neither the user name nor the
        // password.
        Login("hofer", "Traktor24", "toggle chkangemeldet");
        Assert.Equal("", Preferences.Get("mylorlaTra-Username", "-"));
        Assert.Null(Secret("mylorlaTra-Password"));
        Start();
        Assert.IsType<StartPage>(phone.Page);
        Assert.False(phone.Find<Switch>("chkangemeldet").IsToggled);
    }

    [Fact]
    public void Demo_opens_the_demo_users_farm()
    {
        Start();
        Run("tap als Demobenutzer anmelden");

        Assert.IsType<MainPage>(phone.Page);
        Assert.Equal(new[] { "Alle", "Demohof" }, phone.Find<Picker>("cboBetriebe").Items);
    }

    [Fact]
    public void Register_opens_the_account_page()
    {
        Start();
        Run("tap Jetzt registrieren");

        Assert.Contains("OPENED https://www.farmdata.example/home/mein-konto/", output.ToString());
    }

    [Fact]
    public void Farm_picker_holds_all_and_the_users_farms()
    {
        Start();
        Login("hofer", "Traktor24");

        var picker = phone.Find<Picker>("cboBetriebe");
        Assert.Equal(new[] { "Alle", "Hof Hofer", "Waldhof" }, picker.Items);
        Assert.Equal(0, picker.SelectedIndex);
    }

    [Fact]
    public void Map_shows_the_picked_farms_machines()
    {
        Start();
        Login("hofer", "Traktor24");

        var farm = new[]
        {
            "Traktor Fendt marker 1", "Traktor Fendt traktor 1.4",
            "Kipper marker2 2.25", "Kipper kipper 2.4",
            "Güllefass marker2 3.1", "Güllefass guellefass 3.4",
        };
        // Index 0, "Alle", shows the machines of both farms: the three Hof Hofer machines first,
        // then the Waldhof tractor.
        Assert.Equal(farm.Concat(new[] { "Traktor Steyr marker 1", "Traktor Steyr traktor 1.4" }), Pins);
        var region = phone.Find<Maui.GoogleMaps.Map>("karte").VisibleRegion;
        Assert.Equal(48.7065, region.Center.Latitude, 6);
        Assert.Equal(14.3565, region.Center.Longitude, 6);
        // FromMiles gives 163.1 × 1609.344 = 262484.0064 metres, compared to three decimal places.
        Assert.Equal(Distance.FromMiles(163.1).Meters, region.Radius.Meters, 3);

        // Index 1 is Hof Hofer, so only its three machines keep pins and the region moves to
        // 48.611, 15.172 with radius 0.
        Run("pick cboBetriebe 1");
        Assert.Equal(farm, Pins);
        region = phone.Find<Maui.GoogleMaps.Map>("karte").VisibleRegion;
        Assert.Equal(new Position(48.611, 15.172), region.Center);
        Assert.Equal(0, region.Radius.Meters);
    }

    [Fact]
    public void Info_shows_the_version_and_opens_the_web_pages()
    {
        Start();
        Run("tap als Demobenutzer anmelden", "tap cmdInfo");

        Assert.IsType<InfoPage>(phone.Page);
        Assert.Equal("1.0", phone.Find<Label>("lblVersionNummer").Text);
        Assert.Equal("Standard", phone.Find<Label>("lblVersionName").Text);
        Assert.Equal("15.11.2024", phone.Find<Label>("lblVersionDatum").Text);
        Run("tap www.firma.example", "tap Datenschutz");
        // The trailing newline makes this check match only the bare site address and not the
        // longer privacy page URL.
        Assert.Contains("OPENED https://www.firma.example/\n", output.ToString());
        Assert.Contains("OPENED https://www.firma.example/de/datenschutz-smartbeam-app\n", output.ToString());
    }

    [Fact]
    public void Logout_signs_out_and_shows_a_new_login()
    {
        Start();
        Login("hofer", "Traktor24");
        // The window's root page is kept so that the test can show logout replaces it with a new
        // navigation page.
        var login = phone.Window.Page;
        Run("tap cmdEinstellungen", "tap Abmelden");

        Assert.Equal(0, Preferences.Get("mylorlaTra-Angemeldet", -1));
        Assert.Equal("", Preferences.Get("mylorlaTra-Username", "-"));
        Assert.NotSame(login, phone.Window.Page);
        Assert.IsType<NavigationPage>(phone.Window.Page);
        Assert.IsType<StartPage>(phone.Page);
    }

    [Fact]
    public void Token_is_fetched_and_kept_until_a_minute_before_expiry()
    {
        Start();
        App.token.request_token();
        var token = App.global_access_token;

        Assert.NotEqual("", token);
        // The server grants 3600 seconds and the app keeps the token until one minute before then,
        // so expiry lies about 3540 seconds ahead; the range allows up to 10 seconds of test run
        // time.
        Assert.InRange((App.global_token_ablauf - DateTime.UtcNow).TotalSeconds, 3530, 3540);
        App.token.request_token();
        Assert.Equal(token, App.global_access_token);
    }

    [Fact]
    public void Token_is_fetched_again_once_expired_and_cleared_when_the_fetch_fails()
    {
        Start();
        App.token.request_token();
        var token = App.global_access_token;

        // Moving expiry one second into the past forces a fresh fetch, and the server hands out a
        // new random 16-byte token each time, so it differs.
        App.global_token_ablauf = DateTime.UtcNow.AddSeconds(-1);
        App.token.request_token();
        Assert.NotEqual(token, App.global_access_token);

        App.global_token_ablauf = DateTime.UtcNow.AddSeconds(-1);
        // With expiry passed and nothing listening at the server address, the fetch fails and the
        // app clears the token to an empty string.
        Phone.SetServer(DeadServer());
        App.token.request_token();
        Assert.Equal("", App.global_access_token);
    }

    [Fact]
    public void Login_input_and_server_errors_are_shown()
    {
        Start(server: DeadServer());
        Login("hof", "Traktor24");
        Login("hofer", "Tra");
        // Only the two input errors appear, so these logins stop at the input checks before the
        // unreachable server is contacted.
        Assert.Equal(
            "ALERT Eingabefehler: Bitte tragen Sie einen gültigen Benutzernamen ein\n" +
            "ALERT Eingabefehler: Bitte tragen Sie ein gültiges Passwort ein\n",
            string.Concat(output.ToString().Split('\n').Where(l => l.StartsWith("ALERT")).Select(l => l + "\n")));

        // Valid input now reaches the dead server and fails with the no-answer message.
        Login("hofer", "Traktor24");
        Assert.Contains("ALERT Fehler bei der Anmeldung: Server antwortet nicht", output.ToString());

        Phone.SetServer(Server);
        // Against the live server, the wrong password is rejected and the login page stays shown.
        Login("hofer", "Traktor25");
        Assert.Contains("ALERT Fehler bei der Anmeldung: Ungültiger Benutzername oder ungültiges Passwort", output.ToString());
        Assert.IsType<StartPage>(phone.Page);
    }

    [Fact]
    public void A_password_from_an_older_version_moves_to_secure_storage()
    {
        // The store's empty-named part is where Preferences keeps its values, so this imitates a
        // password saved as a plain preference; on start the app moves it into the secure part.
        File.WriteAllText(store, """{"":{"mylorlaTra-Angemeldet":"1","mylorlaTra-Username":"hofer","mylorlaTra-Password":"Traktor24"}}""");
        Start();

        Assert.IsType<MainPage>(phone.Page);
        Assert.False(Preferences.ContainsKey("mylorlaTra-Password"));
        Assert.Equal("Traktor24", Secret("mylorlaTra-Password"));
    }

    [Fact]
    public void Switch_thumb_colour_follows_its_state()
    {
        Start();
        var toggle = phone.Find<Switch>("chkangemeldet");

        Run("toggle chkangemeldet");
        // Off gives a light grey thumb, #eeeeee; switched back on, it returns to #0066B1.
        Assert.Equal(Color.FromArgb("#eeeeee"), toggle.ThumbColor);
        Run("toggle chkangemeldet");
        Assert.Equal(Color.FromArgb("#0066B1"), toggle.ThumbColor);
    }

    [Fact]
    public void A_user_without_farms_is_told_so()
    {
        Start();
        Login("leer", "Leerlauf1");

        Assert.IsType<MainPage>(phone.Page);
        Assert.Contains("ALERT Keine Betriebe vorhanden:", output.ToString());
        // With no farms, the picker is left with no entries, not even "Alle".
        Assert.Empty(phone.Find<Picker>("cboBetriebe").Items);
    }

    [Fact]
    public void Machines_without_measurement_or_time_get_no_pin()
    {
        Start();
        Login("hofer", "Traktor24");
        // Index 2 is Waldhof: its Hoftrac gets an alert and no pin, and only the Steyr tractor is
        // drawn.
        Run("pick cboBetriebe 2");

        Assert.Contains("ALERT Fehler: Maschine Hoftrac kann nicht angezeigt werden.", output.ToString());
        Assert.Equal(new[] { "Traktor Steyr marker 1", "Traktor Steyr traktor 1.4" }, Pins);
        Run("pick cboBetriebe 1");
        // On Hof Hofer the Mähwerk gets no pin either, but the test only checks that it is
        // missing.
        Assert.DoesNotContain(Pins, pin => pin.StartsWith("Mähwerk"));
    }

    [Fact]
    public void Info_labels_shrink_on_a_small_display()
    {
        // 640 × 1136 pixels at density 2 is 320 × 568 units, smaller than the default 393 × 851,
        // and the info labels shrink to 14 and 18.
        Start(new DisplayInfo(640, 1136, 2, DisplayOrientation.Portrait, DisplayRotation.Rotation0));
        Run("tap als Demobenutzer anmelden", "tap cmdInfo");
        Assert.Equal(14, phone.Find<Label>("lblVersion").FontSize);
        Assert.Equal(18, phone.Find<Label>("lblImpressum").FontSize);

        // The default display gives the larger size, 20.
        Start();
        Run("tap als Demobenutzer anmelden", "tap cmdInfo");
        Assert.Equal(20, phone.Find<Label>("lblVersion").FontSize);
    }
}
