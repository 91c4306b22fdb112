/*
 * Builds the MAUI app. The shared log service is configured first, with a three-part version,
 * before App is constructed and writes its start message. Fonts are then registered, and Serilog
 * is attached to MAUI logging through that same logger.
 */
using System;
using Microsoft.Maui.Controls.Hosting;
using Microsoft.Maui.Hosting;
using BRIRIBEX.Services;
using Serilog;

namespace PS_LOGGER_FOR_MAC;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        ApplicationLogService.Configure("PS TechInfo", typeof(App).Assembly.GetName().Version?.ToString(3));

        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .ConfigureFonts(fonts =>
            {
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
            });
        builder.Logging.AddSerilog(ApplicationLogService.Logger);

        return builder.Build();
    }
}
