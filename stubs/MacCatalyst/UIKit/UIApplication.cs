/*
 * Stand-in for UIKit's UIApplication.Main of macOS: starts the app of the delegate class on the
 * host's main loop, then takes the host's commands from standard input until quit, end of input or
 * the app terminates itself. See ObjCRuntime.MacHost for what it does and the commands.
 */
using ObjCRuntime;

namespace UIKit;

public static class UIApplication
{
    public static void Main(string[]? args, string? principalClassName, Type delegateClass)
    {
        using var host = MacHost.Start(delegateClass);
        host.RunConsole(Console.In, Console.Out);
    }
}
