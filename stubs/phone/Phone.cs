// Stand-in for the phone: does what the MAUI platform does on a phone and no more. It starts the
// app from MauiProgram.CreateMauiApp(), shows App's window, answers the app's alerts with their
// accept button, prints the shown page and works its elements as a user's fingers would.
using System.Globalization;
using System.Reflection;
using Maui.GoogleMaps;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Handlers;
using my_lorlaTra;

namespace Stubs.Phone;

public sealed class Phone
{
    /// <summary>A phone's main display: 1080 x 2340 pixels at density 2.75, 393 x 851 units.</summary>
    public static readonly DisplayInfo PhoneDisplay = new(1080, 2340, 2.75, DisplayOrientation.Portrait, DisplayRotation.Rotation0);

    readonly TextWriter output;
    readonly MainLoop loop = new();
    readonly IMauiContext context;

    public Phone(TextWriter output, string storeFile, DisplayInfo? display = null)
    {
        this.output = output;
        Store = new Store(storeFile);
        PhoneDevice.Install(loop, Store, new PhoneDevice(output, display ?? PhoneDisplay));
        var services = new ServiceCollection();
        services.AddKeyedSingleton<Func<Page, AlertArguments, Task<bool>>>("Microsoft.Maui.Controls.DisplayAlert", (_, _) => Alert);
        context = new MauiContext(services.BuildServiceProvider());
    }

    public Store Store { get; }

    public Window Window { get; private set; }

    /// <summary>The page on top of the window's navigation stack.</summary>
    public Page Page => Window.Page is NavigationPage navigation ? navigation.CurrentPage : Window.Page;

    public static void SetServer(string address) =>
        App.global_server_token = App.global_server_benutzer = App.global_server_flotte = address.TrimEnd('/');

    public void Start()
    {
        var app = MauiProgram.CreateMauiApp().Services.GetRequiredService<IApplication>();
        // CreateWindow gets null here, where MAUI's Android activity passes an activation state,
        // so app code that reads that state sees null.
        Window = (Window)app.CreateWindow(null);
        var handler = new WindowHandler();
        handler.SetMauiContext(context);
        Window.Handler = handler;
        var alerts = typeof(Window).GetProperty("AlertManager", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Window);
        alerts.GetType().GetMethod("Subscribe").Invoke(alerts, null);
        Settle();
    }

    /// <summary>
    /// Each alert is printed and resolves to true at once, as if the accept button were pressed; on
    /// a device MAUI shows a dialog and resolves only after the user's tap.
    /// </summary>
    Task<bool> Alert(Page page, AlertArguments alert)
    {
        output.WriteLine($"ALERT {alert.Title}: {alert.Message}");
        return Task.FromResult(true);
    }

    /// <summary>Lets the app's work run out, then gives the shown page a handler so that its alerts come through.</summary>
    void Settle()
    {
        for (Page shown = null; shown != Page;)
        {
            loop.Settle(TimeSpan.FromSeconds(30));
            shown = Page;
            if (shown.Handler == null)
            {
                var handler = new Handler();
                handler.SetMauiContext(context);
                shown.Handler = handler;
                typeof(Page).GetMethod("FlushPendingActions", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(shown, new object[] { shown, EventArgs.Empty });
            }
            loop.Settle(TimeSpan.FromSeconds(30));
        }
    }

    /// <summary>The shown page's elements in tree order.</summary>
    public IEnumerable<Element> Elements => Descendants(Page);

    static IEnumerable<Element> Descendants(IVisualTreeElement element) =>
        element.GetVisualChildren().OfType<Element>().SelectMany(child => Descendants((IVisualTreeElement)child).Prepend(child));

    /// <summary>The element of the shown page with that x:Name, or a Button with that text.</summary>
    public T Find<T>(string name) where T : Element =>
        Elements.OfType<T>().FirstOrDefault(e => e.StyleId == name || e is Button button && button.Text == name)
        ?? throw new ArgumentException($"no {typeof(T).Name} '{name}' on this page");

    /// <summary>Runs one command line; false at quit.</summary>
    public bool Run(string line)
    {
        var words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
            return true;
        try
        {
            switch (words[0])
            {
                case "quit":
                    return false;
                case "type":
                    Find<Entry>(words[1]).Text = words.Length > 2 ? words[2] : "";
                    break;
                case "tap":
                    ((IButtonController)Find<View>(string.Join(' ', words.Skip(1)))).SendClicked();
                    break;
                case "toggle":
                    Find<Switch>(words[1]).IsToggled ^= true;
                    break;
                case "pick":
                    Find<Picker>(words[1]).SelectedIndex = int.Parse(words[2]);
                    break;
                case "back":
                    // The back command pops directly and without awaiting, skipping the page's
                    // OnBackButtonPressed, which Android's back button goes through before MAUI
                    // pops the page.
                    Page.Navigation.PopAsync();
                    break;
                default:
                    throw new ArgumentException("unknown command " + words[0]);
            }
        }
        catch (Exception e) when (e is ArgumentException or IndexOutOfRangeException or FormatException or InvalidCastException)
        {
            output.WriteLine("ERROR " + e.Message);
            return true;
        }
        Settle();
        Print();
        return true;
    }

    public void Print()
    {
        output.WriteLine("PAGE " + Page.Title);
        foreach (var element in Elements)
        {
            string line = element switch
            {
                Label label => "LABEL " + label.Text,
                Entry entry => $"ENTRY {entry.StyleId}: {entry.Text}",
                Button button => "BUTTON " + button.Text,
                ImageButton image => "IMAGEBUTTON " + image.StyleId,
                Switch toggle => $"SWITCH {toggle.StyleId}: {(toggle.IsToggled ? "on" : "off")}",
                Picker picker => $"PICKER {picker.StyleId}: " + string.Join(" | ", picker.Items.Select((item, i) => i == picker.SelectedIndex ? $"[{item}]" : item)),
                Maui.GoogleMaps.Map map => "MAP " + Region(map.VisibleRegion) + string.Concat(map.Pins.Select(pin =>
                    FormattableString.Invariant($"\nPIN {pin.Label} | {pin.Address} | {pin.Position.Latitude}, {pin.Position.Longitude} | {pin.Icon.Id} | {pin.Anchor.X:0.###}, {pin.Anchor.Y:0.###} | {pin.ZIndex}"))),
                _ => null,
            };
            if (line != null)
                output.WriteLine(line);
        }
    }

    static string Region(MapSpan span) => span == null ? "no region" :
        string.Format(CultureInfo.InvariantCulture, "centre {0}, {1} radius {2:0} m", span.Center.Latitude, span.Center.Longitude, span.Radius.Meters);

    /// <summary>Handlers with no platform view, which is all that a window or page needs here.</summary>
    sealed class Handler : ViewHandler<IView, object>
    {
        /// <summary>
        /// These handlers map no properties and their platform view is a bare object, unlike MAUI's
        /// Android handlers, which build native views, so sizes, colours and layout are never
        /// applied or measured.
        /// </summary>
        public Handler() : base(new PropertyMapper<IView, Handler>()) { }

        protected override object CreatePlatformView() => new();
    }

    sealed class WindowHandler : ElementHandler<IElement, object>
    {
        public WindowHandler() : base(new PropertyMapper<IElement, WindowHandler>()) { }

        protected override object CreatePlatformElement() => new();
    }
}
