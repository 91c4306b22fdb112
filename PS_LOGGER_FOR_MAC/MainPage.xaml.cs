/*
 * Drives the only page. Toolbar captions and the help HTML follow the language in the shared
 * configuration file, and Generate swaps the help view for a progress bar and log while the
 * package service runs on a background thread. A watcher on the configuration file queues
 * refreshes through a 150 ms debounce, and each refresh is posted to the main thread. Plain flags
 * hold the shared state: isPageLoaded gates every refresh, and isGenerating turns a language
 * change into hasPendingLanguageRefresh, which the generate handler replays when it finishes.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using PS_LOGGER_FOR_MAC.Localization;
using BRIRIBEX.Services;

namespace PS_LOGGER_FOR_MAC;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Cleared at the start of each run and set only after a successful package, so the reveal
    /// button never targets a failed run.
    /// </summary>
    string? lastPackagePath;
    bool isGenerating;
    /// <summary>
    /// Language of the HTML now shown in HelpView; stays null or old after a failed or superseded
    /// load, which marks the help as stale.
    /// </summary>
    string? loadedHelpLanguage;
    bool isRefreshingLanguage;
    /// <summary>
    /// Records a language change seen during generation; OnGenerateClicked replays it in its
    /// finally block.
    /// </summary>
    bool hasPendingLanguageRefresh;
    bool isPageLoaded;
    FileSystemWatcher? configurationWatcher;
    /// <summary>
    /// Newest pending debounce token; swapped with Interlocked because watcher events arrive off
    /// the main thread.
    /// </summary>
    CancellationTokenSource? languageRefreshDebounce;

    private readonly ConfigurationService configurationService = new();
    private readonly DiagnosticsPackageService diagnosticsPackageService = new();
    private readonly MacProcessLauncher launcher = new();
    private readonly ObservableCollection<string> logMessages = new();
    /// <summary>
    /// Resolved code such as en or pl; written by ConfigureLanguage, read by Text, LoadHelpAsync
    /// and generation.
    /// </summary>
    private string language = "en";

    public MainPage()
    {
        InitializeComponent();
        Loaded += OnPageLoaded;
        LogCollection.ItemsSource = logMessages;
        // Captions are set before Loaded so the page never shows empty buttons; the help HTML
        // waits for Loaded.
        ConfigureLanguage();
        ApplicationLogService.Information($"Application language: {language}.");
        // The fallback string is shown when the assembly carries no version.
        var applicationVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "5.20.0.0";
        VersionLabel.Text = $"ver. {applicationVersion}";
    }

    async void OnPageLoaded(object? sender, EventArgs e)
    {
        isPageLoaded = true;
        // Monitoring starts before the first refresh, so a change written during that refresh
        // still queues another one.
        StartLanguageMonitoring();

        try
        {
            await RefreshLanguageAsync();
        }
        catch (Exception exception)
        {
            ApplicationLogService.Write("PS TechInfo", "Could not refresh application language.", exception);
        }
    }

    void StartLanguageMonitoring()
    {
        // Guard so a repeated Loaded does not create a second watcher.
        if (configurationWatcher is not null)
        {
            return;
        }

        // Called before watching, since FileSystemWatcher throws when its directory does not
        // exist.
        MacPaths.EnsureRoot();
        string? directoryPath = Path.GetDirectoryName(MacPaths.ConfigurationFile);
        string? fileName = Path.GetFileName(MacPaths.ConfigurationFile);
        if (string.IsNullOrWhiteSpace(directoryPath) || string.IsNullOrWhiteSpace(fileName))
        {
            return;
        }

        // Only the one file name is watched; Renamed covers a save that replaces the file by
        // renaming another file onto its name.
        configurationWatcher = new FileSystemWatcher(directoryPath, fileName)
        {
            NotifyFilter = NotifyFilters.FileName
                | NotifyFilters.Size
                | NotifyFilters.LastWrite
                | NotifyFilters.CreationTime,
            EnableRaisingEvents = true
        };
        configurationWatcher.Changed += OnConfigurationChanged;
        configurationWatcher.Created += OnConfigurationChanged;
        configurationWatcher.Renamed += OnConfigurationRenamed;
    }

    /// <summary>
    /// Called from App's Destroying handler. isPageLoaded is cleared first, so any in-flight delay
    /// or help load returns without touching the UI.
    /// </summary>
    internal void StopLanguageMonitoring()
    {
        isPageLoaded = false;
        if (configurationWatcher is not null)
        {
            configurationWatcher.EnableRaisingEvents = false;
            configurationWatcher.Changed -= OnConfigurationChanged;
            configurationWatcher.Created -= OnConfigurationChanged;
            configurationWatcher.Renamed -= OnConfigurationRenamed;
            configurationWatcher.Dispose();
            configurationWatcher = null;
        }

        // Takes the pending token atomically, cancels it and disposes it; a token taken out of the
        // field belongs to whoever took it, so its delay task no longer disposes it.
        CancellationTokenSource? debounce = Interlocked.Exchange(ref languageRefreshDebounce, null);
        debounce?.Cancel();
        debounce?.Dispose();
    }

    void OnConfigurationChanged(object? sender, FileSystemEventArgs e) => QueueLanguageRefresh();

    void OnConfigurationRenamed(object? sender, RenamedEventArgs e) => QueueLanguageRefresh();

    /// <summary>
    /// Each event cancels the previous token, so a burst of events yields one refresh. For example,
    /// events at 0, 50 and 120 ms cancel the first two delays, and only the refresh started at 120
    /// ms runs, at about 270 ms.
    /// </summary>
    void QueueLanguageRefresh()
    {
        if (!isPageLoaded)
        {
            return;
        }

        var debounce = new CancellationTokenSource();
        CancellationTokenSource? previous = Interlocked.Exchange(ref languageRefreshDebounce, debounce);
        previous?.Cancel();
        previous?.Dispose();
        // Fire-and-forget; the task handles its own cancellation and errors.
        _ = RefreshLanguageAfterDelayAsync(debounce);
    }

    async Task RefreshLanguageAfterDelayAsync(CancellationTokenSource debounce)
    {
        try
        {
            await Task.Delay(150, debounce.Token);
            // Catches a cancel that lands just after the delay completes, or a page stopped
            // meanwhile.
            if (debounce.IsCancellationRequested || !isPageLoaded)
            {
                return;
            }

            // UI work must run on the main thread; the safe wrapper keeps exceptions from escaping
            // the async lambda.
            MainThread.BeginInvokeOnMainThread(async () => await RefreshLanguageSafelyAsync());
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Clears the field only if it still holds this token, leaving a newer debounce in
            // place. A token already taken from the field was cancelled and disposed by its taker.
            if (Interlocked.CompareExchange(ref languageRefreshDebounce, null, debounce) == debounce)
            {
                debounce.Dispose();
            }
        }
    }

    async Task RefreshLanguageSafelyAsync()
    {
        try
        {
            await RefreshLanguageAsync();
        }
        catch (Exception exception)
        {
            ApplicationLogService.Write("PS TechInfo", "Could not refresh application language.", exception);
        }
    }

    /// <summary>
    /// Re-reads the configuration on every call. Returns early while another refresh is still
    /// awaiting its help load.
    /// </summary>
    async Task RefreshLanguageAsync()
    {
        if (!isPageLoaded || isRefreshingLanguage)
        {
            return;
        }

        string configuredLanguage = configurationService.Load().Language;
        string resolvedLanguage = ApplicationLanguageService.Resolve(configuredLanguage);
        bool languageChanged = !string.Equals(resolvedLanguage, language, StringComparison.OrdinalIgnoreCase);
        // Nothing is applied during generation; |= keeps a change recorded by an earlier read even
        // when this read finds none.
        if (isGenerating)
        {
            hasPendingLanguageRefresh |= languageChanged;
            return;
        }

        // Help can be stale with no language change, e.g. on first load (loadedHelpLanguage is
        // null) or after a failed load, so both are checked.
        bool helpContentIsStale = !string.Equals(loadedHelpLanguage, resolvedLanguage, StringComparison.OrdinalIgnoreCase);
        if (!languageChanged && !helpContentIsStale)
        {
            hasPendingLanguageRefresh = false;
            return;
        }

        isRefreshingLanguage = true;
        try
        {
            if (!isPageLoaded)
            {
                return;
            }

            if (languageChanged)
            {
                // Passes the resolved code, so the configuration is not read a second time.
                ConfigureLanguage(resolvedLanguage);
                ApplicationLogService.Write("PS TechInfo", $"Application language changed to {resolvedLanguage}.");
            }

            await LoadHelpAsync();
            hasPendingLanguageRefresh = false;
        }
        finally
        {
            isRefreshingLanguage = false;
        }
    }

    /// <summary>
    /// With no argument it reads the configuration itself (the constructor's form). The culture is
    /// applied before any captions are fetched.
    /// </summary>
    private void ConfigureLanguage(string? configuredLanguage = null)
    {
        language = ApplicationLanguageService.Resolve(configuredLanguage ?? configurationService.Load().Language);
        ApplicationLanguageService.ApplyCulture(language);

        ToolbarCaptionLabel.Text = Text("ToolbarCaption");
        SupportButton.Text = Text("SupportButton");
        GenerateButton.Text = Text("GenerateButton");
        PackageReadyLabel.Text = Text("PackageReady");
        RevealPackageButton.Text = Text("RevealPackage");
    }

    private string Text(string key)
    {
        return LoggerStrings.Get(key, language);
    }

    private async Task LoadHelpAsync()
    {
        string helpLanguage = language;
        // Every language other than pl gets the English page.
        string helpPath = helpLanguage == "pl" ? "help/help_pl.html" : "help/help_en.html";
        try
        {
            await using Stream stream = await FileSystem.OpenAppPackageFileAsync(helpPath);
            using var reader = new StreamReader(stream);
            string html = await reader.ReadToEndAsync();
            // The language may change while the file is read; an outdated result is dropped, and
            // loadedHelpLanguage stays unchanged so a later refresh reloads it.
            if (!isPageLoaded || !string.Equals(helpLanguage, language, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // BaseUrl gives relative links in the help HTML a separate base per language.
            HelpView.Source = new HtmlWebViewSource
            {
                Html = html,
                BaseUrl = $"https://pstechinfo.local/help/{helpLanguage}/"
            };
            loadedHelpLanguage = helpLanguage;
        }
        catch (Exception exception)
        {
            // On failure the HTML-encoded message is shown instead; loadedHelpLanguage is not
            // updated, so the next refresh retries.
            if (!isPageLoaded || !string.Equals(helpLanguage, language, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            HelpView.Source = new HtmlWebViewSource
            {
                Html = $"<html><body><p>{WebUtility.HtmlEncode(exception.Message)}</p></body></html>"
            };
        }
    }

    async void OnSupportClicked(object? sender, EventArgs e)
    {
        // Loaded on each click, so an edited support URL takes effect without a restart.
        var configuration = configurationService.Load();
        ApplicationLogService.Write("PS TechInfo", $"Opening support page: {configuration.SupportUrl}");
        await ExecuteSafelyAsync(() => launcher.OpenUrlAsync(configuration.SupportUrl));
    }

    async void OnGenerateClicked(object? sender, EventArgs e)
    {
        // This flag and the disabled toolbar both block a second run while one is in progress.
        if (isGenerating)
        {
            return;
        }

        isGenerating = true;
        SetToolbarEnabled(false);
        lastPackagePath = null;
        logMessages.Clear();
        PackageProgress.Progress = 0;
        ResultPanel.IsVisible = false;
        HelpView.IsVisible = false;
        ProgressView.IsVisible = true;
        AppendLog(Text("GenerationStarted"), persist: true);

        // Progress<T> is created on the main thread, so its callback runs there even though the
        // service runs under Task.Run. Values are clamped, e.g. 1.2 shows as full.
        var progress = new Progress<DiagnosticsProgress>(update =>
        {
            PackageProgress.Progress = Math.Clamp(update.Progress, 0, 1);
            // Progress messages are shown on the page but not written to the application log.
            AppendLog(update.Message, persist: false);
        });

        try
        {
            // The language read here cannot change mid-run, because refreshes only record changes
            // while isGenerating is set.
            lastPackagePath = await Task.Run(() => diagnosticsPackageService.CreatePackageAsync(language: language, progress: progress));
            PackagePathLabel.Text = lastPackagePath;
            ResultPanel.IsVisible = true;
        }
        catch (Exception exception)
        {
            PackageProgress.Progress = 0;
            AppendLog($"{Text("ErrorTitle")}: {exception.Message}");
            await DisplayAlertAsync(Text("ErrorTitle"), exception.Message, Text("OkButton"));
        }
        finally
        {
            // Cleared before the replay; otherwise RefreshLanguageAsync would just defer the
            // change again.
            isGenerating = false;
            SetToolbarEnabled(true);

            if (hasPendingLanguageRefresh)
            {
                await RefreshLanguageSafelyAsync();
            }
        }
    }

    async void OnRevealPackageClicked(object? sender, EventArgs e)
    {
        // Does nothing until a generation has succeeded.
        if (string.IsNullOrWhiteSpace(lastPackagePath))
        {
            return;
        }

        ApplicationLogService.Write("PS TechInfo", $"Revealing package in Finder: {lastPackagePath}");
        await ExecuteSafelyAsync(() => launcher.RevealInFinderAsync(lastPackagePath));
    }

    private void SetToolbarEnabled(bool enabled)
    {
        SupportButton.IsEnabled = enabled;
        GenerateButton.IsEnabled = enabled;
    }

    /// <summary>
    /// persist defaults to true, so the start message and errors also reach the application log;
    /// progress callbacks pass false.
    /// </summary>
    private void AppendLog(string message, bool persist = true)
    {
        string entry = $"{DateTime.Now:HH:mm:ss}  {message}";
        logMessages.Add(entry);
        LogCollection.ScrollTo(entry, position: ScrollToPosition.End, animate: true);
        if (persist)
        {
            ApplicationLogService.Write("PS TechInfo", message);
        }
    }

    /// <summary>
    /// Shared by the support and reveal handlers: a failure is logged on the page and shown in an
    /// alert rather than escaping the async void handler.
    /// </summary>
    private async Task ExecuteSafelyAsync(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception exception)
        {
            AppendLog($"{Text("ErrorTitle")}: {exception.Message}");
            await DisplayAlertAsync(Text("ErrorTitle"), exception.Message, Text("OkButton"));
        }
    }
}
