/*
 * Mac Catalyst app delegate, registered as AppDelegate, that hands MAUI startup to MauiProgram.
 */
using Foundation;

namespace LORVIRA;

[Register("AppDelegate")]
public class AppDelegate : MauiUIApplicationDelegate
{
    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
