/*
 * Holds the app's shared data model and global state, and fetches an access token for the server
 * calls. The nested record types are plain property holders in the shape of the server's JSON
 * replies. Static fields keep the cached token with its expiry, the three server base addresses
 * and the customer details for the whole app. token.request_token reuses the cached token while it
 * is valid and otherwise requests a new one, and the constructor opens StartPage inside a
 * navigation stack.
 */
using Newtonsoft.Json;
using RestSharp;

namespace my_lorlaTra;

public partial class App : Application
{

    /// <summary>
    /// Shape of the token endpoint's JSON reply; the property names must match the JSON keys for
    /// JsonConvert to fill them.
    /// </summary>
    public class tokensatztyp
    {
        public string access_token { get; set; }
        public int expires_in { get; set; }
    }
    public class usersatztyp
    {
        public int id { get; set; }
        public string name { get; set; }
    }
    /// <summary>
    /// Plain data holder with no behaviour; the nullable position fields can be left empty when the
    /// data has no value for them.
    /// </summary>
    public class betriebesatztyp
    {
        public int Id { get; set; }

        public int Benutzer_Id { get; set; }

        public string Nummer { get; set; }

        public string Name { get; set; }

        public string Anschrift1 { get; set; }

        public string Anschrift2 { get; set; }

        public decimal PositionL { get; set; }

        public decimal PositionB { get; set; }

        public string Grenze_Punkte { get; set; }

        public string Grenze_Farbe { get; set; }

        public string Hintergrund_Farbe { get; set; }

        public float Grenze_Durchsicht { get; set; }

        public float Hintergrund_Durchsicht { get; set; }

        public decimal? PositionOben { get; set; }

        public decimal? PositionRechts { get; set; }

        public decimal? PositionUnten { get; set; }

        public decimal? PositionLinks { get; set; }

        public string Bildname { get; set; }



    }
    /// <summary>
    /// Plain data holder; every nullable field can stay null when the data carries no value for it.
    /// </summary>
    public class maschinensatztyp
    {
        public int Id { get; set; }

        public int Betrieb_Id { get; set; }

        public int Standort_Id { get; set; }

        public int Benutzer_Id { get; set; }

        public string Nummer { get; set; }

        public string Bezeichnung { get; set; }

        public string Gruppe { get; set; }

        public string Baujahr { get; set; }

        public int Radius_Standort { get; set; }

        public int Radius_Einsatzbereich { get; set; }

        public string Bildname { get; set; }

        public string Pfad_Farbe { get; set; }

        public float Pfad_Durchsicht { get; set; }

        public int? Messwert_Id { get; set; }

        public int? Tracker_Id { get; set; }

        public decimal? Spannung { get; set; }

        public DateTime? Datum_Zeit { get; set; }

        public decimal? PositionL { get; set; }

        public decimal? PositionB { get; set; }

        public int? Bewegung { get; set; }

        public decimal? Geschwindigkeit { get; set; }

        public decimal? Kurs { get; set; }

        public DateTime? Eingang_Datum_Zeit { get; set; }

        public int? Satelliten { get; set; }

        public int? Referenzmaschine_Id { get; set; }

        public int? PositionH { get; set; }

        public int? Tracker_Kennung { get; set; }

        public int? Versatz { get; set; }
    }




    /// <summary>
    /// UTC instant after which the cached token is requested again; it defaults to
    /// DateTime.MinValue until the first successful request.
    /// </summary>
    public static DateTime global_token_ablauf;

    public static string global_version_nummer = "1.0";
    public static string global_version_datum = "15.11.2024";
    public static string global_version_name = "Standard";

    /// <summary>
    /// An empty string means no usable token, which makes request_token fetch one.
    /// </summary>
    public static string global_access_token = "";

    // Base addresses of the token, user and fleet services.
    public static string global_server_token = "https://auth.farmtrack.example";
    public static string global_server_benutzer = "https://track.farmdata.example";
    public static string global_server_flotte = "https://fleet-tracking.example";

    public static string global_customer_name = "";
    public static int global_customer_id = 0;


    public static class token
    {
        /// <summary>
        /// Returns an empty string on every path, so callers read the result from
        /// global_access_token.
        /// </summary>
        public static string request_token()
        {

            // The cached token is reused only when it is non-empty and not yet expired.
            if ((global_access_token != "") && (DateTime.UtcNow < global_token_ablauf))
                return "";

            try
            {
                var client = new RestClient(global_server_token + "/connect/token");
                var request = new RestRequest();
                request.Method = RestSharp.Method.Post;
                request.AddHeader("content-type", "application/x-www-form-urlencoded");
                // Form-encoded OAuth 2.0 client credentials grant.
                request.AddParameter("grant_type", "client_credentials");
                request.AddParameter("scope", "api.read");
                request.AddParameter("client_id", "YOUR_CLIENT_ID");
                request.AddParameter("client_secret", "YOUR_CLIENT_SECRET");
                var response = client.Execute(request);
                // Content that cannot be parsed, or a null result dereferenced on the next line,
                // throws and lands in the catch.
                tokensatztyp tokendaten = JsonConvert.DeserializeObject<tokensatztyp>(response.Content);
                global_access_token = tokendaten.access_token;
                // Expiry is set 60 seconds early, so 3600 gives a token treated as valid for 3540
                // seconds; any value below 60 puts the expiry in the past.
                global_token_ablauf = DateTime.UtcNow.AddSeconds(tokendaten.expires_in - 60);
            }
            catch
            {
                // The expiry is left unchanged, but the empty token alone forces a new request on
                // the next call.
                global_access_token = "";
            }

            return "";
        }
    }


    public App()
    {
        InitializeComponent();

        // Wrapping StartPage in a NavigationPage lets later pages be pushed onto its stack.
        MainPage = new NavigationPage(new StartPage());
    }
}
