/*
 * Loads the user's farms from the fleet server into a picker, and on each selection fetches that
 * farm's machines, or all of the user's machines, and pins them on the map. The picker handler
 * always runs maschinenanfordern before maschinenanzeigen, because the two share only the
 * maschinenliste field. Fetching replaces or clears that list, and drawing rebuilds every pin from
 * it and zooms to the positioned machines. All REST calls use RestSharp's blocking Execute, so the
 * page waits for each server reply.
 */
namespace my_lorlaTra
{
    using static my_lorlaTra.App;
    using Maui.GoogleMaps;
    using Microsoft.Maui.Controls;
    using Newtonsoft.Json;
    using RestSharp;

    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// Stays null until the constructor's load succeeds, and its order matches picker indices
        /// from 1 onwards, because index 0 is "Alle".
        /// </summary>
        List<betriebesatztyp> betriebeliste;
        /// <summary>
        /// Written by maschinenanfordern and read by maschinenanzeigen: replaced on success,
        /// cleared on a failed response and left as it was after an exception.
        /// </summary>
        List<maschinensatztyp> maschinenliste = new List<maschinensatztyp>();
        /// <summary>
        /// Stays null unless a push token was stored earlier under this key.
        /// </summary>
        string _deviceToken;
        public MainPage()
        {
            InitializeComponent();
            if (Preferences.ContainsKey("mylorlaTra-PushToken"))
            {
                _deviceToken = Preferences.Get("mylorlaTra-PushToken", "");
            }
            // The server address and customer id come from App's static members through the using
            // static import.
            var client = new RestClient(global_server_flotte + "/api/Betriebe/Benutzer_Id/" + global_customer_id.ToString());
            var request = new RestRequest();
            request.Method = Method.Get;
            var position = new Position(48.843, 15.429);
            // Gives the map a fixed start region with a 1 km radius, which stays in place if
            // loading fails or no machine has a position.
            this.karte.MoveToRegion(MapSpan.FromCenterAndRadius(position, Distance.FromKilometers(1)));

            try
            {
                RestResponse response = client.Execute(request);
                // Any body of 10 characters or fewer, such as an empty JSON array, counts as no
                // farms, and a null body makes this check throw into the catch below.
                if (response.Content.Length > 10)
                {
                    betriebeliste = JsonConvert.DeserializeObject<List<betriebesatztyp>>(response.Content);
                    List<string> betriebnamen = new List<string>();
                    // Putting "Alle" first shifts every farm by one, so picker index i maps to
                    // betriebeliste[i - 1].
                    betriebnamen.Add("Alle");
                    betriebnamen.AddRange(betriebeliste.Select(b => b.Name));
                    this.cboBetriebe.ItemsSource = betriebnamen;
                    this.cboBetriebe.SelectedIndex = 0;
                }
                else
                {
                    this.DisplayAlert("Keine Betriebe vorhanden", "Legen Sie zuerst in der Weboberfläche Ihre Daten an.", "Ok");
                }
            }
            catch (Exception ex)
            {
                DisplayAlert("Fehler", "Fehler beim Laden der Daten. " + ex.Message, "Ok");
            }
        }

        private void cboBetriebe_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Index -1 (nothing selected) and index 0 both take the all-machines path. Index 2,
            // for example, loads betriebeliste[1].
            if (this.cboBetriebe.SelectedIndex > 0)
            {
                this.maschinenanfordern(this.betriebeliste[this.cboBetriebe.SelectedIndex - 1].Id);
            }
            else
            {
                // 0 tells maschinenanfordern to ask for all of the user's machines rather than one
                // farm's.
                this.maschinenanfordern(0);
            }
            // Runs even after a failed fetch, so it draws an empty list or the list kept from
            // before.
            this.maschinenanzeigen();

        }

        private void maschinenanzeigen()
        {
            var maxlong = -999.0;
            var maxbreit = -999.0;
            // 999 lies above and -999 below any valid latitude or longitude, so the first machine
            // with a position always replaces these minimums and maximums.
            var minlong = 999.0;
            var minbreit = 999.0;
            // Counts up with each pin, so later pins lie above earlier ones and each machine's
            // picture covers its own marker.
            var zindex = 0;


            karte.Pins.Clear();
            foreach (maschinensatztyp maschi in maschinenliste)
            {
                // Resetting first keeps trailer offsets from growing with every redraw of the same
                // list.
                maschi.Versatz = 0;
            }
            foreach (maschinensatztyp maschi in maschinenliste)
            {
                try
                {
                    // Machines without both coordinates get no pins and do not affect the map
                    // bounds.
                    if (maschi.PositionB != null && maschi.PositionL != null)
                    {
                        // Auswerten ob Anhänger für Zugmaschine -> Versatz addieren
                        if (maschi.Referenzmaschine_Id > 0)
                        {
                            // Each trailer raises its positioned towing machine's counter and
                            // takes the new value, so the first trailer in list order gets 1 and
                            // the second gets 2.
                            foreach (maschinensatztyp masch in maschinenliste)
                            {
                                if (masch.PositionB != null && masch.PositionL != null)
                                {
                                    if (masch.Id == maschi.Referenzmaschine_Id)
                                    {

                                        masch.Versatz = masch.Versatz + 1; // Anzahl weiterer Anhänger
                                        maschi.Versatz = masch.Versatz;
                                        break;
                                    }
                                }

                            }
                        }
                        // Treats the stored time as UTC. A missing time or lookup failure throws
                        // into the per-machine catch, so only this machine is skipped.
                        DateTime utcTime = maschi.Datum_Zeit.Value;
                        TimeZoneInfo cetTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Central European Standard Time");
                        DateTime cetTime = TimeZoneInfo.ConvertTimeFromUtc(utcTime, cetTimeZone);
                        string datum = cetTime.ToString("dd-MM-yyyy HH:mm:ss");

                        string bildname = "marker"; // Zugmaschine 
                        double ymultiplikatorbild = 1.4;
                        double ymultiplikatormarker = 1;
                        // Anchor y values above 1 lift the icon that many icon heights above the
                        // position. A trailer with Versatz 2 gets a picture anchor of 3.4 and a
                        // marker anchor of 3.1, which stacks it above its towing machine.
                        if (maschi.Referenzmaschine_Id > 0)
                        {
                            bildname = "marker2"; // Anhängemaschine

                            ymultiplikatorbild = 1.4 + maschi.Versatz.Value * 1;

                            ymultiplikatormarker = 1.4 + maschi.Versatz.Value * 0.85;
                        }

                        // Pin 1
                        var pin = new Pin
                        {
                            Label = maschi.Bezeichnung,
                            Address = datum,
                            Position = new Position((double)maschi.PositionB, (double)maschi.PositionL),
                            Icon = BitmapDescriptorFactory.FromBundle(Path.GetFileNameWithoutExtension(bildname)),
                            Anchor = new Microsoft.Maui.Graphics.Point(0.5, ymultiplikatormarker),
                            ZIndex = zindex
                        };
                        // The first pin is the generic marker. The second pin, at the same
                        // position, shows the machine's own picture.
                        karte.Pins.Add(pin);
                        zindex++;


                        // Pin 2
                        var pin2 = new Pin
                        {
                            Label = maschi.Bezeichnung,
                            Address = datum,
                            Position = new Position((double)maschi.PositionB, (double)maschi.PositionL),
                            Icon = BitmapDescriptorFactory.FromBundle(Path.GetFileNameWithoutExtension(maschi.Bildname.ToLower())),
                            Anchor = new Microsoft.Maui.Graphics.Point(0.5, ymultiplikatorbild),
                            ZIndex = zindex
                        };
                        // The picture is looked up by the lowercased Bildname without extension,
                        // and a null Bildname throws into the catch.
                        karte.Pins.Add(pin2);
                        zindex++;

                        if ((double)maschi.PositionB < minbreit) minbreit = (double)maschi.PositionB;
                        if ((double)maschi.PositionB > maxbreit) maxbreit = (double)maschi.PositionB;
                        if ((double)maschi.PositionL < minlong) minlong = (double)maschi.PositionL;
                        if ((double)maschi.PositionL > maxlong) maxlong = (double)maschi.PositionL;

                    }
                }
                catch (Exception ex)
                {
                    DisplayAlert("Fehler", "Maschine " + maschi.Bezeichnung + " kann nicht angezeigt werden. " + ex.Message, "Ok");
                }
            }
            // Only pinned machines set the bounds, so the map keeps its region when none is pinned.
            if (karte.Pins.Count > 0)
            {
                // Centres on the bounding box. Latitudes 48.8 and 49.0 give a centre of 48.9.
                var durchschnitt = (minbreit + maxbreit) / 2;
                var durchschnittlong = (maxlong + minlong) / 2;
                var diffbreit = maxbreit - minbreit;
                var difflong = maxlong - minlong;

                // The radius is the larger span in degrees times 100 miles, so a 0.2° span gives
                // 20 miles.
                var mapSpan = MapSpan.FromCenterAndRadius(new Position(durchschnitt, durchschnittlong), Distance.FromMiles(Math.Max(diffbreit, difflong) * 100));
                karte.MoveToRegion(mapSpan);
            }
        }

        private void maschinenanfordern(int betriebe_id)
        {
            string apiurl;
            if (betriebe_id == 0)
            {
                apiurl = global_server_flotte + "/api/Maschinen/maschinenMitNeuestemMesswert?benutzer_id=" + global_customer_id.ToString();
            }
            else
            {
                apiurl = global_server_flotte + "/api/Maschinen/maschinenMitNeuestemMesswertNachBetrieb?betrieb_id=" + betriebe_id.ToString();
            }
            try
            {
                using var client = new RestClient(apiurl);
                var request = new RestRequest();
                request.Method = Method.Get;
                RestResponse response = client.Execute(request);
                // Clearing on a failed response keeps the previous farm's machines from being
                // drawn again.
                if (response.IsSuccessful)
                {
                    // A successful but empty body deserialises to null and counts as no machines.
                    maschinenliste = JsonConvert.DeserializeObject<List<maschinensatztyp>>(response.Content) ?? new List<maschinensatztyp>();
                }
                else
                {
                    maschinenliste.Clear();
                }
            }
            catch (Exception ex)
            {
                // After an exception the previous list is kept, and the caller still draws it.
                DisplayAlert("Fehler", "Fehler beim Laden der Maschinen. " + ex.Message, "Ok");
            }
        }

        /// <summary>
        /// Pushes a new page onto the navigation stack each time it is clicked.
        /// </summary>
        private async void Info_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new InfoPage());
        }

        private async void Einstellungen_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new EinstPage());
        }
    }
}
