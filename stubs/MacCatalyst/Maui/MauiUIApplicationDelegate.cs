/*
 * Stand-in for MAUI's Mac Catalyst application delegate: the host asks it for the MauiApp through
 * CreateMauiApp, as UIKit does on macOS.
 */
namespace Microsoft.Maui;

public abstract class MauiUIApplicationDelegate
{
    protected abstract MauiApp CreateMauiApp();

    internal MauiApp Build() => CreateMauiApp();
}
