/*
 * Creates the app's single window, "PS Activator", around a MainPage. Logging is bracketed here:
 * the constructor writes the start message, and when the window is destroyed the closing message is
 * written and the log service is shut down, so nothing is logged after shutdown.
 */
using BRIRIBEX.Services;

namespace LORVIRA;

public partial class App : Application
{
    public App()
    {
        InitializeComponent();
        ApplicationLogService.Information("Application started.");
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        var window = new Window(new MainPage())
        {
            Title = "PS Activator"
        };

        window.Destroying += (_, _) =>
        {
            ApplicationLogService.Information("Application closing.");
            ApplicationLogService.Shutdown();
        };

        return window;
    }
}
