/*
 * Shell whose XAML hosts only MainPage, with its flyout and navigation bar turned off.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;

namespace PS_DESKTOP_FOR_MAC;

public partial class AppShell : Shell
{
    public AppShell()
    {
        InitializeComponent();
    }
}
