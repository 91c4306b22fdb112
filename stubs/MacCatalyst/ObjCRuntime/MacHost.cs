/*
 * Stand-in for the macOS side of a Mac Catalyst app: what UIKit and MAUI's Mac Catalyst layer do
 * between Program.Main and a window on screen. It builds the app from the delegate on the main
 * loop, gives Essentials a file system, sets plain handlers on the application, its windows and
 * their pages, and raises the window's Created and Activated. Nothing is drawn: the screen is the
 * text of the visible named elements, and the user's clicks and typing are commands.
 *
 * Commands: show; tap NAME (an unnamed button by its text); tap NAME N (the button of item N of a
 * collection view); type NAME TEXT;
 * enter NAME; activate; wait N (seconds); quit. Tests use the same commands through Run.
 */
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Storage;

namespace ObjCRuntime;

public sealed class MacHost : IDisposable
{
    private const string DisplayAlertKey = "Microsoft.Maui.Controls.DisplayAlert";
    private static readonly TimeSpan Quiet = TimeSpan.FromMilliseconds(150);
    private static readonly TimeSpan IdleLimit = TimeSpan.FromSeconds(30);

    private readonly MainLoop loop = new();
    private readonly List<Window> windows = new();
    private readonly List<string> alerts = new();
    private int alertMark;
    private IApplication? application;
    private MauiContext? context;

    private MacHost()
    {
    }

    /// <summary>
    /// Every alert the app has shown, as "ALERT title: message"; each was answered with its cancel
    /// button.
    /// </summary>
    public IReadOnlyList<string> Alerts
    {
        get { lock (alerts) return alerts.ToList(); }
    }

    /// <summary>
    /// Exceptions that escaped the app's code on the main loop.
    /// </summary>
    public IReadOnlyCollection<Exception> Errors => loop.Errors;

    public bool IsRunning => !loop.IsStopped;

    public static MacHost Start(Type delegateClass)
    {
        var host = new MacHost();
        host.loop.Invoke(() => host.Boot(delegateClass));
        host.loop.WaitForIdle(Quiet, IdleLimit);
        return host;
    }

    /// <summary>
    /// Reads commands until quit, end of input or the app's own termination, printing the screen
    /// after each.
    /// </summary>
    public void RunConsole(TextReader input, TextWriter output)
    {
        output.Write(Screen());
        output.Flush();
        while (IsRunning)
        {
            var line = Task.Run(input.ReadLine);
            while (!line.Wait(100))
            {
                if (!IsRunning)
                    return;
            }

            if (line.Result is null)
            {
                Quit();
                return;
            }

            if (string.IsNullOrWhiteSpace(line.Result))
                continue;

            output.WriteLine("> " + line.Result.Trim());
            output.Write(Run(line.Result));
            output.Flush();
        }
    }

    /// <summary>
    /// Carries out one command, waits until the main loop is idle and returns the screen.
    /// </summary>
    public string Run(string command)
    {
        var parts = command.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
            return Screen();

        lock (alerts) alertMark = alerts.Count;
        string? message = null;
        switch (parts[0].ToLowerInvariant())
        {
            case "show":
                break;
            case "quit":
                Quit();
                return "Application ended." + Environment.NewLine;
            case "wait" when parts.Length > 1 && double.TryParse(parts[1], CultureInfo.InvariantCulture, out var seconds):
                Thread.Sleep(TimeSpan.FromSeconds(seconds));
                break;
            case "activate":
                message = OnLoop(Activate);
                break;
            case "tap" when parts.Length > 1:
                message = OnLoop(() => Tap(parts[1], parts.Length > 2 ? parts[2] : null));
                break;
            case "type" when parts.Length > 1:
                message = OnLoop(() => Type(parts[1], parts.Length > 2 ? parts[2] : string.Empty));
                break;
            case "enter" when parts.Length > 1:
                message = OnLoop(() => Enter(parts[1]));
                break;
            default:
                message = "Unknown command: " + command.Trim();
                break;
        }

        loop.WaitForIdle(Quiet, IdleLimit);
        return (message is null ? string.Empty : message + Environment.NewLine) + Screen();
    }

    /// <summary>
    /// The window titles, the visible named elements of their pages and the alerts shown since the
    /// last command, one line each.
    /// </summary>
    public string Screen()
    {
        if (!IsRunning)
            return "Application ended." + Environment.NewLine;

        var builder = new StringBuilder();
        foreach (var line in loop.Invoke(DescribeWindows))
            builder.AppendLine(line);
        lock (alerts)
        {
            foreach (var alert in alerts.Skip(alertMark))
                builder.AppendLine(alert);
        }

        return builder.ToString();
    }

    /// <summary>
    /// What the screen shows for one named element, or null when it is not visible.
    /// </summary>
    public string? Text(string name) => loop.Invoke(() =>
    {
        var page = windows.FirstOrDefault()?.Page;
        var element = page is null ? null : Find(page, name);
        return element is null || !IsShown(element) ? null : string.Join(Environment.NewLine, Describe(element, name));
    });

    /// <summary>
    /// Runs the function on the main loop, where the app's elements may be read.
    /// </summary>
    public T Invoke<T>(Func<T> function) => loop.Invoke(function);

    /// <summary>
    /// The named element of the first window's page; read it inside Invoke.
    /// </summary>
    public T Find<T>(string name) where T : Element =>
        (T)(Find(windows.First().Page!, name) ?? throw new ArgumentException("No element named " + name));

    /// <summary>
    /// Polls the condition until it holds or the time runs out.
    /// </summary>
    public bool WaitUntil(Func<bool> condition, double seconds = 30)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < end)
        {
            if (condition())
                return true;
            Thread.Sleep(50);
        }

        return condition();
    }

    public void Quit()
    {
        if (IsRunning)
        {
            try { loop.Invoke(Terminate); }
            catch (InvalidOperationException) { }
        }

        loop.WaitForStop();
    }

    public void Dispose() => Quit();

    private void Boot(Type delegateClass)
    {
        MainLoop.Provider.Current = loop;
        DispatcherProvider.SetCurrent(new MainLoop.Provider());
        typeof(FileSystem).GetMethod("SetCurrent", BindingFlags.Static | BindingFlags.NonPublic)!
            .Invoke(null, [new HostFileSystem(Path.GetDirectoryName(delegateClass.Assembly.Location)!)]);

        var appDelegate = (MauiUIApplicationDelegate)Activator.CreateInstance(delegateClass)!;
        var mauiApp = appDelegate.Build();
        context = new MauiContext(new HostServices(mauiApp.Services, ShowAlertAsync));
        application = mauiApp.Services.GetRequiredService<IApplication>();
        ((Element)application).Handler = new HostHandler(context, OnApplicationCommand);
        OpenWindow(new ActivationState(context));
    }

    private void OpenWindow(IActivationState state)
    {
        var window = (Window)application!.CreateWindow(state);
        window.Handler = new HostHandler(context!, null);
        if (window.Page is { } page)
            page.Handler = new HostHandler(context!, null);
        windows.Add(window);
        ((IWindow)window).Created();
        ((IWindow)window).Activated();
    }

    private void OnApplicationCommand(string command, object? args)
    {
        switch (command)
        {
            case "Terminate":
                Terminate();
                break;
            case "OpenWindow" when args is OpenWindowRequest request:
                OpenWindow(new ActivationState(context!, request.State ?? new PersistedState()));
                break;
            case "CloseWindow" when args is Window window:
                CloseWindow(window);
                break;
        }
    }

    private void CloseWindow(Window window)
    {
        if (!windows.Remove(window))
            return;
        ((IWindow)window).Destroying();
        if (windows.Count == 0)
            loop.Stop();
    }

    private void Terminate()
    {
        foreach (var window in windows.ToList())
        {
            windows.Remove(window);
            ((IWindow)window).Destroying();
        }

        loop.Stop();
    }

    private Task<bool> ShowAlertAsync(Page page, AlertArguments arguments)
    {
        lock (alerts) alerts.Add($"ALERT {arguments.Title}: {arguments.Message}");
        return Task.FromResult(false);
    }

    private string? OnLoop(Func<string?> action)
    {
        try
        {
            return loop.Invoke(action);
        }
        catch (InvalidOperationException) when (!IsRunning)
        {
            return null;
        }
    }

    private string? Activate()
    {
        if (windows.FirstOrDefault() is not IWindow window)
            return "No window to activate.";
        if (((Window)window).IsActivated)
            window.Deactivated();
        window.Activated();
        return null;
    }

    private string? Tap(string name, string? itemText)
    {
        var element = FindShown(name, out var problem);
        if (element is null)
            return problem;

        if (itemText is not null)
        {
            if (element is not ItemsView items || !int.TryParse(itemText, out var index))
                return name + " has no item " + itemText + ".";
            var item = Items(items).ElementAtOrDefault(index);
            element = item is null ? null : Realize(items, item);
            if (element is null)
                return name + " has no item " + itemText + ".";
            element = Walk(element).OfType<Button>().FirstOrDefault() ?? element;
        }

        if (element is Button button)
        {
            button.SendClicked();
            return null;
        }

        var tap = (element as View)?.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();
        if (tap is null)
            return name + " cannot be tapped.";
        typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(tap, [element, null]);
        return null;
    }

    private string? Type(string name, string text)
    {
        var element = FindShown(name, out var problem);
        if (element is not InputView input)
            return problem ?? name + " takes no text.";
        input.Text = text;
        return null;
    }

    private string? Enter(string name)
    {
        var element = FindShown(name, out var problem);
        if (element is not Entry entry)
            return problem ?? name + " is not an entry.";
        entry.SendCompleted();
        return null;
    }

    /// <summary>
    /// A user can only reach an element that is shown and enabled.
    /// </summary>
    private Element? FindShown(string name, out string? problem)
    {
        var element = windows.Select(window => window.Page is null ? null : Find(window.Page, name)).FirstOrDefault(found => found is not null)
            ?? FindButtonByText(name);
        problem = element is null ? "No element named " + name + "."
            : !IsShown(element) ? name + " is not visible."
            : element is VisualElement { IsEnabled: false } ? name + " is disabled."
            : null;
        return problem is null ? element : null;
    }

    /// <summary>
    /// An unnamed button, such as a title bar's "?", is found by its text: first on the pages, then
    /// in the title bars.
    /// </summary>
    private Button? FindButtonByText(string text) =>
        windows.SelectMany(window => window.Page is null ? [] : Walk(window.Page, visibleOnly: true))
            .Concat(windows.SelectMany(window => window.TitleBar is Element titleBar ? Walk(titleBar, visibleOnly: true) : []))
            .OfType<Button>()
            .FirstOrDefault(button => button.Text == text);

    private IEnumerable<string> DescribeWindows()
    {
        foreach (var window in windows)
        {
            yield return "Window: " + window.Title;
            if (window.Page is null)
                continue;
            var names = Names(window.Page);
            foreach (var element in Walk(window.Page, visibleOnly: true))
            {
                if (names.TryGetValue(element, out var name))
                {
                    foreach (var line in Describe(element, name))
                        yield return line;
                }
            }
        }
    }

    /// <summary>
    /// One line for an element of a kind a user reads; the items of a collection view give one
    /// line each, built from the texts of the item's template.
    /// </summary>
    private static IEnumerable<string> Describe(Element element, string name)
    {
        var label = element is VisualElement { IsEnabled: false } ? name + " [disabled]" : name;
        switch (element)
        {
            case ItemsView items:
                var index = 0;
                foreach (var item in Items(items))
                {
                    var content = Realize(items, item);
                    var text = content is null ? item?.ToString() : string.Join(" | ", Walk(content).Select(TextOf).Where(value => value is not null));
                    yield return $"{label}[{index++}]: {text}";
                }
                break;
            default:
                var value = TextOf(element);
                if (value is not null)
                    yield return $"{label}: {value}";
                break;
        }
    }

    private static string? TextOf(Element element) => element switch
    {
        Label label => label.FormattedText?.ToString() ?? label.Text ?? string.Empty,
        Button button => button.Text ?? string.Empty,
        Entry { IsPassword: true } entry => new string('•', entry.Text?.Length ?? 0),
        InputView input => input.Text ?? string.Empty,
        WebView web => web.Source switch
        {
            HtmlWebViewSource html => HtmlToText(html.Html),
            UrlWebViewSource url => url.Url,
            _ => string.Empty
        },
        ProgressBar progress => progress.Progress.ToString("0.00", CultureInfo.InvariantCulture),
        ActivityIndicator indicator => indicator.IsRunning ? "running" : "stopped",
        _ => null
    };

    private static string HtmlToText(string? html)
    {
        var text = Regex.Replace(html ?? string.Empty, "<(head|script|style)[^>]*>.*?</\\1>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        text = Regex.Replace(text, "<[^>]+>", " ");
        return Regex.Replace(WebUtility.HtmlDecode(text), "\\s+", " ").Trim();
    }

    private static IEnumerable<object?> Items(ItemsView items) =>
        items.ItemsSource?.Cast<object?>() ?? [];

    /// <summary>
    /// Builds the item's view from the template, as a collection view does when the item scrolls
    /// into sight.
    /// </summary>
    private static Element? Realize(ItemsView items, object? item)
    {
        var template = items.ItemTemplate is DataTemplateSelector selector ? selector.SelectTemplate(item, items) : items.ItemTemplate;
        if (template?.CreateContent() is not View content)
            return null;
        content.BindingContext = item;
        return content;
    }

    private static IEnumerable<Element> Walk(Element root, bool visibleOnly = false)
    {
        if (visibleOnly && root is VisualElement { IsVisible: false })
            yield break;
        yield return root;
        if (root is ItemsView)
            yield break;
        foreach (var child in ((IVisualTreeElement)root).GetVisualChildren().OfType<Element>())
        {
            foreach (var descendant in Walk(child, visibleOnly))
                yield return descendant;
        }
    }

    private static bool IsShown(Element element)
    {
        for (var current = element; current is not null; current = current.Parent)
        {
            if (current is VisualElement { IsVisible: false })
                return false;
        }

        return true;
    }

    private static Element? Find(Page page, string name) =>
        Names(page).FirstOrDefault(pair => pair.Value == name).Key;

    /// <summary>
    /// The page's x:Name elements are the element fields of its class.
    /// </summary>
    private static Dictionary<Element, string> Names(Page page)
    {
        var names = new Dictionary<Element, string>(ReferenceEqualityComparer.Instance);
        for (var type = page.GetType(); type is not null && type != typeof(Page); type = type.BaseType)
        {
            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
            {
                if (field.GetValue(page) is Element element && element != page)
                    names.TryAdd(element, field.Name);
            }
        }

        return names;
    }

    /// <summary>
    /// The app's services, answering MAUI's alert key with the host's alert.
    /// </summary>
    private sealed class HostServices(IServiceProvider services, Func<Page, AlertArguments, Task<bool>> alert) : IKeyedServiceProvider
    {
        public object? GetService(Type serviceType) => services.GetService(serviceType);

        public object? GetKeyedService(Type serviceType, object? serviceKey) =>
            serviceKey is DisplayAlertKey && serviceType == typeof(Func<Page, AlertArguments, Task<bool>>)
                ? alert
                : (services as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey);

        public object GetRequiredKeyedService(Type serviceType, object? serviceKey) =>
            GetKeyedService(serviceType, serviceKey) ?? throw new InvalidOperationException("No service " + serviceType + " for " + serviceKey);
    }

    /// <summary>
    /// A handler with no platform view behind it; the application's handler passes its commands
    /// (Terminate, OpenWindow, CloseWindow) to the host.
    /// </summary>
    private sealed class HostHandler(IMauiContext context, Action<string, object?>? commands) : IViewHandler
    {
        public object? PlatformView { get; } = new();

        public IElement? VirtualView { get; private set; }

        IView? IViewHandler.VirtualView => VirtualView as IView;

        public IMauiContext? MauiContext => context;

        public bool HasContainer { get; set; }

        public object? ContainerView => null;

        public void SetMauiContext(IMauiContext mauiContext)
        {
        }

        public void SetVirtualView(IElement view) => VirtualView = view;

        public void UpdateValue(string property)
        {
        }

        public void Invoke(string command, object? args = null) => commands?.Invoke(command, args);

        public void DisconnectHandler()
        {
        }

        public Size GetDesiredSize(double widthConstraint, double heightConstraint) => Size.Zero;

        public void PlatformArrange(Rect frame)
        {
        }
    }
}
