using Maui.GoogleMaps.Hosting;
using Microsoft.Maui.Handlers;

namespace my_lorlaTra;

public static class MauiProgram
{
	public static Microsoft.Maui.Hosting.MauiApp CreateMauiApp()
	{
		var builder = Microsoft.Maui.Hosting.MauiApp.CreateBuilder();
		builder
			.UseMauiApp<App>()
            .UseGoogleMaps()
            .ConfigureFonts(fonts =>
			{
				fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
				fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
			});

        // Removing the platform background hides the Android underline of every Entry in the app.
        EntryHandler.Mapper.AppendToMapping("NoUnderline", (handler, view) =>
        {
#if ANDROID
            handler.PlatformView.Background = null;
#endif
        });


        // Registered under its own key with an empty action, so it changes no Entry.
        EntryHandler.Mapper.AppendToMapping("NoBorder", (handler, view) =>
        {
        });


        return builder.Build();
	}
}
