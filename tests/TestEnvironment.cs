/*
 * Gives the tests a fresh home folder before anything reads MacPaths, runs them one at a time, and
 * lays out or removes the suite that stubs/bin/install-suite.sh installs under /Applications and
 * /Library.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using BRIRIBEX.Services;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace RalriNex.Mac.Tests;

internal static class TestEnvironment
{
    public const string SuiteRoot = "/Applications/RalriNex";
    public const string SystemSupportRoot = "/Library/Application Support/RalriNex";

    public static string Home { get; private set; } = string.Empty;

    public static string RepositoryRoot { get; } = FindRepositoryRoot();

    [ModuleInitializer]
    internal static void UseFreshHome()
    {
        Home = Directory.CreateTempSubdirectory("ralrinex-home-").FullName;
        Environment.SetEnvironmentVariable("HOME", Home);
    }

    /// <summary>
    /// Empties the home folder and removes what the suite's installer wrote.
    /// </summary>
    public static void Reset()
    {
        foreach (var entry in new DirectoryInfo(Home).EnumerateFileSystemInfos())
        {
            if (entry is DirectoryInfo directory)
                directory.Delete(recursive: true);
            else
                entry.Delete();
        }

        RemoveSuite();
    }

    public static void InstallSuite()
    {
        var installer = Process.Start("/bin/sh", [Path.Combine(RepositoryRoot, "stubs", "bin", "install-suite.sh")]);
        installer.WaitForExit();
        Assert.Equal(0, installer.ExitCode);
    }

    public static void RemoveSuite()
    {
        foreach (var path in new[] { SuiteRoot, SystemSupportRoot })
        {
            if (Directory.Exists(path))
                Directory.Delete(path, recursive: true);
        }

        // Off macOS these folders exist only because a test made them.
        foreach (var parent in new[] { "/Applications", "/Library/Application Support", "/Library" })
        {
            if (Directory.Exists(parent) && !Directory.EnumerateFileSystemEntries(parent).Any())
                Directory.Delete(parent);
        }
    }

    public static void WriteSettings(object settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(MacPaths.ConfigurationFile)!);
        File.WriteAllText(MacPaths.ConfigurationFile, JsonSerializer.Serialize(settings));
    }

    /// <summary>
    /// An application bundle in ~/Applications that the launcher accepts: it has a file in
    /// Contents/MacOS.
    /// </summary>
    public static string CreateUserBundle(string bundleName)
    {
        var bundle = Path.Combine(Home, "Applications", bundleName);
        Directory.CreateDirectory(Path.Combine(bundle, "Contents", "MacOS"));
        File.WriteAllText(Path.Combine(bundle, "Contents", "MacOS", Path.GetFileNameWithoutExtension(bundleName)), string.Empty);
        return bundle;
    }

    /// <summary>
    /// Rewrites the installation record that install-suite.sh wrote.
    /// </summary>
    public static void EditInstallation(Func<string, string> edit)
    {
        var path = Path.Combine(SystemSupportRoot, "installation.json");
        File.WriteAllText(path, edit(File.ReadAllText(path)));
    }

    /// <summary>
    /// The lines the open stand-in has written for this home folder.
    /// </summary>
    public static string OpenLog()
    {
        var path = Path.Combine(Home, "Library", "Logs", "open.log");
        return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
    }

    public static string ReadLog(string applicationName)
    {
        var directory = ApplicationLogService.GetLogDirectory(applicationName);
        return Directory.Exists(directory)
            ? string.Concat(Directory.GetFiles(directory, "application-*.log").Order().Select(File.ReadAllText))
            : string.Empty;
    }

    private static string FindRepositoryRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory!.FullName, "RalriNex.Mac.slnx")))
            directory = directory.Parent;
        return directory.FullName;
    }
}
