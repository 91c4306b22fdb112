/*
 * Builds the MAUI app. The shared log service is configured first, with a three-part version,
 * before App is constructed and writes its start message; framework logging then goes to the same
 * Serilog logger.
 */
using BRIRIBEX.Services;
using Serilog;

namespace LORVIRA;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        ApplicationLogService.Configure("PS Activator", typeof(App).Assembly.GetName().Version?.ToString(3));
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();
        builder.Logging.AddSerilog(ApplicationLogService.Logger, dispose: false);

        return builder.Build();
    }
}
