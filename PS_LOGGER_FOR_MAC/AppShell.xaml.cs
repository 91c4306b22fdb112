/*
 * Shell with MainPage as its only route; App builds its window directly instead. Builds the app's
 * Shell from its XAML markup, then clears the flyout icon so Shell draws its default menu button.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace PS_LOGGER_FOR_MAC;

public partial class AppShell : Shell
{
    public AppShell()
    {
        // This runs first so the null assignment below overrides any FlyoutIcon the XAML sets.
        InitializeComponent();

        // FLYOUT BURGER ICON:
        // Keep the default Shell flyout icon provided by MAUI/platform (hamburger/menu style).
        // Leave FlyoutIcon empty so Shell can render its native menu button icon.
        FlyoutIcon = null;
    }
}
