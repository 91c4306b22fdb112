/*
 * Help page that sets its title, body and OK texts once, in the configured language, and closes
 * its own window when OK is clicked.
 */
using PS_DESKTOP_FOR_MAC.Localization;
using BRIRIBEX.Services;

namespace PS_DESKTOP_FOR_MAC;

public partial class HelpWindowPage : ContentPage
{
    public HelpWindowPage()
    {
        InitializeComponent();
        ApplyLanguage();
    }

    private void ApplyLanguage()
    {
        // Configuration is loaded on every construction, so a language change appears in the next
        // help window that opens.
        var language = ApplicationLanguageService.Resolve(new ConfigurationService().Load().Language, null);
        HelpWindowTitleLabel.Text = DesktopStrings.Get("HelpTitle", language);
        HelpWindowBodyLabel.Text = DesktopStrings.Get("HelpBody", language);
        HelpWindowOkButton.Text = DesktopStrings.Get("OkButton", language);
    }

    private void OnCloseClicked(object sender, EventArgs e)
    {
        var currentWindow = GetParentWindow();
        // GetParentWindow is null before the page is attached to a window, and then nothing is
        // closed.
        if (currentWindow is not null)
        {
            Microsoft.Maui.Controls.Application.Current?.CloseWindow(currentWindow);
        }
    }
}
