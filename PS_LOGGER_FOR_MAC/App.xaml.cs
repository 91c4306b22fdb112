/*
 * Creates the app's single window around a MainPage, with a black custom title bar that shows an
 * icon and a bold caption. Logging is bracketed here. The constructor writes a start message. When
 * the window is destroyed, the page's configuration watcher is stopped, then the closing message
 * is written, and then the log service is shut down, so nothing is logged after shutdown.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Platform;
using BRIRIBEX.Services;

namespace PS_LOGGER_FOR_MAC;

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
        // Requested, minimum and maximum sizes are all equal, and IsMaximizable is false, so the
        // window stays at 860 by 706 and the fixed layout never reflows.
        var window = new Window(mainPage)
        {
            Title = "PS TECHINFO",
            TitleBar = CreateTitleBar(),
            Width = 860,
            Height = 706,
            MinimumWidth = 860,
            MinimumHeight = 706,
            MaximumWidth = 860,
            MaximumHeight = 706,
            IsMaximizable = false
        };

        window.Destroying += (_, _) =>
        {
            // Stopped before logging shuts down, so a pending debounced language refresh cannot
            // run against a torn-down page.
            mainPage.StopLanguageMonitoring();
            ApplicationLogService.Information("Application closing.");
            ApplicationLogService.Shutdown();
        };

        return window;
    }

    static TitleBar CreateTitleBar()
    {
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
                    Source = ImageSource.FromFile("ps_techinfo_icon.png"),
                    WidthRequest = 20,
                    HeightRequest = 20,
                    VerticalOptions = LayoutOptions.Center
                },
                new Label
                {
                    Text = "PS TECHINFO",
                    TextColor = Colors.White,
                    FontSize = 16,
                    FontAttributes = FontAttributes.Bold,
                    VerticalOptions = LayoutOptions.Center,
                    VerticalTextAlignment = TextAlignment.Center
                }
            }
        };

        return new TitleBar
        {
            Title = string.Empty,
            HeightRequest = 40,
            BackgroundColor = Colors.Black,
            ForegroundColor = Colors.White,
            LeadingContent = titleContent
        };
    }
}
