/*
 * Holds the one Serilog logger of a program. Configure points it at a daily file named
 * application-YYYYMMDD.log in MacPaths.LogsRoot/<application name>, where DiagnosticsPackageService
 * later collects it. Until Configure runs, and again after Shutdown, every call goes to a logger
 * that drops its events, so nothing fails before logging is set up or after it is closed.
 */
using Serilog;
using Serilog.Core;

namespace BRIRIBEX.Services;

public static class ApplicationLogService
{
    private const string OutputTemplate =
        "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] [{Source}] {Message:lj}{NewLine}{Exception}";

    private static readonly object Sync = new();
    private static Logger? configuredLogger;

    /// <summary>
    /// The logger handed to MAUI logging; a silent logger until Configure runs.
    /// </summary>
    public static ILogger Logger => configuredLogger ?? Serilog.Core.Logger.None;

    /// <summary>
    /// Replaces any earlier logger, so the last Configure of a process wins.
    /// </summary>
    public static void Configure(string applicationName, string? version)
    {
        var directory = GetLogDirectory(applicationName);
        Directory.CreateDirectory(directory);
        var logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .Enrich.WithProperty("Source", applicationName)
            .WriteTo.File(
                Path.Combine(directory, "application-.log"),
                rollingInterval: RollingInterval.Day,
                outputTemplate: OutputTemplate,
                shared: true)
            .CreateLogger();

        lock (Sync)
        {
            configuredLogger?.Dispose();
            configuredLogger = logger;
        }

        Information($"{applicationName} {version} logging to {directory}.");
    }

    public static string GetLogDirectory(string applicationName) =>
        Path.Combine(MacPaths.LogsRoot, applicationName);

    /// <summary>
    /// A message with an exception is written as an error, any other as information.
    /// </summary>
    public static void Write(string source, string message, Exception? exception = null)
    {
        var logger = Logger.ForContext("Source", source);
        if (exception is null)
            logger.Information("{Text:l}", message);
        else
            logger.Error(exception, "{Text:l}", message);
    }

    public static void Information(string message) => Logger.Information("{Text:l}", message);

    public static void Warning(string message) => Logger.Warning("{Text:l}", message);

    /// <summary>
    /// Flushes and closes the log file; later calls are dropped.
    /// </summary>
    public static void Shutdown()
    {
        lock (Sync)
        {
            configuredLogger?.Dispose();
            configuredLogger = null;
        }
    }
}
