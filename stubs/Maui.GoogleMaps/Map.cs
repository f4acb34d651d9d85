// Stand-in for the Maui.GoogleMaps map package, which the package registry does not serve.
// It draws nothing: the map keeps its pins and the last region it was moved to, so that they
// can be read back.
namespace Maui.GoogleMaps
{
    public enum MapType { Street, Satellite, Hybrid, None }

    public readonly record struct Position(double Latitude, double Longitude);

    public readonly record struct Distance(double Meters)
    {
        public static Distance FromKilometers(double kilometers) => new(kilometers * 1000);
        public static Distance FromMiles(double miles) => new(miles * 1609.344);
    }

    public sealed record MapSpan(Position Center, Distance Radius)
    {
        public static MapSpan FromCenterAndRadius(Position center, Distance radius) => new(center, radius);
    }

    public sealed record BitmapDescriptor(string Id);

    public static class BitmapDescriptorFactory
    {
        public static BitmapDescriptor FromBundle(string bundleName) => new(bundleName);
    }

    public class Pin
    {
        public string Label { get; set; }
        public string Address { get; set; }
        public Position Position { get; set; }
        public BitmapDescriptor Icon { get; set; }
        public Point Anchor { get; set; }
        public int ZIndex { get; set; }
    }

    public class Map : View
    {
        public IList<Pin> Pins { get; } = new List<Pin>();
        public MapType MapType { get; set; }
        public MapSpan VisibleRegion { get; private set; }

        public void MoveToRegion(MapSpan mapSpan) => VisibleRegion = mapSpan;
    }
}

namespace Maui.GoogleMaps.Hosting
{
    public static class AppHostBuilderExtensions
    {
        // A real map registers its platform handler here; the stand-in has none to register.
        public static MauiAppBuilder UseGoogleMaps(this MauiAppBuilder builder) => builder;
    }
}
