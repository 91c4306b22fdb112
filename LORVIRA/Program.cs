/*
 * Process entry point that hands control to UIKit, which creates AppDelegate and, through it,
 * builds the MAUI app.
 */
using UIKit;

namespace LORVIRA;

public class Program
{
    static void Main(string[] args)
    {
        UIApplication.Main(args, null, typeof(AppDelegate));
    }
}
