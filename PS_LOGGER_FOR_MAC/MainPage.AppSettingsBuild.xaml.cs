using Microsoft.Maui.Controls;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using BRIRIBEX.Extensions;
using BRIRIBEX.Services;

#if MACCATALYST
using UIKit;
#endif

namespace PS_LOGGER_FOR_MAC;

public partial class MainPage : ContentPage
{
    private FileSystemWatcher? _macConfigWatcher;
    private volatile bool _isProcessingGeneration;
    private bool _isLoaded;
    private string? _activeLanguageRegionCode;

    public MainPage()
    {
        InitializeComponent();

        this.Loaded += OnPageLoaded;
    }

    private void OnPageLoaded(object? sender, EventArgs e)
    {
        if (_isLoaded || Handler is null) return;

        try
        {
            _isLoaded = true;
            StartLanguageMonitoring();
            _ = StartupAsync();
        }
        catch (Exception ex)
        {
            DiagnosticsLogger.LogError(DiagnosticsLogCategory.Core, $" {ex.Message}", true);
        }
    }

    private void StartLanguageMonitoring()
    {
        if (_macConfigWatcher != null) return;

        string configFolder = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) ?? AppContext.BaseDirectory;
        _macConfigWatcher = new FileSystemWatcher(configFolder, "ps_config.json")
        {
            NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.CreationTime,
            EnableRaisingEvents = true
        };

        _macConfigWatcher.Changed += OnConfigurationChanged;
        _macConfigWatcher.Created += OnConfigurationChanged;
        _macConfigWatcher.Renamed += OnConfigurationRenamed;
    }

    internal void StopLanguageMonitoring()
    {
        if (_macConfigWatcher == null) return;

        _macConfigWatcher.Changed -= OnConfigurationChanged;
        _macConfigWatcher.Created -= OnConfigurationChanged;
        _macConfigWatcher.Renamed -= OnConfigurationRenamed;
        _macConfigWatcher.EnableRaisingEvents = false;
        _macConfigWatcher.Dispose();
        _macConfigWatcher = null;
    }

    private void OnConfigurationChanged(object? sender, FileSystemEventArgs e)
    {
        QueueLanguageRefresh();
    }

    private void OnConfigurationRenamed(object? sender, RenamedEventArgs e)
    {
        QueueLanguageRefresh();
    }

    private void QueueLanguageRefresh()
    {
        try
        {

#if MACCATALYST
            UIApplication.SharedApplication.BeginInvokeOnMainThread(() =>
#else
            MainThread.BeginInvokeOnMainThread(() =>
#endif
            ConfigureLanguage());
        }
        catch
        {
            ConfigureLanguage();
        }
    }

    private void ConfigureLanguage(string? configuredLanguage = null)
    {
        try
        {
            configuredLanguage ??= AppSettings.GetLanguageForActiveWorkingFolder() ?? "en-US";
            configuredLanguage = configuredLanguage.Trim();
            if (configuredLanguage.Length == 2)
            {
                configuredLanguage = configuredLanguage.ToLowerInvariant() switch
                {
                    "fr" => "fr-FR",
                    "es" => "es-ES",
                    "de" => "de-DE",
                    "it" => "it-IT",
                    "ar" => "ar-SA",
                    "az" => "az-AZ",
                    "sr" => "sr-Latn-RS",
                    _ => "en-US"
                };
            }
            if (string.Equals(_activeLanguageRegionCode, configuredLanguage, StringComparison.OrdinalIgnoreCase)) return;

            _activeLanguageRegionCode = configuredLanguage;
            SetLanguage(configuredLanguage);

        }
        catch (Exception ex)
        {
            DiagnosticsLogger.LogError(DiagnosticsLogCategory.Core, $" {ex.Message}");
        }
    }

    private void OnSupportClicked(object? sender, EventArgs e)
    {
        HelpView.Filter(DiagnosticsLogCategory.Support);
        HelpView.IsVisible = true;
    }

    private void OnGenerateClicked(object? sender, EventArgs e)
    {
        if (_isProcessingGeneration) return;
        _ = GenerateDiagnosticsPackageAsync();
    }

    private void OnRevealPackageClicked(object? sender, EventArgs e)
    {
        var result = AppSettings.RevealLatestPackageInFinder();
        PackagePathLabel.Text = result.PackagePath;
        PackagePathLabel.IsVisible = !string.IsNullOrWhiteSpace(result.PackagePath);

        if (!result.Success)
        {
            LogCollection.Add($"Locate Package failed: {result.Message}");
        }
    }

    private void SetToolbarEnabled(bool enabled)
    {
        var dimmed = enabled ? (Color?)null : Color.FromArgb("#8f8f8f");
        foreach (var view in new View?[] { ProgressView, ResultPanel, VersionLabel, GenerateButton, HelpView, SupportButton, ToolbarCaptionLabel })
        {
            if (view is null) continue;
            view.IsEnabled = enabled;
            view.Opacity = enabled ? 1 : 0.65;
            // Re-enabling clears the grey, so the style's or the default text colour shows again.
            if (view is Button button) { if (dimmed is null) button.ClearValue(Button.TextColorProperty); else button.TextColor = dimmed; }
            if (view is Label label) { if (dimmed is null) label.ClearValue(Label.TextColorProperty); else label.TextColor = dimmed; }
        }
    }

    private void AppendLog(string message, bool persist = true)
    {
        var stamped = string.IsNullOrWhiteSpace(message) ? message : $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}";
        LogCollection.Add(stamped);
        if (persist)
        {
            DiagnosticsLogger.LogDiagnostics(DiagnosticsLogCategory.Core, message);
        }
    }

    private async Task StartupAsync()
    {
        AppSettings.ClearPersistedGenerationStatus();
        var configuredLanguage = AppSettings.GetLanguageForActiveWorkingFolder();
        ConfigureLanguage(configuredLanguage);
    }
}
