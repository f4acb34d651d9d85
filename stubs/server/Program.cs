// Stand-in for the app's three backend services (token, user and fleet service) on one loopback
// address, answering from data.json beside it. Start: dotnet run --project stubs/server [--urls URL]
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Stubs.Server;

public static class Server
{
    static readonly string[] Messwertfelder =
    {
        "Messwert_Id", "Tracker_Id", "Spannung", "Datum_Zeit", "PositionL", "PositionB", "Bewegung",
        "Geschwindigkeit", "Kurs", "Eingang_Datum_Zeit", "Satelliten", "PositionH",
    };

    /// <summary>The device records posted to /api/Mobilgeraete, in arrival order.</summary>
    public static List<JsonObject> Mobilgeraete { get; } = new();

    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        if (builder.Configuration["urls"] == null)
            builder.WebHost.UseUrls("http://127.0.0.1:5080");
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var app = builder.Build();
        var daten = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")))!;
        JsonArray Liste(string name) => daten[name]!.AsArray();
        IEnumerable<JsonObject> Mit(string liste, string feld, int wert) =>
            Liste(liste).Select(n => n!.AsObject()).Where(o => (int?)o[feld] == wert);

        app.MapPost("/connect/token", (HttpRequest request) =>
        {
            var form = request.HasFormContentType ? request.Form : FormCollection.Empty;
            bool bekannt = Liste("clients").Any(c => (string?)c!["client_id"] == form["client_id"] && (string?)c["client_secret"] == form["client_secret"]);
            if (form["grant_type"] != "client_credentials")
                return Results.BadRequest(new { error = "unsupported_grant_type" });
            if (!bekannt)
                return Results.BadRequest(new { error = "invalid_client" });
            return Results.Ok(new { access_token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)), expires_in = 3600 });
        });

        app.MapGet("/api/Benutzer/byAppUserAndAppHash", (string? appUser, string? appHash) =>
        {
            var benutzer = Liste("users").FirstOrDefault(u => (string?)u!["appUser"] == appUser && (string?)u["appHash"] == appHash);
            return benutzer == null ? Results.Text("No user found", statusCode: 404) : Results.Ok(new { id = (int)benutzer["id"]!, name = (string?)benutzer["name"] });
        });

        app.MapPost("/api/Mobilgeraete", (JsonObject geraet) =>
        {
            lock (Mobilgeraete)
                Mobilgeraete.Add(geraet);
            Console.WriteLine("Mobilgeraet: " + geraet.ToJsonString());
            return Results.Created("/api/Mobilgeraete", geraet);
        });

        app.MapGet("/api/Betriebe/Benutzer_Id/{id:int}", (int id) => Results.Json(new JsonArray(Mit("betriebe", "Benutzer_Id", id).Select(b => b.DeepClone()).ToArray())));

        JsonArray MitNeuestemMesswert(IEnumerable<JsonObject> maschinen) => new(maschinen.Select(m =>
        {
            var satz = m.DeepClone().AsObject();
            var messwert = Mit("messwerte", "Maschine_Id", (int)m["Id"]!)
                .OrderByDescending(w => w["Datum_Zeit"] == null ? DateTime.MinValue : (DateTime)w["Datum_Zeit"]!)
                .FirstOrDefault();
            foreach (var feld in Messwertfelder)
                satz[feld] = messwert?[feld]?.DeepClone();
            return (JsonNode)satz;
        }).ToArray());

        app.MapGet("/api/Maschinen/maschinenMitNeuestemMesswert", (int benutzer_id) => Results.Json(MitNeuestemMesswert(Mit("maschinen", "Benutzer_Id", benutzer_id))));
        app.MapGet("/api/Maschinen/maschinenMitNeuestemMesswertNachBetrieb", (int betrieb_id) => Results.Json(MitNeuestemMesswert(Mit("maschinen", "Betrieb_Id", betrieb_id))));
        return app;
    }
}
