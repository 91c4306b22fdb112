/*
 * Shell with MainPage as its only route; App builds its window directly instead.
 */
using Microsoft.Maui.Controls;

namespace PS_LOGGER_FOR_MAC;

public partial class AppShell : Shell
{
    public AppShell()
    {
        InitializeComponent();
    }
}
