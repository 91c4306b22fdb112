/*
 * Process entry point that hands control to UIKit, which creates AppDelegate and, through it,
 * builds the MAUI app.
 */
using Microsoft.Maui;
using Foundation;
using UIKit;

namespace PS_DESKTOP_FOR_MAC;

/// <summary>
/// Starts the PS Desktop Mac Catalyst UIKit process.
/// </summary>
public class Program
{
    /// <summary>
    /// Enters the Mac Catalyst application loop.
    /// </summary>
    /// <param name="args">Command-line arguments supplied by the operating system.</param>
    static void Main(string[] args)
    {
        // A null principal class selects the default UIApplication type.
        UIApplication.Main(args, null, typeof(AppDelegate));
    }
}
