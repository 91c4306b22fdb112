using Foundation;

namespace PS_DESKTOP_FOR_MAC;

/// <summary>
/// Hosts the .NET MAUI application inside the native Mac Catalyst process.
/// </summary>
[Register("AppDelegate")]
public class AppDelegate : MauiUIApplicationDelegate
{
    /// <summary>
    /// Creates the MAUI application requested by the Mac Catalyst app delegate.
    /// </summary>
    /// <returns>The configured MAUI application instance.</returns>
    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
