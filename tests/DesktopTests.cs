/*
 * PS Desktop's jobs, started through its own AppDelegate and the stand-in host, with and without
 * the suite that stubs/bin/install-suite.sh lays out.
 */
using System.Diagnostics;
using BRIRIBEX.Services;
using ObjCRuntime;

namespace RalriNex.Mac.Tests;

/// <summary>
/// Drives the desktop app through MacHost from its AppDelegate, sending tap and activate commands
/// and checking screen text, the files the app writes, and the open log of files, URLs and
/// applications. Each test starts from TestEnvironment.Reset, and Dispose removes the suite, so
/// settings, installation edits and user bundles are set up in the test before Start. Eventually,
/// Shows and Opened wrap WaitUntil for effects that arrive after a command returns, such as page
/// text and open requests, and they fail the test when WaitUntil gives false.
/// </summary>
public sealed class DesktopTests : IDisposable
{
    private MacHost? host;

    public DesktopTests() => TestEnvironment.Reset();

    public void Dispose()
    {
        host?.Dispose();
        TestEnvironment.RemoveSuite();
    }

    /// <summary>
    /// Stores the host so the helpers and Dispose can reach it; a second call, as in the tutorial
    /// test after Quit, replaces the stored host.
    /// </summary>
    private MacHost Start() => host = MacHost.Start(typeof(PS_DESKTOP_FOR_MAC.AppDelegate));

    private void Eventually(Func<bool> condition) => Assert.True(host!.WaitUntil(condition));

    /// <summary>
    /// A missing element gives null, and null?.Contains compared with true is false, so Shows keeps
    /// waiting instead of throwing.
    /// </summary>
    private void Shows(string name, string text) => Eventually(() => host!.Text(name)?.Contains(text) == true);

    /// <summary>
    /// Matches "open: " followed by a kind and a target, for example "open: file /path/manual.pdf"
    /// or "open: application /path/App.app".
    /// </summary>
    private void Opened(string line) => Eventually(() => TestEnvironment.OpenLog().Contains("open: " + line));

    [Fact]
    public void StartLabelsThePageInTheSettingsLanguageAndActivationReloadsIt()
    {
        TestEnvironment.WriteSettings(new { Language = "pl" });

        var screen = Start().Screen();

        Assert.Contains("Window: PS Desktop", screen);
        Assert.Contains("ImagoMenuLabel: PS IMAGO PRO", screen);
        Assert.Contains("ActivatorMenuLabel: PS Activator", screen);
        // Language is read from the settings file at start, so Polish labels show right away.
        Assert.Contains("MoreButton: WIĘCEJ", screen);

        TestEnvironment.WriteSettings(new { Language = "en" });
        // After the settings are changed back, the activate command returns a screen that is
        // already relabelled in English; the product page text is waited for separately.
        Assert.Contains("MoreButton: MORE", host!.Run("activate"));
        Shows("ProductInfoWebView", "PS IMAGO PRO is an analytics suite");
    }

    [Fact]
    public void ProductPagesShowTheProductsAndMoreOpensTheirSite()
    {
        var screen = Start().Screen();
        Assert.Contains("ProductInfoWebView: PS IMAGO PRO PS IMAGO PRO is an analytics suite", screen);

        host!.Run("tap QuaestioMenuItem");
        Shows("ProductInfoWebView", "PS QUAESTIO PRO is a solution for online surveys");

        host.Run("tap MoreButton");
        // More opens a URL for the product now shown, which is the third product page after the
        // Quaestio item was tapped.
        Opened("URL http://www.product-three.example");
    }

    [Fact]
    public void AProductPageMissingInTheLanguageFallsBackToEnglish()
    {
        var page = Path.Combine(AppContext.BaseDirectory, "product_info", "clementine_pro_pl.html");
        // Hides the Polish page of one product and restores it in finally, so later tests still
        // find it; the page then falls back to English.
        File.Move(page, page + ".hidden");
        try
        {
            TestEnvironment.WriteSettings(new { Language = "pl" });

            Start().Run("tap ClementineMenuItem");

            Shows("ProductInfoWebView", "PS CLEMENTINE PRO is a data mining and predictive modelling solution.");
        }
        finally
        {
            File.Move(page + ".hidden", page);
        }
    }

    [Fact]
    public void OpenStatisticsWithoutALicenceAsksForActivationAndOpensTheActivator()
    {
        TestEnvironment.InstallSuite();
        var activator = TestEnvironment.CreateUserBundle("PS Activator.app");

        var screen = Start().Run("tap OpenStatisticsButton");
        // Without a licence, the open button shows a dialog instead of starting the program.
        Assert.Contains("LicenseRequiredBodyLabel: PS IMAGO PRO has no active licence.", screen);

        screen = host!.Run("tap LicenseRequiredCancelButton");
        Assert.DoesNotContain("LicenseRequiredBodyLabel", screen);

        host.Run("tap OpenStatisticsButton");
        screen = host.Run("tap LicenseRequiredOpenActivatorButton");
        Assert.DoesNotContain("LicenseRequiredBodyLabel", screen);
        Opened("application " + activator);
        // Choosing the activator must not also open the statistics program.
        Assert.DoesNotContain("IBM SPSS Statistics.app", TestEnvironment.OpenLog());
    }

    [Fact]
    public void OpenManualCopiesThePackagedManualOfTheSolutionLanguageToTheCacheAndOpensIt()
    {
        TestEnvironment.InstallSuite();
        // ImagoLanguage, not Language, picks the manual: the cached copy's name ends in _PL.
        TestEnvironment.WriteSettings(new { ImagoLanguage = "pl" });

        Start().Run("tap OpenManualButton");

        var copy = Path.Combine(TestEnvironment.Home, "Library", "Caches", "PS Desktop", "Manuals", "PS_IMAGO_PRO_user_manual_PL.pdf");
        Opened("file " + copy);
        // The copy must hold PDF content, so it begins with %PDF.
        Assert.StartsWith("%PDF", File.ReadAllText(copy));
    }

    [Fact]
    public void OpenManualPrefersAnInstalledManual()
    {
        TestEnvironment.InstallSuite();
        var manual = Path.Combine(TestEnvironment.Home, "manual.pdf");
        File.WriteAllText(manual, "%PDF-1.4");
        TestEnvironment.WriteSettings(new { ManualPath = manual });

        Start().Run("tap OpenManualButton");

        Opened("file " + manual);
        // The open log holds exactly one line, so the packaged manual was not opened as well.
        Assert.Equal("open: file " + manual, TestEnvironment.OpenLog().Trim());
    }

    [Fact]
    public void TutorialShowsOnlyForAPolishSolutionAndOpensThePolishTutorial()
    {
        TestEnvironment.InstallSuite();
        // With default settings there is no tutorial button; Quit ends that run so a second host
        // can start with Polish settings.
        Assert.Null(Start().Text("OpenTutorialButton"));
        host!.Quit();

        TestEnvironment.WriteSettings(new { ImagoLanguage = "pl", TutorialUrlPl = "https://tutorial.example/pl" });
        Start().Run("tap OpenTutorialButton");
        Opened("URL https://tutorial.example/pl");
    }

    [Fact]
    public void TutorialWithoutAPolishUrlOpensTheGeneralTutorial()
    {
        TestEnvironment.InstallSuite();
        // An empty Polish URL falls back to the general TutorialUrl.
        TestEnvironment.WriteSettings(new { ImagoLanguage = "pl", TutorialUrlPl = "", TutorialUrl = "https://tutorial.example/" });

        Start().Run("tap OpenTutorialButton");

        Opened("URL https://tutorial.example/");
    }

    [Fact]
    public void ImagoInformationShowsTheInstalledVersions()
    {
        TestEnvironment.InstallSuite();
        // Changes the recorded versions from 11 to 12 and from 31 to 30.1; the product version is
        // shown with ".0" added and the other one as written.
        TestEnvironment.EditInstallation(json => json.Replace("\"version\": \"11\"", "\"version\": \"12\"").Replace("\"version\": \"31\"", "\"version\": \"30.1\""));

        var screen = Start().Run("tap ImagoInfoButton");

        Assert.Contains("ImagoInfoProductLabel: PS IMAGO PRO 12.0", screen);
        Assert.Contains("ImagoInfoStatisticsLabel: IBM SPSS Statistics 30.1", screen);
        Assert.DoesNotContain("ImagoInfoTitleLabel", host!.Run("tap ImagoInfoOkButton"));
    }

    [Fact]
    public void ImagoInformationWithoutAnInstallationRecordShowsTheDefaultVersions()
    {
        // With no suite installed but this folder present, the dialog shows the default versions
        // 11.0 and 31. The folder lies outside the test home, so finally deletes it.
        var statistics = "/Applications/IBM SPSS Statistics.app";
        Directory.CreateDirectory(statistics);
        try
        {
            var screen = Start().Run("tap ImagoInfoButton");

            Assert.Contains("ImagoInfoProductLabel: PS IMAGO PRO 11.0", screen);
            Assert.Contains("ImagoInfoStatisticsLabel: IBM SPSS Statistics 31", screen);
        }
        finally
        {
            Directory.Delete(statistics, recursive: true);
        }
    }

    [Fact]
    public void SavingTheSolutionLanguageAppliesItToStatisticsAndRelabelsThePage()
    {
        TestEnvironment.InstallSuite();
        Start();
        // The solution language starts as English.
        Assert.Contains("SelectedSolutionLanguageLabel: English", host!.Run("tap ImagoSettingsButton"));

        host.Run("tap SolutionLanguageSelector");
        host.Run("tap PolishLanguageOption");
        host.Run("tap SettingsSaveButton");

        // The message comes in Polish, and the settings button is relabelled without any further
        // command.
        Shows("MessageBodyLabel", "Język IBM SPSS Statistics został zmieniony.");
        Assert.Equal("ImagoSettingsButton: USTAWIENIA", host.Text("ImagoSettingsButton"));
        // Saving copies a procedure into the custom dialogs folder, writes pl into the program's
        // preference plist, and stores pl as both Language and ImagoLanguage.
        Assert.True(File.Exists(Path.Combine(MacPaths.SpssEnhancedCustomDialogsDirectory, "ps_placeholder_procedure.spd")));
        Assert.Contains("<string>pl</string>", File.ReadAllText(Path.Combine(MacPaths.UserPreferencesDirectory, "com.ibm.spss.plist")));
        var settings = new ConfigurationService().Load();
        Assert.Equal(("pl", "pl"), (settings.Language, settings.ImagoLanguage));
    }

    [Fact]
    public void SettingsHelpOpensAndClosesAndCancelDiscardsTheChoice()
    {
        TestEnvironment.InstallSuite();
        Start().Run("tap ImagoSettingsButton");

        // The help button is addressed as "?" in the tap command.
        Assert.Contains("SettingsHelpTitleLabel: Settings help", host!.Run("tap ?"));
        Assert.DoesNotContain("SettingsHelpTitleLabel", host.Run("tap SettingsHelpOkButton"));

        host.Run("tap SolutionLanguageSelector");
        host.Run("tap PolishLanguageOption");
        Assert.DoesNotContain("SettingsTitleLabel", host.Run("tap SettingsCancelButton"));
        Assert.Contains("SelectedSolutionLanguageLabel: English", host.Run("tap ImagoSettingsButton"));
        // Cancel saves nothing: the configuration file is never created.
        Assert.False(File.Exists(MacPaths.ConfigurationFile));
    }

    [Fact]
    public void SavingWhileStatisticsRunsChangesNothing()
    {
        TestEnvironment.InstallSuite();
        var program = Path.Combine(TestEnvironment.Home, "IBM SPSS Statistics");
        // Copies /bin/sleep under the program's name and runs it for 60 seconds, so a process with
        // that name is running while Save is tried; finally kills it.
        File.Copy("/bin/sleep", program);
        File.SetUnixFileMode(program, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        using var statistics = Process.Start(program, "60");
        try
        {
            Start().Run("tap ImagoSettingsButton");
            host!.Run("tap SolutionLanguageSelector");
            host.Run("tap PolishLanguageOption");
            host.Run("tap SettingsSaveButton");

            Shows("MessageBodyLabel", "Close IBM SPSS Statistics before you change its language.");
            Assert.False(File.Exists(MacPaths.ConfigurationFile));
            // The refused save writes neither the configuration file nor the custom dialogs
            // folder.
            Assert.False(Directory.Exists(MacPaths.SpssEnhancedCustomDialogsDirectory));
        }
        finally
        {
            statistics.Kill();
        }
    }

    [Fact]
    public void SavingAfterStatisticsWasRemovedSavesNothing()
    {
        TestEnvironment.InstallSuite();
        Start().Run("tap ImagoSettingsButton");
        host!.Run("tap SolutionLanguageSelector");
        host.Run("tap PolishLanguageOption");
        // The program bundle is deleted after the choice is made but before Save, so Save finds it
        // missing.
        Directory.Delete(TestEnvironment.SuiteRoot + "/PS IMAGO PRO/11/IBM SPSS Statistics/IBM SPSS Statistics.app", recursive: true);

        host.Run("tap SettingsSaveButton");

        Shows("MessageBodyLabel", "IBM SPSS Statistics was not found, so its language was not changed.");
        Assert.False(File.Exists(MacPaths.ConfigurationFile));
    }

    [Fact]
    public void ActivatorPanelShowsTheLicenceAndOpensTheActivatorAndTechInfo()
    {
        TestEnvironment.InstallSuite();
        var activator = TestEnvironment.CreateUserBundle("PS Activator.app");
        var techInfo = TestEnvironment.CreateUserBundle("PS TechInfo.app");

        var screen = Start().Run("tap ActivatorMenuItem");
        // The licence line pads the product name and version before the licence status.
        Assert.Contains("ActivatorLicenseLineLabel: PS IMAGO PRO 11.0        No licence", screen);

        Assert.Contains("ActivatorInfoTitleLabel: PS Activator activates", host!.Run("tap ActivatorInfoButton"));
        host.Run("tap ActivatorInfoOkButton");
        host.Run("tap ActivateLicenseButton");
        host.Run("tap OpenTechInfoButton");
        Opened("application " + activator);
        // Each button opens its own bundle, which CreateUserBundle made under the test home.
        Opened("application " + techInfo);
    }

    [Fact]
    public void AnApplicationThatCannotBeFoundShowsTheErrorMessage()
    {
        var screen = Start().Run("tap ActivatorMenuItem");
        // Without the suite no licence line is shown, and TechInfo cannot be found, which brings
        // up the error message.
        Assert.DoesNotContain("ActivatorLicenseLineLabel", screen);

        screen = host!.Run("tap OpenTechInfoButton");

        Assert.Contains("MessageTitleLabel: Error", screen);
        Assert.Contains("MessageBodyLabel: Application not found: PS Techinfo", screen);
    }

    [Fact]
    public void HelpShowsOverEverythingElseAndOkClosesIt()
    {
        TestEnvironment.InstallSuite();
        Start().Run("tap ImagoInfoButton");

        var screen = host!.Run("tap ?");

        Assert.Contains("HelpTitleLabel: Help for the \"PS Desktop\" window", screen);
        // Help is drawn over the info dialog, and the info dialog's lines are absent from the
        // screen text while help is open.
        Assert.DoesNotContain("ImagoInfoTitleLabel", screen);
        Assert.DoesNotContain("HelpTitleLabel", host.Run("tap HelpOkButton"));
    }

    [Fact]
    public void ALicenceFileWrittenWhileRunningRefreshesThePage()
    {
        TestEnvironment.InstallSuite();
        Start().Run("tap ActivatorMenuItem");

        // Raising the version lets the refreshed line be told apart from the one shown before.
        TestEnvironment.EditInstallation(json => json.Replace("\"version\": \"11\"", "\"version\": \"12\""));
        var solution = Path.Combine(TestEnvironment.SystemSupportRoot, "PS Imago Pro");
        Directory.CreateDirectory(solution);
        Thread.Sleep(200);
        // After a pause, writing license.dat into the system support folder makes the line show
        // 12.0 without any command; 10 is the limit given to WaitUntil.
        File.WriteAllText(Path.Combine(solution, "license.dat"), "{}");

        Assert.True(host!.WaitUntil(() => host.Text("ActivatorLicenseLineLabel")!.Contains("PS IMAGO PRO 12.0"), 10));
    }

    [Fact]
    public void EachLoadCopiesTheSystemLibraryProceduresOfTheLanguage()
    {
        // No language is set in this test, and the English library folder is the one that gets a
        // procedure file; loading copies it into the custom dialogs folder.
        var library = MacPaths.GetSystemResourcesLibDirectory("en");
        Directory.CreateDirectory(library);
        File.WriteAllText(Path.Combine(library, "system_procedure.spd"), "procedure");

        Start();

        var copy = Path.Combine(MacPaths.SpssEnhancedCustomDialogsDirectory, "system_procedure.spd");
        Assert.True(host!.WaitUntil(() => File.Exists(copy), 10));
    }

    [Fact]
    public void CloseStopsMonitoringAndLogsTheClosing()
    {
        TestEnvironment.InstallSuite();
        Start().Quit();

        // Quit ends the app, and the desktop log's last line is the closing message.
        Assert.EndsWith("Application closing." + Environment.NewLine, TestEnvironment.ReadLog("PS Desktop"));
    }
}
