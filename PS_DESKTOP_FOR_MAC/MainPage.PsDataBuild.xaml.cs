/*
 * Runs the launcher's main page: it fills every label, button and overlay from data loaded for the
 * stored document language and from a fresh licence evaluation, and repaints them when the
 * language or licence changes. LoadData is the central refresh: it stores _coreData and
 * _productInfoSet, which ApplyLanguage later reads, so ApplyLanguage must never run before
 * LoadData. Window activation reloads the data and restarts a file watcher on the licence folder.
 * Any watched change is marshalled back to the UI thread and reloads everything again. Panel
 * handlers switch overlays either through ShowPanel, which shows one panel and hides the rest, or
 * by toggling IsVisible directly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace PS_DESKTOP_FOR_MAC;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Builds only the XAML tree; no data is loaded here, so labels stay at their markup values
    /// until RefreshFromWindowActivated runs LoadData.
    /// </summary>
    public MainPage()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// Public entry that fills the help overlay with the same texts ApplyLanguage writes and shows
    /// it on top of whatever is already visible.
    /// </summary>
    public void ShowHelp()
    {
        this.HelpTitleLabel.Text = "NEW political issues";
        this.HelpBodyLabel.Text = "The latest articles, essays, and news get released eight times per year, five days after the end of the quarter and equinox and solstice periods and following the Sejm session.";
        this.HelpOverlay.IsVisible = true;
    }

    private void OnCloseHelpClicked(object? sender, EventArgs e)
    {
        this.HelpOverlay.IsVisible = false;
    }

    /// <summary>
    /// Full refresh in a fixed order: load data and licence state, hide every overlay, write the
    /// default texts, then run the language passes and finally ShowPanel. The last writer wins. For
    /// example, ApplyLanguage runs after ApplySettingsLanguage, so SettingsTitleLabel ends as "How
    /// to install this app". Because ShowPanel runs last, SettingsCancelButton ends with the text
    /// ShowPanel gives it.
    /// </summary>
    private void LoadData()
    {
        this._coreData = PsData.Load(AppLanguageSettings.LoadDocumentLanguage());
        this._productInfoSet = this._coreData.ProductInfo;
        DesktopLicenseState licenseState = DesktopLicenseStateService.Evaluate();

        // Any status other than Valid, such as Missing, marks the page as licence-protected.
        this._isLicenseProtected = licenseState.Status != DesktopLicenseStatus.Valid;
        // Hiding every overlay here means a refresh from the licence watcher also closes any panel
        // the user had open.
        this.HelpOverlay.IsVisible = false;
        this.ProductInfoPanel.IsVisible = false;
        this.ActivatorInfoOverlay.IsVisible = false;
        this.ImagoInfoOverlay.IsVisible = false;
        this.SettingsOverlay.IsVisible = false;
        this.MessageOverlay.IsVisible = false;
        this.LicenseRequiredOverlay.IsVisible = false;
        this.ActivatorMenuLabel.Text = licenseState.CompactLabel;
        // The licence state supplies colours as strings that Color.FromArgb parses, so the menu
        // tint follows the licence status on every reload.
        this.ActivatorMenuItem.BackgroundColor = Color.FromArgb(licenseState.MenuBackgroundColor);
        this.ActivatorMenuItem.BorderColor = Color.FromArgb(licenseState.MenuBorderColor);
        this.ActivatorMenuLabel.TextColor = Color.FromArgb(licenseState.MenuTextColor);
        this.OpenStatisticsButton.Text = "Manage Server Storage";
        this.OpenManualButton.Text = "How to Use";
        this.OpenTutorialButton.Text = this._coreData.TutorialAvailable ? "Try to Use" : "Tutorial Coming Soon";
        this.OpenTutorialButton.IsEnabled = this._coreData.TutorialAvailable;
        // This HTML is replaced moments later by ApplyLanguage, which picks the English or Polish
        // document.
        this.ProductInfoWebView.Source = new HtmlWebViewSource
        {
            Html = this._productInfoSet.HtmlDocument
        };
        this.SettingsTitleLabel.Text = "How to install this app";
        this.SettingsSaveButton.Text = "Save";
        this.SettingsCancelButton.Text = "Cancel";
        this.LicenseRequiredTitleLabel.Text = "Activation required";
        this.LicenseRequiredBodyLabel.Text = "Activate your license in Activator before using this tool.";
        this.LicenseRequiredOpenActivatorButton.Text = "Open Activator";
        this.LicenseRequiredCancelButton.Text = "Cancel";
        this.ActivatorInfoTitleLabel.Text = "Activator";
        this.ActivatorLicenseLineLabel.Text = licenseState.LicenseLine;
        this.ActivateLicenseButton.Text = licenseState.PrimaryActionLabel;
        AppLanguageSettings.EnsureLanguageFileExists();
        // Unlocking here is what lets the language dropdown and SelectSolutionLanguage act after
        // each reload.
        this.IsDocumentLanguageLocked = false;
        this.ApplySettingsLanguage();
        this.RefreshImagoRegistration();
        this.ApplyLanguage();
        // Everything was hidden above, so this is what makes the product panel visible again.
        this.ShowPanel(DesktopPanel.Product);
        this.UpdateLanguageSelector();
    }

    private void SyncEnhancedProceduresInBackground(string language)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                await GitHubProceduresSyncService.SyncAsync(language);
            }
            catch
            {
            }
        });
    }

    /// <summary>
    /// Public hook for window activation. StartLicenseMonitoring first disposes any earlier
    /// watcher, so repeated activations keep exactly one watcher alive.
    /// </summary>
    public void RefreshFromWindowActivated()
    {
        this.LoadData();
        this.StartLicenseMonitoring();
    }

    /// <summary>
    /// Without a licence directory no watcher is created, so licence changes are picked up only on
    /// the next activation.
    /// </summary>
    private void StartLicenseMonitoring()
    {
        this.StopLicenseMonitoring();

        string? licenseDirectory = DesktopLicenseStateService.GetLicenseDirectoryPath();
        if (licenseDirectory is null || !Directory.Exists(licenseDirectory))
            return;

        // Watches only *.c2lic files at the top level of the folder; the notify filter covers
        // renames, writes, creation time and size changes.
        this._licenseDirectoryWatcher = new FileSystemWatcher(licenseDirectory)
        {
            Filter = "*.c2lic",
            IncludeSubdirectories = false,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime | NotifyFilters.Size,
            EnableRaisingEvents = true
        };

        this._licenseDirectoryWatcher.Created += this.OnLicenseFileChanged;
        this._licenseDirectoryWatcher.Changed += this.OnLicenseFileChanged;
        this._licenseDirectoryWatcher.Deleted += this.OnLicenseFileChanged;
        // Renamed needs its own handler because it is raised with RenamedEventArgs through a
        // different delegate type.
        this._licenseDirectoryWatcher.Renamed += this.OnLicenseFileRenamed;
    }

    /// <summary>
    /// Safe to call repeatedly. Handlers are detached before disposal so no late event reaches the
    /// page, and the field is cleared to mark monitoring as off.
    /// </summary>
    public void StopLicenseMonitoring()
    {
        if (this._licenseDirectoryWatcher is null)
            return;

        this._licenseDirectoryWatcher.Created -= this.OnLicenseFileChanged;
        this._licenseDirectoryWatcher.Changed -= this.OnLicenseFileChanged;
        this._licenseDirectoryWatcher.Deleted -= this.OnLicenseFileChanged;
        this._licenseDirectoryWatcher.Renamed -= this.OnLicenseFileRenamed;
        this._licenseDirectoryWatcher.EnableRaisingEvents = false;
        this._licenseDirectoryWatcher.Dispose();
        this._licenseDirectoryWatcher = null;
    }

    /// <summary>
    /// The changed file's name is ignored; any event triggers the same full reload.
    /// </summary>
    private void OnLicenseFileChanged(object? sender, FileSystemEventArgs e) => this.QueueLicenseRefresh();

    private void OnLicenseFileRenamed(object? sender, RenamedEventArgs e) => this.QueueLicenseRefresh();

    /// <summary>
    /// FileSystemWatcher raises events on thread-pool threads, while LoadData touches UI controls,
    /// so the work is posted to the page's dispatcher. One save can raise several events, and each
    /// queues its own full reload.
    /// </summary>
    private void QueueLicenseRefresh()
    {
        this.Dispatcher.Dispatch(() => this.LoadData());
    }

    /// <summary>
    /// Re-applies language-dependent texts using the fields LoadData set. Only a value equal to
    /// "PL", ignoring case, selects Polish; null, "EN" or anything else gives English. Only some
    /// buttons and the product HTML are localized.
    /// </summary>
    private void ApplyLanguage()
    {
        bool isPolish = string.Equals(AppLanguageSettings.CurrentLanguage, "PL", StringComparison.OrdinalIgnoreCase);

        this.SettingsLanguageLabel.Text = "Solution language";
        this.HelpTitleLabel.Text = "NEW political issues";
        this.HelpBodyLabel.Text = "The latest articles, essays, and news get released eight times per year, five days after the end of the quarter and equinox and solstice periods and following the Sejm session.";
        this.HelpOkButton.Text = "OK";
        this.ProductInfoWebView.Source = new HtmlWebViewSource
        {
            Html = isPolish ? this._productInfoSet.HtmlDocumentPl : this._productInfoSet.HtmlDocument
        };
        this.OpenStatisticsButton.Text = "Manage Server Storage";
        this.OpenManualButton.Text = "How to Use";
        this.OpenTutorialButton.Text = this._coreData.TutorialAvailable ? "Try to Use" : "Tutorial Coming Soon";
        this.OpenTutorialButton.IsEnabled = this._coreData.TutorialAvailable;
        this.SettingsTitleLabel.Text = "How to install this app";
        this.SettingsSaveButton.Text = isPolish ? "Zapisz" : "Save";
        this.SettingsCancelButton.Text = isPolish ? "Anuluj" : "Cancel";
        this.LicenseRequiredTitleLabel.Text = isPolish ? "Wymagana aktywacja" : "Activation required";
        this.LicenseRequiredCancelButton.Text = isPolish ? "Anuluj" : "Cancel";
        this.LicenseRequiredBodyLabel.Text = "Activate your license in Activator before using this tool.";
        this.LicenseRequiredOpenActivatorButton.Text = "Open Activator";
        this.UpdateLanguageSelector();
        this.ImagoMenuLabel.Text = "Create maps";
        this.ImagoInfoTitleLabel.Text = "Create maps";
        this.ImagoInfoProductLabel.Text = "Imago, Manducare and Clementine maps";
        this.ImagoInfoConsistsLabel.Text = this._coreData.ConsistsYText;
        this.ImagoInfoStatisticsLabel.Text = this._coreData.StatisticsText;
        this.ImagoInfoOkButton.Text = "OK";
        this.ActivatorInfoOkButton.Text = "OK";
        // Ensures this procedure file exists for the current language, so a language switch also
        // prepares that language's copy.
        ProceduresService.EnsureProcedureOnDisk("Imago_RCP_Downloader_ai_instructions.md", AppLanguageSettings.CurrentLanguage);
    }

    /// <summary>
    /// Makes visibility exclusive to the chosen panel. ImagoInfo and Consists both show
    /// SettingsOverlay; Consists also hides the settings button and turns Cancel into "OK".
    /// ActivatorPanel and ImagoLauncherPanel are hidden for every panel. For example,
    /// ShowPanel(Message) leaves only MessageOverlay visible.
    /// </summary>
    private void ShowPanel(DesktopPanel panel)
    {
        this.HelpOverlay.IsVisible = false;
        this.ProductInfoPanel.IsVisible = panel == DesktopPanel.Product;
        this.ActivatorInfoOverlay.IsVisible = panel == DesktopPanel.ActivatorInfo;
        this.SettingsOverlay.IsVisible = panel == DesktopPanel.ImagoInfo || panel == DesktopPanel.Consists;
        this.ImagoSettingsButton.IsVisible = panel != DesktopPanel.Consists;
        this.SettingsCancelButton.Text = panel == DesktopPanel.Consists ? "OK" : "Cancel";
        this.ImagoInfoOverlay.IsVisible = panel == DesktopPanel.ImagoInfo;
        this.MessageOverlay.IsVisible = panel == DesktopPanel.Message;
        this.LicenseRequiredOverlay.IsVisible = panel == DesktopPanel.LicenseRequired;
        this.ActivatorPanel.IsVisible = false;
        this.ImagoLauncherPanel.IsVisible = false;
    }

    private void OnShowImagoClicked(object? sender, TappedEventArgs e)
    {
        this.OpenImagoFromProcedures();
    }

    /// <summary>
    /// Evaluates the licence again instead of reusing LoadData's result, so the overlay reflects
    /// the licence files as they are now. It shows the overlay without hiding the others.
    /// </summary>
    private void OnShowActivatorClicked(object? sender, TappedEventArgs e)
    {
        DesktopLicenseState licenseState = DesktopLicenseStateService.Evaluate();
        this.ActivatorInfoTitleLabel.Text = licenseState.Status switch
        {
            DesktopLicenseStatus.Valid => "License status",
            DesktopLicenseStatus.Missing => "License status",
            _ => "License status"
        };
        this.ActivatorLicenseLineLabel.Text = licenseState.LicenseLine;
        this.ActivateLicenseButton.Text = licenseState.PrimaryActionLabel;
        this.ActivatorInfoOverlay.IsVisible = true;
    }

    private void OnShowClementineClicked(object? sender, TappedEventArgs e)
    {
        // ShowPanel hides the other overlays first; ShowMessageOverlay then fills in the texts of
        // the already visible message overlay.
        this.ShowPanel(DesktopPanel.Message);
        this.ShowMessageOverlay("Clementine", "Clementine generation is nt yet implemented in the macOS desktop VM.");
    }

    private void OnShowQuaestioClicked(object? sender, TappedEventArgs e)
    {
        this.ShowPanel(DesktopPanel.Message);
        this.ShowMessageOverlay("Quaestio", "Quaestio generation is nt yet implemented in the macOS desktop VM.");
    }

    private void OnOpenStatisticsClicked(object? sender, EventArgs e)
    {
        this.ShowPanel(DesktopPanel.Message);
        this.ShowMessageOverlay("Manage Server Storage", "The legacy Windows statistics surface was removed here because it opened the mobile statistics page inside a desktop WebView.");
    }

    private void OnOpenManualClicked(object? sender, EventArgs e)
    {
        this.ShowMoreDocument("How-to-use_Imago_for_Agents.md", "How to use Imago");
    }

    private void OnOpenTutorialClicked(object? sender, EventArgs e)
    {
        // Calls no ShowPanel, so the message appears over whatever panels are open.
        this.ShowMessageOverlay("Tutorial coming soon", "Tutorial is not yet available.");
    }

    private void OnOpenSelectedProductMoreClicked(object? sender, EventArgs e)
    {
        this.ShowMoreDocument("Explanation_Imago.md", "Explanation - Imago, Manducare & Clementine");
    }

    /// <summary>
    /// Opens the settings overlay with its settings button hidden, the same layout ShowPanel uses
    /// for Consists, except that the Cancel text is left unchanged.
    /// </summary>
    private void OnShowImagoInfoClicked(object? sender, EventArgs e)
    {
        this.ProductInfoPanel.IsVisible = false;
        this.ImagoInfoOverlay.IsVisible = false;
        this.SettingsOverlay.IsVisible = true;
        this.ImagoSettingsButton.IsVisible = false;
    }

    private void OnCloseImagoInfoClicked(object? sender, EventArgs e)
    {
        // Clears the stored source text and title along with hiding the overlays.
        this.ImagoInfoSourceText = string.Empty;
        this.ImagoInfoSourceTitle = string.Empty;
        this.ImagoInfoOverlay.IsVisible = false;
        this.ProductInfoPanel.IsVisible = false;
        this.SettingsOverlay.IsVisible = false;
        this.ShowPanel(this.GetDefaultPanel());
    }

    private void OnOpenSettingsClicked(object? sender, EventArgs e)
    {
        this.ImagoInfoOverlay.IsVisible = false;
        this.SettingsOverlay.IsVisible = true;
        // Unlike the info path above, this shows the settings button.
        this.ImagoSettingsButton.IsVisible = true;
    }

    /// <summary>
    /// Save and Cancel behave alike here: both only hide the settings overlay.
    /// </summary>
    private void OnSaveSettingsClicked(object? sender, EventArgs e)
    {
        this.SettingsOverlay.IsVisible = false;
    }

    private void OnCancelSettingsClicked(object? sender, EventArgs e)
    {
        this.SettingsOverlay.IsVisible = false;
    }

    private void OnShowSettingsHelpClicked(object? sender, EventArgs e)
    {
        this.OpenSettingsHelp();
    }

    /// <summary>
    /// Clears the stored activator texts, hides the overlays, then lets ShowPanel choose what
    /// remains visible from the default panel.
    /// </summary>
    private void OnCloseSettingsHelpClicked(object? sender, EventArgs e)
    {
        this.ActivatorInformationText = string.Empty;
        this.ActivatorInformationTitle = string.Empty;
        this.SettingsHelpOverlay.IsVisible = false;
        this.ProductInfoPanel.IsVisible = false;
        this.SettingsOverlay.IsVisible = false;
        this.ShowPanel(this.GetDefaultPanel());
    }

    /// <summary>
    /// Sets only texts and visibility; callers that need other overlays hidden call ShowPanel
    /// first.
    /// </summary>
    private void ShowMessageOverlay(string title, string message)
    {
        this.MessageTitleLabel.Text = title;
        this.MessageBodyLabel.Text = message;
        this.MessageOverlay.IsVisible = true;
    }

    /// <summary>
    /// Replaces the body text LoadData set, so the next LoadData restores the default message.
    /// </summary>
    private void ShowLicenseRequiredOverlay(string message)
    {
        this.LicenseRequiredBodyLabel.Text = message;
        this.LicenseRequiredOverlay.IsVisible = true;
    }

    private void OnCloseMessageClicked(object? sender, EventArgs e)
    {
        this.MessageOverlay.IsVisible = false;
        this.ShowPanel(this.GetDefaultPanel());
    }

    private void OnCancelLicenseRequiredClicked(object? sender, EventArgs e)
    {
        this.LicenseRequiredOverlay.IsVisible = false;
        this.ShowPanel(this.GetDefaultPanel());
    }

    private void OnOpenActivatorFromLicenseRequiredClicked(object? sender, EventArgs e)
    {
        // The overlay is hidden before the activator window opens.
        this.LicenseRequiredOverlay.IsVisible = false;
        this.OpenActivatorWindow();
    }

    /// <summary>
    /// Ignored while the language is locked. While the dropdown is open, the selector gets a light
    /// green background.
    /// </summary>
    private void OnToggleLanguageDropdownTapped(object? sender, TappedEventArgs e)
    {
        if (this.IsDocumentLanguageLocked)
            return;

        this.SolutionLanguageDropdown.IsVisible = !this.SolutionLanguageDropdown.IsVisible;
        this.SolutionLanguageSelector.BackgroundColor = this.SolutionLanguageDropdown.IsVisible
            ? Color.FromArgb("#E8F5E9")
            : Colors.Transparent;
    }

    private void OnEnglishLanguageTapped(object? sender, TappedEventArgs e)
    {
        this.SelectSolutionLanguage("EN");
    }

    private void OnPolishLanguageTapped(object? sender, TappedEventArgs e)
    {
        this.SelectSolutionLanguage("PL");
    }

    /// <summary>
    /// Persists the choice, then reruns the same language passes as LoadData without reloading
    /// PsData. _coreData texts such as ConsistsYText therefore stay in the language they were
    /// loaded in until the next LoadData. Finally it closes the dropdown and clears its highlight.
    /// </summary>
    private void SelectSolutionLanguage(string language)
    {
        if (this.IsDocumentLanguageLocked && !string.Equals(AppLanguageSettings.CurrentLanguage, language, StringComparison.OrdinalIgnoreCase))
            return;

        if (this.IsDocumentLanguageLocked)
            return;

        AppLanguageSettings.Save(language);
        this.ApplySettingsLanguage();
        this.RefreshImagoRegistration();
        this.ApplyLanguage();
        this.UpdateLanguageSelector();
        this.SolutionLanguageDropdown.IsVisible = false;
        this.SolutionLanguageSelector.BackgroundColor = Colors.Transparent;
    }

    private void UpdateLanguageSelector()
    {
        // A blank or null language counts as EN. For example, "pl" highlights PL, while "" or "DE"
        // highlight EN.
        string language = string.IsNullOrWhiteSpace(AppLanguageSettings.CurrentLanguage) ? "EN" : AppLanguageSettings.CurrentLanguage;
        bool isPolish = string.Equals(language, "PL", StringComparison.OrdinalIgnoreCase);

        this.SelectedSolutionLanguageLabel.Text = isPolish ? "PL" : "EN";
        this.EnglishLanguageOption.BackgroundColor = isPolish ? Colors.Transparent : Color.FromArgb("#D9EEDC");
        this.EnglishLanguageOptionLabel.TextColor = isPolish ? Colors.Black : Color.FromArgb("#1E4D2B");
        this.PolishLanguageOption.BackgroundColor = isPolish ? Color.FromArgb("#D9EEDC") : Colors.Transparent;
        this.PolishLanguageOptionLabel.TextColor = isPolish ? Color.FromArgb("#1E4D2B") : Colors.Black;
    }

    /// <summary>
    /// Localizes the settings title and buttons. ApplyLanguage, when run afterwards, overwrites the
    /// title with its English text.
    /// </summary>
    private void ApplySettingsLanguage()
    {
        bool isPolish = string.Equals(AppLanguageSettings.CurrentLanguage, "PL", StringComparison.OrdinalIgnoreCase);

        this.SettingsTitleLabel.Text = isPolish ? "Ustawienia i informacje dot. Imago, Manducare i Clementine" : "Settings and information on Imago, Manducare and Clementine";
        this.SettingsSaveButton.Text = isPolish ? "Zapisz" : "Save";
        this.SettingsCancelButton.Text = isPolish ? "Anuluj" : "Cancel";
    }

    private void OnOpenActivatorClicked(object? sender, EventArgs e)
    {
        this.OpenActivatorWindow();
    }

    private void OnShowActivatorInfoClicked(object? sender, EventArgs e)
    {
        // Hides the product and settings views so the activator info overlay is the panel left on
        // top.
        this.ProductInfoPanel.IsVisible = false;
        this.SettingsOverlay.IsVisible = false;
        this.ActivatorInfoOverlay.IsVisible = true;
    }

    private void OnCloseActivatorInfoClicked(object? sender, EventArgs e)
    {
        this.ActivatorInfoOverlay.IsVisible = false;
        this.ProductInfoPanel.IsVisible = false;
        this.SettingsOverlay.IsVisible = false;
        this.ShowPanel(this.GetDefaultPanel());
    }

    /// <summary>
    /// ShowPanel(Message) runs before the path check, so every outcome ends in the message overlay.
    /// UseShellExecute makes the operating system open the file with its default application, and
    /// any exception from Process.Start is shown as an error message instead of propagating.
    /// </summary>
    private void OnOpenTechInfoClicked(object? sender, EventArgs e)
    {
        string? path = ReadMeService.ResolveVersionNotesPath();
        this.ShowPanel(DesktopPanel.Message);

        if (path is null)
        {
            this.ShowMessageOverlay("ReadMe", "ReadMe files were not found.");
            return;
        }

        try
        {
            _ = Process.Start(new ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true
            });
            this.ShowMessageOverlay("ReadMe", "ReadMe files are opening.");
        }
        catch (Exception ex)
        {
            this.ShowMessageOverlay("ReadMe", $"ReadMe open error: {ex.Message}");
        }
    }
}
