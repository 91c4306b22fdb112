/*
 * Rules of the shared library that the programs' jobs rest on. No licence key or activation code
 * is made: licence files here carry placeholder text, which is all their validation looks at.
 */
using System.Globalization;
using System.Text.Json;
using BRIRIBEX.Models;
using BRIRIBEX.Services;

namespace RalriNex.Mac.Tests;

/// <summary>
/// Each test starts from an emptied home folder, no installed suite and English culture, and
/// Dispose restores English and removes the suite. A test that switches to Polish or installs the
/// suite therefore leaves nothing behind for the next one.
/// </summary>
public sealed class LibraryTests : IDisposable
{
    /// <summary>
    /// The system-wide installation record. Tests write or delete it directly to steer what the
    /// stores and the catalog load.
    /// </summary>
    private static readonly string SystemInstallationFile = Path.Combine(TestEnvironment.SystemSupportRoot, "installation.json");

    public LibraryTests()
    {
        TestEnvironment.Reset();
        // English is set after the reset so that the messages compared word for word below are the
        // English ones.
        ApplicationLanguageService.ApplyCulture("en");
    }

    public void Dispose()
    {
        // Tests such as the launcher one switch to Polish, so English is set again here even when
        // an assertion failed.
        ApplicationLanguageService.ApplyCulture("en");
        TestEnvironment.RemoveSuite();
    }

    /// <summary>
    /// Each call builds a new record that Validate accepts with no problems, as the first assertion
    /// below checks. Tests can change their copy without affecting one another.
    /// </summary>
    private static InstallationFile ValidInstallation() => new()
    {
        InstallationId = "id",
        InstallationDate = DateTimeOffset.Now,
        Solutions =
        [
            new InstalledSolution
            {
                Name = "PS Imago Pro",
                Version = "11",
                InstallDate = DateTimeOffset.Now,
                Components = [new InstalledComponent { Name = "IBM SPSS Statistics", Version = "31", Path = "/x", LicenseType = "Single" }]
            }
        ]
    };

    /// <summary>
    /// This serializes any object, so a test can write an anonymous record with camelCase names
    /// that the model type would not produce, such as one with an unaccepted publisher.
    /// </summary>
    private static void WriteSystemInstallation(object installation)
    {
        Directory.CreateDirectory(TestEnvironment.SystemSupportRoot);
        File.WriteAllText(SystemInstallationFile, JsonSerializer.Serialize(installation));
    }

    [Fact]
    public void InstallationValidationCollectsEveryProblem()
    {
        // The untouched record is the baseline. Every problem in the list below comes from one of
        // the changes that follow.
        Assert.Empty(InstallationContractValidator.Validate(ValidInstallation()));

        var broken = ValidInstallation();
        broken.SchemaVersion = 2;
        broken.Publisher = "Other";
        broken.InstallationId = " ";
        broken.InstallationDate = null;
        broken.Solutions[0].Version = "";
        broken.Solutions[0].Components[0].LicenseType = "";
        // The added component has a name and version but no path, and the expected list reports
        // exactly one line for it.
        broken.Solutions[0].Components.Add(new InstalledComponent { Name = "Other", Version = "1" });

        // This is an exact, ordered comparison. The validator keeps going after the first problem
        // and reports schema, publisher, id, date, solution, then component problems, so rewording
        // or reordering a check breaks this test.
        Assert.Equal(
        [
            "Unsupported installation schemaVersion: 2.",
            "publisher must be 'RalriNex'.",
            "installationId is required.",
            "installationDate is required.",
            "Solution 'PS Imago Pro' requires a version.",
            "Component 'IBM SPSS Statistics' requires licenseType.",
            "Component 'Other' requires a path."
        ], InstallationContractValidator.Validate(broken));
    }

    [Fact]
    public void LicenceFileValidationNeedsEveryField()
    {
        // An empty licence file gives four problems. Filling in the four fields below clears all
        // of them.
        Assert.Equal(4, InstallationContractValidator.Validate(new LicenseFile()).Count);
        Assert.Empty(InstallationContractValidator.Validate(new LicenseFile
        {
            SolutionName = "PS Imago Pro", LicenseType = "Single", LicenseKey = "placeholder", ActivationDate = DateTimeOffset.Now
        }));
    }

    [Fact]
    public void WithoutAUsableRecordTheStoreSeedsOneWithoutWritingIt()
    {
        // With no record on disk, Load still returns a record rather than null.
        var seeded = new InstallationStore().Load();
        // This record carries a publisher the validator rejects and a solution with only a name.
        WriteSystemInstallation(new { schemaVersion = 1, publisher = "Someone else", installationId = "x", installationDate = DateTimeOffset.Now, solutions = new[] { new { name = "PS Imago Pro" } } });
        var rejected = new InstallationStore().Load();

        // The missing record and the rejected one give the same default: no solutions and three
        // shared applications in this fixed order.
        foreach (var installation in new[] { seeded, rejected })
        {
            Assert.Empty(installation.Solutions);
            Assert.Equal(["PS Desktop", "PS Activator", "PS Techinfo"], installation.Shared.Select(app => app.Name));
            Assert.Equal("/Applications/PS TechInfo.app", installation.Shared[2].Path);
        }

        // The rejected file is still on disk afterwards, so the default record was not written
        // over it.
        Assert.Contains("Someone else", File.ReadAllText(SystemInstallationFile));
    }

    [Fact]
    public void LoadingNormalizesTheSharedApplicationsOfAValidRecord()
    {
        var installation = ValidInstallation();
        // The only stored shared entry has a lowercase name and a path that does not exist.
        installation.Shared = [new InstalledSharedApp { Name = "ps logger", Path = "/gone" }];
        WriteSystemInstallation(installation);

        var loaded = new InstallationStore().Load();

        // The stored entry comes out first as PS Techinfo, with version 1.0.0 and the standard
        // /Applications path in place of /gone. The two other shared applications are added after
        // it.
        Assert.Equal(["PS Techinfo", "PS Desktop", "PS Activator"], loaded.Shared.Select(app => app.Name));
        Assert.Equal(("1.0.0", "/Applications/PS TechInfo.app"), (loaded.Shared[0].Version, loaded.Shared[0].Path));
        // A fresh store reads the record from disk, and FindComponent matches solution and
        // component names regardless of case.
        Assert.Equal("31", new InstallationStore().FindComponent("ps imago pro", "ibm spss statistics")!.Version);
    }

    [Fact]
    public void LicenceStoreReadsOnlyAValidFileFromTheSystemCandidates()
    {
        var store = new LicenseStore();
        var path = MacPaths.GetSystemSolutionLicenseFile("PS Imago Pro");
        // Licence files live in a folder named after the solution under the system support root,
        // in license.dat.
        Assert.Equal(Path.Combine(TestEnvironment.SystemSupportRoot, "PS Imago Pro", "license.dat"), path);
        Assert.Null(store.Read("PS Imago Pro"));

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A file with no key and no activation date fails validation, so Read returns null instead
        // of a half-filled licence.
        File.WriteAllText(path, """{ "solutionName": "PS Imago Pro", "licenseType": "Single" }""");
        Assert.Null(store.Read("PS Imago Pro"));

        var written = store.Write(new LicenseFile
        {
            SolutionName = "PS Imago Pro", LicenseType = "Single", LicenseKey = "placeholder", ActivationDate = DateTimeOffset.Now
        });
        // Write returns the path it wrote, which is the same system path Read looks in. Read also
        // reports that path as SourcePath.
        Assert.Equal(path, written);
        Assert.Equal(path, store.Read("PS Imago Pro")!.SourcePath);
        // Write validates first: a licence with only a solution name throws InvalidDataException.
        Assert.Throws<InvalidDataException>(() => store.Write(new LicenseFile { SolutionName = "PS Imago Pro" }));
        // A licence with no solution name at all does not throw. Write returns an empty string
        // instead.
        Assert.Equal(string.Empty, store.Write(new LicenseFile()));
    }

    [Fact]
    public void CatalogLooksProductsUpByLooseNamesAndPrefersWhatIsOnDisk()
    {
        var catalog = new ProductCatalogService();
        // Before the suite is installed nothing counts as installed, but FindProduct still knows
        // catalog entries.
        Assert.Null(catalog.FindInstalledProduct("IBM SPSS Statistics"));
        // Here "ps-techinfo" matches the PS TechInfo entry, so case and the hyphen-versus-space
        // difference are ignored.
        Assert.Equal("/Applications/PS TechInfo.app", catalog.FindProduct("ps-techinfo")!.AppBundlePath);
        Assert.Null(catalog.FindProduct("Something else"));

        TestEnvironment.InstallSuite();
        // The installed lookup accepts the same loose form: lowercase with a hyphen.
        var statistics = catalog.FindInstalledProduct("ibm spss-statistics")!;

        // The solution and licence type are taken from the installation record the installer
        // script wrote.
        Assert.Equal(("IBM SPSS Statistics", "PS Imago Pro", "Single"), (statistics.ProductName, statistics.SolutionName, statistics.LicenseType));
        Assert.EndsWith("IBM SPSS Statistics.app", statistics.AppBundlePath);
        Assert.Equal(5, catalog.GetInstalledProducts().Count);

        // Once the record is deleted, the product is still found at the same bundle path, because
        // the lookup falls back to what is on disk.
        File.Delete(SystemInstallationFile);
        Assert.Equal(statistics.AppBundlePath, catalog.FindInstalledProduct("IBM SPSS Statistics")!.AppBundlePath);
    }

    /// <summary>
    /// Rows, in order: "PL" and "pl-PL" give Polish. "en-US" wins over a Polish fallback. The
    /// unsupported "de" gives English. A blank language takes the fallback, and "pl_PL" with an
    /// underscore still counts as Polish.
    /// </summary>
    [Theory]
    [InlineData("PL", null, "pl")]
    [InlineData("pl-PL", null, "pl")]
    [InlineData("en-US", "pl", "en")]
    [InlineData("de", null, "en")]
    [InlineData(" ", "pl_PL", "pl")]
    public void LanguageResolvesToPolishOrEnglish(string language, string? fallback, string expected)
    {
        Assert.Equal(expected, ApplicationLanguageService.Resolve(language, fallback));
    }

    [Fact]
    public void BlankLanguageWithoutFallbackTakesTheSystemLanguageAndAssetsFallBackToEnglish()
    {
        // The test compares against the installed UI culture rather than a fixed language, so it
        // holds on any machine.
        Assert.Equal(ApplicationLanguageService.Resolve(CultureInfo.InstalledUICulture.Name), ApplicationLanguageService.Resolve(null));
        // Polish assets fall back to English, while English has no further fallback.
        Assert.Equal(["pl", "en"], ApplicationLanguageService.GetAssetLanguageCandidates("pl-PL"));
        Assert.Equal(["en"], ApplicationLanguageService.GetAssetLanguageCandidates("en"));
    }

    [Fact]
    public async Task LauncherChecksItsArgumentsInTheInterfaceLanguage()
    {
        var launcher = new MacProcessLauncher();

        // Argument checks throw when the method is called, before any task exists. That is why the
        // call is discarded inside Assert.Throws and not awaited. The message ends with the
        // parameter name in the ArgumentException format.
        Assert.Equal("The URL is empty. (Parameter 'url')", Assert.Throws<ArgumentException>(() => { _ = launcher.OpenUrlAsync(" "); }).Message);
        Assert.Throws<InvalidOperationException>(() => { _ = launcher.OpenApplicationAsync(null!); });
        // A missing path to reveal fails only when the task is awaited, and the exception carries
        // that path.
        var missing = await Assert.ThrowsAsync<FileNotFoundException>(() => launcher.RevealInFinderAsync("/no/such/file"));
        Assert.Equal("/no/such/file", missing.FileName);

        // From here the message is Polish, and Dispose switches back to English.
        ApplicationLanguageService.ApplyCulture("pl");
        Assert.Equal("Nie znaleziono aplikacji: Tool",
            Assert.Throws<FileNotFoundException>(() => { _ = launcher.OpenApplicationAsync(new ProductInfo { ProductName = "Tool", DisplayName = "Tool" }); }).Message);
    }

    [Fact]
    public async Task LauncherAcceptsOnlyBundlesWithAnExecutableAndReportsOpensFailure()
    {
        var launcher = new MacProcessLauncher();
        var techInfo = new ProductInfo { ProductName = "PS Techinfo", DisplayName = "PS Techinfo" };
        // A bundle whose Contents/MacOS folder is empty is refused as if it were missing.
        Directory.CreateDirectory(Path.Combine(TestEnvironment.Home, "Applications", "PS TechInfo.app", "Contents", "MacOS"));
        Assert.Throws<FileNotFoundException>(() => { _ = launcher.OpenApplicationAsync(techInfo); });

        var bundle = TestEnvironment.CreateUserBundle("PS TechInfo.app");
        // Arguments after the product are passed on to open, as the logged line shows.
        await launcher.OpenApplicationAsync(techInfo, "--start");
        Assert.Contains("open: application " + bundle + " with arguments --start", TestEnvironment.OpenLog());

        // The failure surfaces as InvalidOperationException when the task is awaited, with the
        // message checked below.
        var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => launcher.OpenPathAsync("/no/such/file.pdf"));
        Assert.Equal("The file /no/such/file.pdf does not exist.", failure.Message);
    }

    [Fact]
    public async Task StatisticsLanguageReportsEachCopyThatFails()
    {
        TestEnvironment.InstallSuite();
        var preferences = Path.Combine(TestEnvironment.Home, "com.ibm.spss.plist");
        File.WriteAllText(preferences, "<plist/>");

        // The preferences source exists but the procedures source does not.
        var result = await new StatisticsLanguageService().ApplyAsync("pl", Path.Combine(TestEnvironment.Home, "missing"), preferences);

        // The preferences copy succeeded and the procedures copy failed, so the whole result is
        // not Succeeded.
        Assert.Equal((true, true, false, false), (result.StatisticsFound, result.PreferencesApplied, result.ProceduresApplied, result.Succeeded));
        // Exactly one warning is produced, and it names the step that failed.
        Assert.StartsWith("Statistics procedures: ", Assert.Single(result.Warnings));
        // The preferences file is copied unchanged into the user preferences directory.
        Assert.Equal("<plist/>", File.ReadAllText(Path.Combine(MacPaths.UserPreferencesDirectory, "com.ibm.spss.plist")));
    }
}
