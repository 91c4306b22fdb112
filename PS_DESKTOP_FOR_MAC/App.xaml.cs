/*
 * Builds the one main window around a MainPage and gives it a custom black title bar holding the
 * app icon, its name and a help button that calls the page's ShowHelp. Window events are passed on
 * to the page: each activation refreshes it, and destruction stops license monitoring and then
 * closes logging. OpenHelpWindow hosts HelpWindowPage in a second window of fixed size.
 */
using BRIRIBEX.Services;

namespace PS_DESKTOP_FOR_MAC;

public partial class App : Application
{
    public App()
    {
        InitializeComponent();
        ApplicationLogService.Information("Application started.");
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        var mainPage = new MainPage();
        // Size, minimum and maximum are all 860 by 706, which keeps the window from being resized;
        // changing one pair without the others makes it resizable again.
        var window = new Window(mainPage)
        {
            Title = "PS Desktop",
            TitleBar = CreateTitleBar(mainPage),
            Width = 860,
            Height = 706,
            MinimumWidth = 860,
            MinimumHeight = 706,
            MaximumWidth = 860,
            MaximumHeight = 706,
        };

        // Shutdown is the last step so that the closing message is logged before the log service
        // shuts down.
        window.Destroying += (_, _) =>
        {
            mainPage.StopLicenseMonitoring();
            ApplicationLogService.Information("Application closing.");
            ApplicationLogService.Shutdown();
        };
        // Activated fires each time the window gains focus, so the page refreshes on every return
        // to the app, not only at launch.
        window.Activated += (_, _) =>
        {
            mainPage.RefreshFromWindowActivated();
        };

        return window;
    }

    private static TitleBar CreateTitleBar(MainPage mainPage)
    {
        var helpButton = new Button
        {
            Text = "?",
            BackgroundColor = Colors.White,
            TextColor = Colors.Black,
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            CornerRadius = 10,
            Padding = 0,
            WidthRequest = 20,
            HeightRequest = 20,
            MinimumWidthRequest = 20,
            MinimumHeightRequest = 20,
            Margin = new Thickness(0, 0, 15, 0),
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center,
            TranslationY = 1.5,
        };
        helpButton.Clicked += (_, _) => mainPage.ShowHelp();

        // The content and the help button both use TranslationY 1.5 so they stay level with each
        // other inside the 40-point bar.
        var titleContent = new HorizontalStackLayout
        {
            Spacing = 6,
            Padding = new Thickness(24, 0, 0, 0),
            HeightRequest = 40,
            VerticalOptions = LayoutOptions.Fill,
            TranslationY = 1.5,
            Children =
            {
                new Image
                {
                    Source = ImageSource.FromFile("ps_desktop_icon.png"),
                    WidthRequest = 20,
                    HeightRequest = 20,
                    VerticalOptions = LayoutOptions.Center,
                },
                new Label
                {
                    Text = "PS Desktop",
                    TextColor = Colors.White,
                    FontSize = 16,
                    FontAttributes = FontAttributes.Bold,
                    VerticalOptions = LayoutOptions.Center,
                    VerticalTextAlignment = TextAlignment.Center,
                },
            },
        };

        // The icon and name in LeadingContent replace the title, so Title stays empty and the name
        // is not shown twice. PassthroughElements lets clicks reach the help button instead of
        // being handled by the title bar.
        return new TitleBar
        {
            Title = string.Empty,
            HeightRequest = 40,
            BackgroundColor = Colors.Black,
            ForegroundColor = Colors.White,
            LeadingContent = titleContent,
            TrailingContent = helpButton,
            PassthroughElements = { helpButton },
        };
    }

    private void OpenHelpWindow()
    {
        // The help window hides its title bar and cannot be resized, maximized or minimized, so
        // the page's own OK button closes it.
        var window = new Window(new HelpWindowPage())
        {
            Title = "Pomoc dla okna \"PS Desktop\"",
            TitleBar = new TitleBar { IsVisible = false, HeightRequest = 0 },
            Width = 826,
            Height = 336,
            MinimumWidth = 826,
            MinimumHeight = 336,
            MaximumWidth = 826,
            MaximumHeight = 336,
            IsMaximizable = false,
            IsMinimizable = false,
        };

        OpenWindow(window);
    }
}
