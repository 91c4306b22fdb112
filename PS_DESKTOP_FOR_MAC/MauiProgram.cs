/*
 * Builds the MAUI app: it sets up logging, registers the App root and two font aliases, and sends
 * framework logging to the shared Serilog logger.
 */
using Microsoft.Extensions.Logging;
using BRIRIBEX.Services;
using Serilog;

namespace PS_DESKTOP_FOR_MAC;

/// <summary>
/// Provides the .NET MAUI application factory for the PS Desktop Mac Catalyst host.
/// </summary>
public static class MauiProgram
{
    /// <summary>
    /// Creates and configures the .NET MAUI application for Mac Catalyst.
    /// </summary>
    /// <returns>The configured MAUI application instance.</returns>
    public static MauiApp CreateMauiApp()
    {
        ApplicationLogService.Configure("PS Desktop", typeof(App).Assembly.GetName().Version?.ToString(3));
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .ConfigureFonts(fonts =>
            {
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
            });
        // dispose: false leaves the shared logger's lifetime with ApplicationLogService rather
        // than with the logging provider.
        builder.Logging.AddSerilog(ApplicationLogService.Logger, dispose: false);

        return builder.Build();
    }
}
