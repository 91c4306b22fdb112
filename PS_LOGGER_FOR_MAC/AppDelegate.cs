/*
 * Mac Catalyst app delegate, registered as AppDelegate, that hands MAUI startup to MauiProgram.
 */
using ObjCRuntime;
using Foundation;
using Microsoft.Maui;
using Microsoft.Maui.Hosting;
using UIKit;

namespace PS_LOGGER_FOR_MAC;

[Register("AppDelegate")]
public class AppDelegate : MauiUIApplicationDelegate
{
    protected override MauiApp CreateMauiApp()
    {
        return MauiProgram.CreateMauiApp();
    }
}
