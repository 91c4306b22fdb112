/*
 * Runs the launcher's single page: a sidebar switches between product information pages, a
 * launcher panel for the installed statistics application and an activator panel, and overlays on
 * top of them handle help, information, settings, messages and license prompts. LoadData reads the
 * saved configuration, applies the interface language and probes the installation, and ShowPanel
 * then picks which panel is visible; most user actions call both in that order, so the screen
 * reflects the current state of the disk. Changes to license.dat files trigger a debounced refresh
 * that is marshalled back to the main thread. Saving a new solution language copies packaged
 * procedures and preferences into the cache, hands them to the language service and persists the
 * choice only when the statistics installation is found.
 */
using Microsoft.Maui.Storage;
using Microsoft.Maui.ApplicationModel;
using BRIRIBEX.Models;
using BRIRIBEX.Services;

namespace PS_DESKTOP_FOR_MAC;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Sidebar entries; each one maps to one menu item and decides which right-hand panel ShowPanel
    /// makes visible.
    /// </summary>
    private enum DesktopPanel
    {
        Imago,
        Clementine,
        Quaestio,
        Activator
    }

    /// <summary>
    /// Services are created once per page and reused by every handler; none of them is injected.
    /// </summary>
    private readonly ConfigurationService configurationService = new();
    private readonly ProductCatalogService productCatalogService = new();
    private readonly LicenseService licenseService = new();
    private readonly MacProcessLauncher launcher = new();
    private readonly StatisticsLanguageService statisticsLanguageService = new();

    /// <summary>
    /// Replaced by every LoadData and by opening settings, so it always mirrors the file on disk
    /// rather than keeping edits in memory.
    /// </summary>
    private AppConfiguration configuration = new();
    /// <summary>
    /// Remembered so refreshes from window activation, license changes or a saved language can
    /// redraw the same panel.
    /// </summary>
    private DesktopPanel currentPanel = DesktopPanel.Imago;
    private string selectedProductMoreUrl = "http://www.product-one.example/";
    /// <summary>
    /// Language picked in the settings dropdown but not yet saved; it becomes the real language
    /// only in OnSaveSettingsClicked.
    /// </summary>
    private string selectedSolutionLanguage = "pl";
    /// <summary>
    /// Language used for every text lookup through Text; it follows configuration.Language, not the
    /// solution language.
    /// </summary>
    private string activeLanguage = "pl";
    private bool hasInstalledImago;
    /// <summary>
    /// Null when the statistics product is not found; this also decides between the launcher panel
    /// and the product information page for the first sidebar entry.
    /// </summary>
    private ProductInfo? installedStatistics;
    /// <summary>
    /// Incremented by each product information load so an older, slower load can tell that a newer
    /// one has started and discard its result.
    /// </summary>
    private int productInfoLoadVersion;
    private readonly List<FileSystemWatcher> licenseWatchers = new();
    /// <summary>
    /// Holds the token source of the one refresh that is still waiting; a newer license event swaps
    /// it out and cancels it.
    /// </summary>
    private CancellationTokenSource? licenseRefreshDebounce;
    private bool isLicenseMonitoringActive;

    /// <summary>
    /// InitializeComponent has to run first because LoadData and ShowPanel write to the named
    /// controls it creates.
    /// </summary>
    public MainPage()
    {
        InitializeComponent();
        LoadData();
        ShowPanel(DesktopPanel.Imago);
        StartLicenseMonitoring();
    }

    /// <summary>
    /// Can be called from any thread because the work is posted to the main thread; every other
    /// overlay is closed first so only the help overlay shows.
    /// </summary>
    public void ShowHelp()
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            ActivatorInfoOverlay.IsVisible = false;
            ImagoInfoOverlay.IsVisible = false;
            SettingsOverlay.IsVisible = false;
            SettingsHelpOverlay.IsVisible = false;
            MessageOverlay.IsVisible = false;
            LicenseRequiredOverlay.IsVisible = false;
            HelpOverlay.IsVisible = true;
        });
    }

    private void OnCloseHelpClicked(object? sender, EventArgs e)
    {
        HelpOverlay.IsVisible = false;
    }

    /// <summary>
    /// Re-reads configuration, re-applies the interface language, probes the installation and
    /// rebuilds the launcher and license texts. The tutorial button follows the solution language,
    /// not the interface language. It ends by starting the background procedure sync, so every
    /// caller also triggers that sync.
    /// </summary>
    private void LoadData()
    {
        configuration = configurationService.Load();
        activeLanguage = ApplicationLanguageService.Resolve(configuration.Language);
        ApplicationLanguageService.ApplyCulture(activeLanguage);
        ApplyLanguage();

        installedStatistics = productCatalogService.FindInstalledProduct("IBM SPSS Statistics");
        hasInstalledImago = installedStatistics != null;
        OpenStatisticsButton.IsEnabled = installedStatistics != null;
        OpenTutorialButton.IsVisible = IsPolishImagoLanguage();

        // The license line is shown only when the statistics product is installed, so an empty
        // line never appears with a missing-license text.
        ActivatorLicenseLineLabel.IsVisible = hasInstalledImago;
        ActivatorLicenseLineLabel.Text = hasInstalledImago ? FormatActivatorLicenseLine() : string.Empty;

        SyncEnhancedProceduresInBackground(activeLanguage);
    }

    /// <summary>
    /// Runs off the UI thread so a slow copy does not freeze the page; a failure is only logged and
    /// the user sees nothing.
    /// </summary>
    private void SyncEnhancedProceduresInBackground(string language)
    {
        _ = Task.Run(() =>
        {
            try
            {
                statisticsLanguageService.SyncEnhancedProceduresFromSystemLibrary(language);
            }
            catch (Exception ex)
            {
                ApplicationLogService.Write(
                    "PS Desktop",
                    "Background sync of enhanced Statistics procedures failed.",
                    ex);
            }
        });
    }

    /// <summary>
    /// Posted to the main thread because license watcher events and the debounce delay finish on
    /// thread-pool threads, while LoadData and ShowPanel touch controls. If the license-required
    /// prompt is open and the first license has since become active, the prompt closes by itself.
    /// </summary>
    public void RefreshFromWindowActivated()
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            LoadData();
            ShowPanel(currentPanel);

            if (LicenseRequiredOverlay.IsVisible)
            {
                var license = licenseService.GetImagoLicenses().FirstOrDefault();
                if (license?.IsActive == true)
                {
                    LicenseRequiredOverlay.IsVisible = false;
                }
            }
        });
    }

    /// <summary>
    /// Guarded by the flag so a repeated call does not attach a second set of watchers. The flag is
    /// set even when no root exists, so a later call will not retry roots that appear afterwards.
    /// </summary>
    private void StartLicenseMonitoring()
    {
        if (isLicenseMonitoringActive)
        {
            return;
        }

        // Missing roots are skipped because FileSystemWatcher throws when its directory does not
        // exist.
        foreach (var root in MacPaths.AllApplicationSupportRoots)
        {
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
            {
                continue;
            }

            try
            {
                // Watches every license.dat below the root, including subfolders, and reports
                // creation, size, write-time and name changes, so writing or replacing the file in
                // place is seen.
                var watcher = new FileSystemWatcher(root, "license.dat")
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName
                        | NotifyFilters.Size
                        | NotifyFilters.LastWrite
                        | NotifyFilters.CreationTime,
                    EnableRaisingEvents = true
                };

                watcher.Changed += OnLicenseFileChanged;
                watcher.Created += OnLicenseFileChanged;
                watcher.Renamed += OnLicenseFileRenamed;
                licenseWatchers.Add(watcher);
            }
            catch (Exception ex)
            {
                ApplicationLogService.Write(
                    "PS Desktop",
                    $"Could not attach license.dat watcher to {root}.",
                    ex);
            }
        }

        isLicenseMonitoringActive = true;
    }

    /// <summary>
    /// Detaches and disposes every watcher, then cancels any refresh still waiting so it does not
    /// fire after monitoring has stopped.
    /// </summary>
    public void StopLicenseMonitoring()
    {
        if (!isLicenseMonitoringActive)
        {
            return;
        }

        foreach (var watcher in licenseWatchers)
        {
            try
            {
                watcher.EnableRaisingEvents = false;
                watcher.Changed -= OnLicenseFileChanged;
                watcher.Created -= OnLicenseFileChanged;
                watcher.Renamed -= OnLicenseFileRenamed;
                watcher.Dispose();
            }
            catch
            {
            }
        }

        licenseWatchers.Clear();
        // Exchange takes the pending source atomically, because a watcher thread may be replacing
        // it at the same moment.
        var debounce = Interlocked.Exchange(ref licenseRefreshDebounce, null);
        debounce?.Cancel();
        debounce?.Dispose();
        isLicenseMonitoringActive = false;
    }

    private void OnLicenseFileChanged(object sender, FileSystemEventArgs e)
    {
        QueueLicenseRefresh();
    }

    private void OnLicenseFileRenamed(object sender, RenamedEventArgs e)
    {
        QueueLicenseRefresh();
    }

    /// <summary>
    /// Debounces bursts of file events: each event replaces the pending source and cancels the
    /// previous one, so only the last event in a burst survives its 250 ms wait. For example, three
    /// writes 100 ms apart cause one refresh, 250 ms after the third.
    /// </summary>
    private void QueueLicenseRefresh()
    {
        var source = new CancellationTokenSource();
        var previous = Interlocked.Exchange(ref licenseRefreshDebounce, source);
        previous?.Cancel();
        previous?.Dispose();
        _ = RefreshLicenseAfterDelayAsync(source);
    }

    /// <summary>
    /// Waits for the debounce period and then refreshes; cancellation during the wait ends up in
    /// the empty catch. The finally clears the shared field only if it still holds this source, so
    /// a newer pending refresh is never dropped, and disposes it only then: a source already taken
    /// from the field is cancelled and disposed by whoever took it.
    /// </summary>
    private async Task RefreshLicenseAfterDelayAsync(CancellationTokenSource debounce)
    {
        try
        {
            await Task.Delay(250, debounce.Token);
            // Covers a cancel that arrives just as the delay completes without throwing.
            if (debounce.IsCancellationRequested)
            {
                return;
            }

            RefreshFromWindowActivated();
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            if (Interlocked.CompareExchange(ref licenseRefreshDebounce, null, debounce) == debounce)
            {
                debounce.Dispose();
            }
        }
    }

    /// <summary>
    /// Looks up an interface string in the active language; every label update goes through this.
    /// </summary>
    private string Text(string key) => Localization.DesktopStrings.Get(key, activeLanguage);

    /// <summary>
    /// Uses the solution language setting, which drives the manual, tutorial and procedure assets
    /// and can differ from the interface language.
    /// </summary>
    private bool IsPolishImagoLanguage()
    {
        return ApplicationLanguageService.Resolve(configuration.ImagoLanguage) == "pl";
    }

    /// <summary>
    /// Sets every text that is permanently on the page; settings overlay texts are set separately
    /// by ApplySettingsLanguage when that overlay opens.
    /// </summary>
    private void ApplyLanguage()
    {
        ImagoMenuLabel.Text = Text("MenuImago");
        ClementineMenuLabel.Text = Text("MenuClementine");
        QuaestioMenuLabel.Text = Text("MenuQuaestio");
        ActivatorMenuLabel.Text = Text("MenuActivator");

        MoreButton.Text = Text("MoreButton");
        OpenStatisticsButton.Text = Text("OpenStatisticsButton");
        OpenManualButton.Text = Text("OpenManualButton");
        OpenTutorialButton.Text = Text("OpenTutorialButton");
        ImagoInfoButton.Text = Text("InformationButton");
        ImagoSettingsButton.Text = Text("SettingsButton");

        ActivateLicenseButton.Text = Text("ActivateLicenseButton");
        ActivatorInfoButton.Text = Text("InformationButton");
        OpenTechInfoButton.Text = Text("OpenTechInfoButton");

        HelpTitleLabel.Text = Text("HelpTitle");
        HelpBodyLabel.Text = Text("HelpBody");
        HelpOkButton.Text = Text("OkButton");

        ActivatorInfoTitleLabel.Text = Text("InfoOverlayTitle");
        ActivatorInfoOkButton.Text = Text("OkButton");
        ImagoInfoOkButton.Text = Text("OkButton");

        MessageOkButton.Text = Text("OkButton");

        LicenseRequiredTitleLabel.Text = Text("StatisticsLicenseRequiredTitle");
        LicenseRequiredOpenActivatorButton.Text = Text("OpenActivatorButton");
        LicenseRequiredCancelButton.Text = Text("CancelButton");

        EnglishLanguageOptionLabel.Text = Text("LanguageEnglish");
        PolishLanguageOptionLabel.Text = Text("LanguagePolish");
    }

    /// <summary>
    /// Builds the activator's license line from the first license only. Checks run in order: no
    /// license or no file, unlimited, no expiry date, then active versus expired with the date
    /// formatted into the text. The name and the status are always separated by eight spaces.
    /// </summary>
    private string FormatActivatorLicenseLine()
    {
        var solutionName = FormatImagoSolutionName();
        var license = licenseService.GetImagoLicenses().FirstOrDefault();

        if (license == null || !license.HasLicenseFile)
        {
            return $"{solutionName}        {Text("LicenseMissing")}";
        }

        if (license.IsUnlimited)
        {
            return $"{solutionName}        {Text("LicenseUnlimited")}";
        }

        if (license.ExpiresOn == null)
        {
            return $"{solutionName}        {Text("LicenseNoInfo")}";
        }

        var expirationKey = license.IsActive
            ? "LicenseExpiresOn"
            : "LicenseExpiredOn";

        return $"{solutionName}        {Localization.DesktopStrings.Format(expirationKey, activeLanguage, license.ExpiresOn.Value)}";
    }

    /// <summary>
    /// Takes the installed solution version and falls back to 11 when none is recorded; a version
    /// without a dot gets a .0, so 11 becomes 11.0 while 11.2 stays as is. The name is uppercased
    /// ahead of the version.
    /// </summary>
    private static string FormatImagoSolutionName()
    {
        var installed = new InstallationStore().FindSolution("PS Imago Pro");
        var version = installed?.Version?.Trim();
        if (string.IsNullOrWhiteSpace(version))
        {
            version = "11";
        }

        if (!version.Contains('.'))
        {
            version += ".0";
        }

        return "PS Imago Pro".ToUpperInvariant() + " " + version;
    }

    /// <summary>
    /// Chooses the visible panel, highlights the matching menu item and swaps each icon between its
    /// selected and normal image. The info panel shows for the second and third entries always and
    /// for the first only when the statistics product is missing: first entry with it installed
    /// shows the launcher, without it shows the imago_pro page. Whenever the info panel shows, its
    /// page and the More link are reloaded.
    /// </summary>
    private void ShowPanel(DesktopPanel panel)
    {
        currentPanel = panel;

        var showImago = panel == DesktopPanel.Imago;
        var showClementine = panel == DesktopPanel.Clementine;
        var showQuaestio = panel == DesktopPanel.Quaestio;
        var showActivator = panel == DesktopPanel.Activator;

        var showProductInfoPanel = !showActivator && (!showImago || !hasInstalledImago);
        ProductInfoPanel.IsVisible = showProductInfoPanel;
        ImagoLauncherPanel.IsVisible = showImago && hasInstalledImago;
        ActivatorPanel.IsVisible = panel == DesktopPanel.Activator;

        ImagoMenuItem.BackgroundColor = showImago ? Colors.White : Color.FromArgb("#E6E6E0");
        ClementineMenuItem.BackgroundColor = showClementine ? Colors.White : Color.FromArgb("#E6E6E0");
        QuaestioMenuItem.BackgroundColor = showQuaestio ? Colors.White : Color.FromArgb("#E6E6E0");
        ActivatorMenuItem.BackgroundColor = showActivator ? Colors.White : Color.FromArgb("#E6E6E0");

        ImagoMenuIcon.Source = showImago ? "desktop_imago_pro_z.png" : "desktop_imago_pro_a.png";
        ClementineMenuIcon.Source = showClementine ? "desktop_clementine_pro_z.png" : "desktop_clementine_pro_a.png";
        QuaestioMenuIcon.Source = showQuaestio ? "desktop_quaestio_pro_z.png" : "desktop_quaestio_pro_a.png";
        ActivatorMenuIcon.Source = showActivator ? "desktop_activator_z.png" : "desktop_activator_a.png";

        if (showProductInfoPanel)
        {
            var infoKey = panel switch
            {
                DesktopPanel.Clementine => "clementine_pro",
                DesktopPanel.Quaestio => "quaestio_pro",
                _ => "imago_pro"
            };

            selectedProductMoreUrl = panel switch
            {
                DesktopPanel.Clementine => "http://product-two.example",
                DesktopPanel.Quaestio => "http://www.product-three.example",
                _ => "http://www.product-one.example/"
            };

            _ = LoadProductInfoAsync(infoKey);
        }
    }

    /// <summary>
    /// The first and last entries reload data first because they display installation and license
    /// state; the other two only show static pages.
    /// </summary>
    private void OnShowImagoClicked(object? sender, TappedEventArgs e)
    {
        LoadData();
        ShowPanel(DesktopPanel.Imago);
    }

    private void OnShowActivatorClicked(object? sender, TappedEventArgs e)
    {
        LoadData();
        ShowPanel(DesktopPanel.Activator);
    }

    private void OnShowClementineClicked(object? sender, TappedEventArgs e) => ShowPanel(DesktopPanel.Clementine);

    private void OnShowQuaestioClicked(object? sender, TappedEventArgs e) => ShowPanel(DesktopPanel.Quaestio);

    /// <summary>
    /// Checks the first license before launching. An expired license shows the expired text; no
    /// license, or one that is neither active nor expired, shows the missing text. The prompt
    /// offers to open the activator.
    /// </summary>
    private async void OnOpenStatisticsClicked(object? sender, EventArgs e)
    {
        var license = licenseService.GetImagoLicenses().FirstOrDefault();
        if (license == null || !license.IsActive)
        {
            var messageKey = license != null && license.IsExpired
                ? "StatisticsLicenseExpiredBody"
                : "StatisticsLicenseMissingBody";
            ShowLicenseRequiredOverlay(Text(messageKey));
            return;
        }

        await OpenImagoComponentAsync(installedStatistics);
    }

    /// <summary>
    /// A null product is passed to the launcher as is; any failure is shown in the message overlay
    /// by ExecuteSafelyAsync.
    /// </summary>
    private async Task OpenImagoComponentAsync(ProductInfo? product)
    {
        await ExecuteSafelyAsync(async () => await launcher.OpenApplicationAsync(product));
    }

    /// <summary>
    /// Prefers a manual already on disk and falls back to the copy packaged with the app, extracted
    /// into the cache.
    /// </summary>
    private async void OnOpenManualClicked(object? sender, EventArgs e)
    {
        await ExecuteSafelyAsync(async () =>
        {
            var manualPath = ResolveInstalledManualPath();
            if (manualPath != null)
            {
                await launcher.OpenPathAsync(manualPath);
                return;
            }

            var extractedManualPath = await ExtractPackagedManualAsync();
            await launcher.OpenPathAsync(extractedManualPath);
        });
    }

    /// <summary>
    /// Tries three candidates in order, the installation record, a Pack folder next to the
    /// statistics directory's parent, then the configured path, and returns the first that exists.
    /// Null means none exists. The PL or EN file is chosen from the solution language. If the
    /// directory has no parent, the Pack folder is looked for inside the directory itself.
    /// </summary>
    private string? ResolveInstalledManualPath()
    {
        var installed = new InstallationStore().FindSolution("PS Imago Pro");
        var assetLanguage = IsPolishImagoLanguage() ? "PL" : "EN";
        var scriptManualPath = string.IsNullOrWhiteSpace(installedStatistics?.Directory)
            ? null
            : Path.Combine(
                Directory.GetParent(installedStatistics!.Directory!)?.FullName ?? installedStatistics.Directory!,
                "Pack",
                $"PS_IMAGO_PRO_user_manual_{assetLanguage}.pdf");

        return new[]
        {
            installed?.ManualPath,
            scriptManualPath,
            configuration.ManualPath
        }.FirstOrDefault(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path));
    }

    /// <summary>
    /// Copies the packaged manual for the solution language into the cache on every call;
    /// File.Create truncates, so an older copy is overwritten and never reused.
    /// </summary>
    private async Task<string> ExtractPackagedManualAsync()
    {
        var assetLanguage = IsPolishImagoLanguage() ? "PL" : "EN";
        var fileName = $"PS_IMAGO_PRO_user_manual_{assetLanguage}.pdf";
        var assetPath = $"manuals/{fileName}";
        var targetDirectory = Path.Combine(
            FileSystem.CacheDirectory,
            "PS Desktop",
            "Manuals");
        var targetPath = Path.Combine(targetDirectory, fileName);

        Directory.CreateDirectory(targetDirectory);

        await using var source = await FileSystem.OpenAppPackageFileAsync(assetPath);
        await using var destination = File.Create(targetPath);
        await source.CopyToAsync(destination);

        return targetPath;
    }

    /// <summary>
    /// An empty URL for the current language makes the button do nothing.
    /// </summary>
    private async void OnOpenTutorialClicked(object? sender, EventArgs e)
    {
        var tutorialUrl = ResolveTutorialUrl();
        if (string.IsNullOrWhiteSpace(tutorialUrl))
        {
            return;
        }

        await ExecuteSafelyAsync(() => launcher.OpenUrlAsync(tutorialUrl));
    }

    /// <summary>
    /// Polish prefers the Polish URL and falls back to the generic one; English uses only the
    /// English URL and returns empty when it is not set.
    /// </summary>
    private string ResolveTutorialUrl()
    {
        if (IsPolishImagoLanguage())
        {
            return FirstNotEmpty(configuration.TutorialUrlPl, configuration.TutorialUrl);
        }

        return FirstNotEmpty(configuration.TutorialUrlEn);
    }

    /// <summary>
    /// Returns the first value that is not blank, or an empty string, never null.
    /// </summary>
    private static string FirstNotEmpty(params string[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
    }

    private async void OnOpenSelectedProductMoreClicked(object? sender, EventArgs e)
    {
        await ExecuteSafelyAsync(() => launcher.OpenUrlAsync(selectedProductMoreUrl));
    }

    /// <summary>
    /// Reads the installation record directly, finds the solution and its statistics component by
    /// case-insensitive name, and fills the information overlay. Missing versions fall back to 11
    /// and 31; only the solution version gets a .0 appended. All other overlays are hidden so this
    /// one shows alone.
    /// </summary>
    private void OnShowImagoInfoClicked(object? sender, EventArgs e)
    {
        var installed = new InstallationStore().Load();
        var imagoSolution = installed.Solutions.FirstOrDefault(item => item.Name.Equals("PS Imago Pro", StringComparison.OrdinalIgnoreCase));
        var statistics = imagoSolution?.Components.FirstOrDefault(item => item.Name.Equals("IBM SPSS Statistics", StringComparison.OrdinalIgnoreCase));

        ImagoInfoTitleLabel.Text = Text("ImagoInfoTitle");
        ImagoInfoConsistsLabel.Text = Text("ImagoInfoConsists");
        ImagoInfoProductLabel.Text = $"PS IMAGO PRO {FormatAboutVersion(imagoSolution?.Version, "11")}";
        ImagoInfoStatisticsLabel.Text = $"IBM SPSS Statistics {FormatAboutVersion(statistics?.Version, "31", false)}";
        HelpOverlay.IsVisible = false;
        ActivatorInfoOverlay.IsVisible = false;
        SettingsOverlay.IsVisible = false;
        SettingsHelpOverlay.IsVisible = false;
        MessageOverlay.IsVisible = false;
        LicenseRequiredOverlay.IsVisible = false;
        ImagoInfoOverlay.IsVisible = true;
    }

    private void OnCloseImagoInfoClicked(object? sender, EventArgs e)
    {
        ImagoInfoOverlay.IsVisible = false;
    }

    /// <summary>
    /// Example: null with fallback 11 gives 11.0; " 12 " gives 12.0; 31 with appendMinorZero false
    /// stays 31; 12.1 is never changed.
    /// </summary>
    private static string FormatAboutVersion(string? version, string fallback, bool appendMinorZero = true)
    {
        var value = string.IsNullOrWhiteSpace(version) ? fallback : version.Trim();
        return appendMinorZero && !value.Contains(".", StringComparison.Ordinal)
            ? $"{value}.0"
            : value;
    }

    /// <summary>
    /// Reloads configuration from disk, so a choice left unsaved the last time settings were open
    /// is thrown away, and the selector starts from the saved solution language.
    /// </summary>
    private void OnOpenSettingsClicked(object? sender, EventArgs e)
    {
        configuration = configurationService.Load();
        activeLanguage = ApplicationLanguageService.Resolve(configuration.Language);
        ApplySettingsLanguage();
        selectedSolutionLanguage = ApplicationLanguageService.Resolve(configuration.ImagoLanguage);
        UpdateLanguageSelector();
        SolutionLanguageDropdown.IsVisible = false;
        HelpOverlay.IsVisible = false;
        ActivatorInfoOverlay.IsVisible = false;
        ImagoInfoOverlay.IsVisible = false;
        SettingsHelpOverlay.IsVisible = false;
        MessageOverlay.IsVisible = false;
        LicenseRequiredOverlay.IsVisible = false;
        SettingsOverlay.IsVisible = true;
    }

    /// <summary>
    /// The save button stays disabled during the whole async run so a second tap cannot start a
    /// parallel change; the finally re-enables it on every exit path, including the early returns.
    /// Nothing is persisted unless the statistics installation is found.
    /// </summary>
    private async void OnSaveSettingsClicked(object? sender, EventArgs e)
    {
        var newLanguage = ApplicationLanguageService.Resolve(selectedSolutionLanguage);
        SettingsSaveButton.IsEnabled = false;

        try
        {
            // A running statistics process stops the change before any file is extracted.
            if (await statisticsLanguageService.IsStatisticsRunningAsync())
            {
                ShowMessageOverlay(Text("StatisticsRunningTitle"), Text("StatisticsRunningBody"));
                return;
            }

            // Both the procedures and the preferences are extracted for the new language before
            // ApplyAsync, which receives their cache paths.
            var proceduresDirectory = await ExtractPackagedProceduresAsync(newLanguage);
            var preferencesFilePath = await ExtractPackagedStatisticsPreferencesAsync(newLanguage);
            var result = await statisticsLanguageService.ApplyAsync(
                newLanguage,
                proceduresDirectory,
                preferencesFilePath);

            // Without a statistics installation the warnings, or a not-changed text when there are
            // none, are shown and the saved languages stay as they were.
            if (!result.StatisticsFound)
            {
                var message = result.Warnings.Count == 0
                    ? Text("StatisticsLanguageNotChangedBody")
                    : string.Join(Environment.NewLine, result.Warnings.Select(warning => "• " + warning));

                ShowMessageOverlay(Text("StatisticsLanguageChangedTitle"), message);
                return;
            }

            // The interface and the solution language are both set to the new value, so after a
            // save they are always equal.
            configuration.Language = newLanguage;
            configuration.ImagoLanguage = newLanguage;
            configurationService.Save(configuration);
            activeLanguage = newLanguage;
            ApplicationLanguageService.ApplyCulture(newLanguage);

            SolutionLanguageDropdown.IsVisible = false;
            SettingsHelpOverlay.IsVisible = false;
            SettingsOverlay.IsVisible = false;
            // LoadData re-applies texts and starts the procedure sync for the new language;
            // ShowPanel then reloads the info page in that language.
            LoadData();
            ShowPanel(currentPanel);

            // The success message lists each warning on its own line behind a bullet when there
            // are any.
            var body = result.Warnings.Count == 0
                ? Text("StatisticsLanguageChangedBody")
                : Localization.DesktopStrings.Format(
                    "StatisticsLanguageChangedWithWarningsBody",
                    activeLanguage,
                    string.Join(Environment.NewLine, result.Warnings.Select(warning => "• " + warning)));

            ShowMessageOverlay(Text("StatisticsLanguageChangedTitle"), body);
        }
        catch (Exception ex)
        {
            ApplicationLogService.Write(
                "PS Desktop",
                "Unexpected error while changing solution language.",
                ex);
            ShowMessageOverlay(Text("ErrorTitle"), ex.Message);
        }
        finally
        {
            SettingsSaveButton.IsEnabled = true;
        }
    }

    private void OnCancelSettingsClicked(object? sender, EventArgs e)
    {
        SolutionLanguageDropdown.IsVisible = false;
        SettingsHelpOverlay.IsVisible = false;
        SettingsOverlay.IsVisible = false;
    }

    private void OnShowSettingsHelpClicked(object? sender, EventArgs e)
    {
        SolutionLanguageDropdown.IsVisible = false;
        SettingsHelpOverlay.IsVisible = true;
    }

    private void OnCloseSettingsHelpClicked(object? sender, EventArgs e)
    {
        SettingsHelpOverlay.IsVisible = false;
    }

    /// <summary>
    /// Hides the license prompt so the two overlays never stack, while any other overlay stays as
    /// it was.
    /// </summary>
    private void ShowMessageOverlay(string title, string message)
    {
        MessageTitleLabel.Text = title;
        MessageBodyLabel.Text = message;
        MessageOkButton.Text = Text("OkButton");
        LicenseRequiredOverlay.IsVisible = false;
        MessageOverlay.IsVisible = true;
    }

    private void ShowLicenseRequiredOverlay(string message)
    {
        LicenseRequiredTitleLabel.Text = Text("StatisticsLicenseRequiredTitle");
        LicenseRequiredBodyLabel.Text = message;
        LicenseRequiredOpenActivatorButton.Text = Text("OpenActivatorButton");
        LicenseRequiredCancelButton.Text = Text("CancelButton");
        LicenseRequiredOverlay.IsVisible = true;
    }

    private void OnCloseMessageClicked(object? sender, EventArgs e)
    {
        MessageOverlay.IsVisible = false;
    }

    private void OnCancelLicenseRequiredClicked(object? sender, EventArgs e)
    {
        LicenseRequiredOverlay.IsVisible = false;
    }

    /// <summary>
    /// The prompt is closed before launching so an error from the launch appears in the message
    /// overlay without the prompt behind it.
    /// </summary>
    private async void OnOpenActivatorFromLicenseRequiredClicked(object? sender, EventArgs e)
    {
        LicenseRequiredOverlay.IsVisible = false;
        await OpenActivatorAsync();
    }

    private void OnToggleLanguageDropdownTapped(object? sender, TappedEventArgs e)
    {
        SolutionLanguageDropdown.IsVisible = !SolutionLanguageDropdown.IsVisible;
    }

    private void OnEnglishLanguageTapped(object? sender, TappedEventArgs e)
    {
        SelectSolutionLanguage("en");
    }

    private void OnPolishLanguageTapped(object? sender, TappedEventArgs e)
    {
        SelectSolutionLanguage("pl");
    }

    /// <summary>
    /// Only updates the pending choice; nothing is applied until Save.
    /// </summary>
    private void SelectSolutionLanguage(string language)
    {
        selectedSolutionLanguage = ApplicationLanguageService.Resolve(language);
        UpdateLanguageSelector();
        SolutionLanguageDropdown.IsVisible = false;
    }

    /// <summary>
    /// The selected option gets the grey background and the other stays white; the label text uses
    /// the interface language.
    /// </summary>
    private void UpdateLanguageSelector()
    {
        var isPolish = selectedSolutionLanguage == "pl";
        SelectedSolutionLanguageLabel.Text = Localization.DesktopStrings.Get(
            isPolish ? "LanguagePolish" : "LanguageEnglish",
            activeLanguage);

        PolishLanguageOption.BackgroundColor = isPolish ? Color.FromArgb("#EEEEEE") : Colors.White;
        EnglishLanguageOption.BackgroundColor = isPolish ? Colors.White : Color.FromArgb("#EEEEEE");
    }

    private void ApplySettingsLanguage()
    {
        SettingsTitleLabel.Text = Text("SettingsTitle");
        SettingsLanguageLabel.Text = Text("SettingsLanguageLabel");
        SettingsSaveButton.Text = Text("SaveButton");
        SettingsCancelButton.Text = Text("CancelButton");
        SettingsHelpTitleLabel.Text = Text("SettingsHelpTitle");
        SettingsHelpTextLabel.Text = Text("SettingsHelpBody");
        SettingsHelpOkButton.Text = Text("OkButton");
    }

    private async void OnOpenActivatorClicked(object? sender, EventArgs e)
    {
        await OpenActivatorAsync();
    }

    /// <summary>
    /// The activator is looked up again on every call, so a newly installed copy is found without
    /// restarting.
    /// </summary>
    private Task OpenActivatorAsync()
    {
        return ExecuteSafelyAsync(async () =>
        {
            var activator = productCatalogService.FindProduct("PS Activator");
            await launcher.OpenApplicationAsync(activator);
        });
    }

    private void OnShowActivatorInfoClicked(object? sender, EventArgs e)
    {
        HelpOverlay.IsVisible = false;
        ImagoInfoOverlay.IsVisible = false;
        SettingsOverlay.IsVisible = false;
        SettingsHelpOverlay.IsVisible = false;
        MessageOverlay.IsVisible = false;
        LicenseRequiredOverlay.IsVisible = false;
        ActivatorInfoOverlay.IsVisible = true;
    }

    private void OnCloseActivatorInfoClicked(object? sender, EventArgs e)
    {
        ActivatorInfoOverlay.IsVisible = false;
    }

    private async void OnOpenTechInfoClicked(object? sender, EventArgs e)
    {
        await ExecuteSafelyAsync(async () =>
        {
            var techInfo = productCatalogService.FindProduct("PS Techinfo");
            await launcher.OpenApplicationAsync(techInfo);
        });
    }

    /// <summary>
    /// Every launch handler runs through this, because an exception escaping an async void handler
    /// would not be caught by its caller; here it becomes a message overlay instead.
    /// </summary>
    private async Task ExecuteSafelyAsync(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception exception)
        {
            ShowMessageOverlay(Text("ErrorTitle"), exception.Message);
        }
    }

    /// <summary>
    /// Loads the packaged HTML for the product in the first language that exists. Each call takes a
    /// new version number, and a load that finishes after a newer one started is dropped. Example:
    /// tap the second entry (version 1), then the third (version 2) before the first read ends;
    /// version 1 sees 2 and returns without touching the WebView.
    /// </summary>
    private async Task LoadProductInfoAsync(string productInfoKey)
    {
        var loadVersion = ++productInfoLoadVersion;

        foreach (var language in GetLanguageCandidates())
        {
            var assetPath = $"product_info/{productInfoKey}_{language}.html";

            try
            {
                await using var stream = await FileSystem.OpenAppPackageFileAsync(assetPath);
                using var reader = new StreamReader(stream);
                var html = await reader.ReadToEndAsync();

                if (loadVersion != productInfoLoadVersion)
                {
                    return;
                }

                // The base URL contains the product, language and load version, so two successive
                // loads of the same page never share one.
                ProductInfoWebView.Source = new HtmlWebViewSource
                {
                    Html = ApplyMacProductInfoStyle(html, language),
                    BaseUrl = $"https://psdesktop.local/{productInfoKey}/{language}/{loadVersion}/"
                };

                return;
            }
            catch (FileNotFoundException)
            {
                // Try the next language candidate.
            }
        }

        // Placeholder text is shown only when every language failed and no newer load has taken
        // over.
        if (loadVersion == productInfoLoadVersion)
        {
            ProductInfoWebView.Source = new HtmlWebViewSource
            {
                Html = $"<html><body><p>{System.Net.WebUtility.HtmlEncode(Text("ProductInfoUnavailable"))}</p></body></html>"
            };
        }
    }

    /// <summary>
    /// Candidates come from the interface language setting and are tried in the order given.
    /// </summary>
    private IEnumerable<string> GetLanguageCandidates()
    {
        return ApplicationLanguageService.GetAssetLanguageCandidates(configuration.Language);
    }

    /// <summary>
    /// Recreates the cache folder for the PL or EN procedure set and copies every asset listed in
    /// its manifest. The folder is deleted first so files left by an earlier extraction that are no
    /// longer in the manifest are not handed on.
    /// </summary>
    private static async Task<string> ExtractPackagedProceduresAsync(string language)
    {
        var assetLanguage = ApplicationLanguageService.Resolve(language) == "pl" ? "PL" : "EN";
        var targetDirectory = Path.Combine(
            FileSystem.CacheDirectory,
            "PS Desktop",
            "PSIP",
            "procedures",
            assetLanguage);

        if (Directory.Exists(targetDirectory))
        {
            Directory.Delete(targetDirectory, recursive: true);
        }

        Directory.CreateDirectory(targetDirectory);

        var assets = await GetPackagedProcedureAssetsAsync(assetLanguage);
        var basePath = $"PSIP/procedures/{assetLanguage}/";

        foreach (var assetPath in assets)
        {
            // Manifest entries always begin with the base path, so cutting it off leaves the path
            // relative to the language folder; for example dir/file under PL becomes dir/file
            // inside the target folder.
            var relativePath = assetPath[basePath.Length..];
            var destinationPath = Path.Combine(targetDirectory, relativePath);
            var destinationDirectory = Path.GetDirectoryName(destinationPath);
            // Nested entries need their subfolders created before the copy.
            if (!string.IsNullOrWhiteSpace(destinationDirectory))
            {
                Directory.CreateDirectory(destinationDirectory);
            }

            await using var source = await FileSystem.OpenAppPackageFileAsync(assetPath);
            await using var destination = File.Create(destinationPath);
            await source.CopyToAsync(destination);
        }

        return targetDirectory;
    }

    /// <summary>
    /// Copies the single packaged preferences plist for the language into the cache, overwriting
    /// any earlier copy; the folder is not cleared first.
    /// </summary>
    private static async Task<string> ExtractPackagedStatisticsPreferencesAsync(string language)
    {
        var assetLanguage = ApplicationLanguageService.Resolve(language) == "pl" ? "PL" : "EN";
        var assetPath = $"PSIP/preferences/{assetLanguage}/com.ibm.spss.plist";
        var targetDirectory = Path.Combine(
            FileSystem.CacheDirectory,
            "PS Desktop",
            "PSIP",
            "preferences",
            assetLanguage);
        var targetPath = Path.Combine(targetDirectory, "com.ibm.spss.plist");

        Directory.CreateDirectory(targetDirectory);

        await using var source = await FileSystem.OpenAppPackageFileAsync(assetPath);
        await using var destination = File.Create(targetPath);
        await source.CopyToAsync(destination);

        return targetPath;
    }

    /// <summary>
    /// Reads the language's manifest line by line: entries are trimmed, backslashes become slashes,
    /// and blank lines or lines starting with # are skipped. Each kept entry is prefixed with the
    /// base path, so dir\file becomes PSIP/procedures/EN/dir/file.
    /// </summary>
    private static async Task<IReadOnlyList<string>> GetPackagedProcedureAssetsAsync(string assetLanguage)
    {
        var basePath = $"PSIP/procedures/{assetLanguage}/";
        await using var manifestStream = await FileSystem.OpenAppPackageFileAsync(basePath + "manifest.txt");
        using var reader = new StreamReader(manifestStream);

        var assets = new List<string>();
        while (await reader.ReadLineAsync() is { } line)
        {
            var relativePath = line.Trim().Replace('\\', '/');
            if (string.IsNullOrWhiteSpace(relativePath) || relativePath.StartsWith('#'))
            {
                continue;
            }

            assets.Add(basePath + relativePath);
        }

        return assets;
    }

    /// <summary>
    /// Adds a UTF-8 charset, a language meta tag and the page style to the HTML. The language is
    /// cut to its first part, so pl-PL becomes pl.
    /// </summary>
    private static string ApplyMacProductInfoStyle(string html, string language)
    {
        var normalizedLanguage = language.Split('-', StringSplitOptions.RemoveEmptyEntries)[0];
        var metadata = "<meta charset=\"utf-8\">\n<meta name=\"language\" content=\"" + normalizedLanguage + "\">";
        var style = """
            <style>
                html, body {
                    margin: 0;
                    padding: 0;
                    overflow: hidden;
                    background: #ffffff;
                    color: #111111;
                }
                p, b {
                    font-family: -apple-system, BlinkMacSystemFont, "Helvetica Neue", Arial, sans-serif;
                    font-size: 12.5px;
                    line-height: 1.25;
                }
                p {
                    margin-top: 0;
                    margin-bottom: 7px;
                }
            </style>
            """;

        // The tags go in front of every closing head tag, matched case-insensitively; a page
        // without one gets them prepended.
        var updated = html.Contains("</head>", StringComparison.OrdinalIgnoreCase)
            ? html.Replace("</head>", metadata + style + "</head>", StringComparison.OrdinalIgnoreCase)
            : metadata + style + html;

        // Only a bare html tag gains the lang attribute; an html tag that already has attributes
        // is left alone.
        return updated.Replace("<html>", $"<html lang=\"{normalizedLanguage}\">", StringComparison.OrdinalIgnoreCase);
    }
}
