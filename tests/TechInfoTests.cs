/*
 * PS TechInfo's jobs, each started as the program starts: Program.Main's AppDelegate through the
 * stand-in host.
 */
using System.Collections;
using System.IO.Compression;
using BRIRIBEX.Services;
using ObjCRuntime;

namespace RalriNex.Mac.Tests;

/// <summary>
/// Every test starts the application through MacHost from an emptied home folder. Dispose stops the
/// host and removes any installed suite.
/// </summary>
public sealed class TechInfoTests : IDisposable
{
    /// <summary>
    /// The host is kept in a field so that Dispose can stop it even after a failed assertion.
    /// </summary>
    private MacHost? host;

    public TechInfoTests() => TestEnvironment.Reset();

    public void Dispose()
    {
        host?.Dispose();
        TestEnvironment.RemoveSuite();
    }

    private MacHost Start() => host = MacHost.Start(typeof(PS_LOGGER_FOR_MAC.AppDelegate));

    /// <summary>
    /// This polls through the host until the condition holds and fails the test if it never does.
    /// Start must have been called first.
    /// </summary>
    private void Eventually(Func<bool> condition) => Assert.True(host!.WaitUntil(condition));

    [Fact]
    public void StartShowsTheCaptionsAndHelpOfTheConfiguredLanguage()
    {
        // The settings are written before start, so the very first screen is already Polish.
        TestEnvironment.WriteSettings(new { Language = "pl" });

        var screen = Start().Screen();

        Assert.Contains("Window: PS TECHINFO", screen);
        Assert.Contains("GenerateButton: WYGENERUJ PLIK", screen);
        Assert.Matches(@"VersionLabel: ver\. \d+\.\d+", screen);
        // The help text appears later than the captions, so it is polled for rather than read at
        // once.
        Eventually(() => host!.Text("HelpView")!.Contains("PS TechInfo zbiera informacje"));
        Assert.Contains("Application started.", TestEnvironment.ReadLog("PS TechInfo"));
    }

    [Fact]
    public void ChangedLanguageInTheSettingsFileRelabelsThePage()
    {
        Start();
        Assert.Equal("GenerateButton: GENERATE FILE", host!.Text("GenerateButton"));

        // Rewriting the settings while the application runs relabels the page without a restart.
        TestEnvironment.WriteSettings(new { Language = "pl" });
        Eventually(() => host.Text("HelpView")!.Contains("PS TechInfo zbiera informacje"));
        Assert.Equal("SupportButton: OTWÓRZ ZGŁOSZENIE", host.Text("SupportButton"));

        TestEnvironment.WriteSettings(new { Language = "en" });
        Eventually(() => host.Text("HelpView")!.Contains("PS TechInfo gathers what our technical support needs"));
        Assert.Equal("SupportButton: OPEN A CASE", host.Text("SupportButton"));
    }

    [Fact]
    public void OpenACaseOpensTheSupportUrl()
    {
        TestEnvironment.WriteSettings(new { SupportUrl = "https://support.example/case" });

        Start().Run("tap SupportButton");

        Eventually(() => TestEnvironment.OpenLog().Contains("open: URL https://support.example/case"));
    }

    [Fact]
    public void OpenACaseThatOpenCannotOpenShowsTheErrorInTheLogListAndAnAlert()
    {
        // A path that does not exist makes opening fail. The error must show both as an alert and
        // as an entry in the log list.
        TestEnvironment.WriteSettings(new { SupportUrl = "/no/such/support.html" });

        Start().Run("tap SupportButton");

        Eventually(() => host!.Alerts.Contains("ALERT Error: The file /no/such/support.html does not exist."));
        // The collection is read through Invoke, on the host's interface thread.
        var entries = host!.Invoke(() => host.Find<CollectionView>("LogCollection").ItemsSource.Cast<string>().ToList());
        Assert.Contains(entries, entry => entry.EndsWith("Error: The file /no/such/support.html does not exist."));
    }

    [Fact]
    public void GenerateFileBuildsThePackageInDownloadsAndShowsItsPath()
    {
        Directory.CreateDirectory(TestEnvironment.SystemSupportRoot);
        // A file in the system support folder is copied into the package verbatim under
        // Registry/System.
        File.WriteAllText(Path.Combine(TestEnvironment.SystemSupportRoot, "RalriNex.txt"), "Installed by the suite.");

        Start().Run("tap GenerateButton");
        var zipPath = Path.Combine(TestEnvironment.Home, "Downloads", "PS_LOG.zip");
        // Generation runs in the background. The path label appears only once the package is
        // finished.
        Eventually(() => host!.Text("PackagePathLabel") == "PackagePathLabel: " + zipPath);

        var screen = host.Screen();
        // Progress reaches 1.00, and the earlier status text is still on screen.
        Assert.Contains("PackageProgress: 1.00", screen);
        Assert.Contains("Gathering system information...", screen);
        using var zip = ZipFile.OpenRead(zipPath);
        var entries = zip.Entries.Select(entry => entry.FullName).ToList();
        string Read(string entry) => new StreamReader(zip.GetEntry("PS_TECHINFO/" + entry)!.Open()).ReadToEnd();
        Assert.Contains("PS_TECHINFO/Registry/RalriNex.txt", entries);
        Assert.Contains("PS_TECHINFO/Registry/license-information.txt", entries);
        Assert.StartsWith("RalriNex installation and activation information", Read("Registry/RalriNex.txt"));
        Assert.Equal("Installed by the suite.", Read("Registry/System/RalriNex.txt"));
        var swVers = Read("System_info/sw_vers.txt");
        // A missing command is recorded in its output file with exit code -1 instead of stopping
        // the package.
        Assert.Contains("Exit code: -1", swVers);
        Assert.Contains("Command not found: /usr/bin/sw_vers", swVers);
    }

    [Fact]
    public void GenerateFileWithoutAUsableDownloadsFolderShowsTheErrorAndNoResult()
    {
        // A plain file where the Downloads folder belongs makes generation fail. No path label
        // appears and no package is written.
        File.WriteAllText(Path.Combine(TestEnvironment.Home, "Downloads"), "a file where the folder belongs");

        Start().Run("tap GenerateButton");

        Eventually(() => host!.Alerts.Any(alert => alert.StartsWith("ALERT Error:")));
        Assert.Null(host!.Text("PackagePathLabel"));
        Assert.False(File.Exists(Path.Combine(TestEnvironment.Home, "Downloads", "PS_LOG.zip")));
    }

    [Fact]
    public void ShowInFinderRevealsTheGeneratedPackage()
    {
        Start().Run("tap GenerateButton");
        // The reveal button exists only after a package has been generated.
        Eventually(() => host!.Text("RevealPackageButton") is not null);

        host.Run("tap RevealPackageButton");

        var zipPath = Path.Combine(TestEnvironment.Home, "Downloads", "PS_LOG.zip");
        Eventually(() => TestEnvironment.OpenLog().Contains("open: reveal in Finder " + zipPath));
    }

    [Fact]
    public void CloseLogsTheClosingAndShutsLoggingDown()
    {
        Start().Quit();

        // A line written after quitting does not reach the log, which still ends with the closing
        // line.
        ApplicationLogService.Information("Written after shutdown.");
        var log = TestEnvironment.ReadLog("PS TechInfo");
        Assert.EndsWith("Application closing." + Environment.NewLine, log);
        Assert.False(host!.IsRunning);
    }
}
