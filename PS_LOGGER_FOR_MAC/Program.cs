/*
 * Process entry point that starts UIKit with AppDelegate as the delegate class.
 */
using ObjCRuntime;
using UIKit;

namespace PS_LOGGER_FOR_MAC;

public class Program
{
    static void Main(string[] args)
    {
        UIApplication.Main(args, null, typeof(AppDelegate));
    }
}
