/*
 * Builds one zip archive of support diagnostics: it gathers product logs, preferences, activation
 * files, license summaries, output of macOS command-line tools and application logs into a
 * temporary folder for this run, then zips that folder into the chosen target directory.
 * CreatePackageAsync runs a fixed sequence of steps through RunStepAsync. Each step writes into
 * subfolders of packageRoot and reports its outcome through Record as FOUND, MISSING, COLLECTED or
 * ERROR lines. External tools go through CaptureCommandAsync and RunCommandAsync, which turn every
 * outcome, including timeouts and launch failures, into a text file. The temporary folder is
 * removed after every run, whether it succeeds or fails.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;

namespace BRIRIBEX.Services;

/// <summary>
/// Creates a complete PS_LOG.zip archive from logs and compatible system diagnostics.
/// </summary>
public sealed class DiagnosticsPackageService
{
    /// <summary>
    /// Per-file ceiling of 25 MiB (25 × 1024 × 1024 = 26,214,400 bytes); any single file larger
    /// than this is skipped and logged, never truncated.
    /// </summary>
    private const long MaxCopiedFileSize = 25L * 1024 * 1024;
    /// <summary>
    /// Cumulative ceiling for CopyDirectoryWithLimits, checked before each file, so the last copied
    /// file can carry the total past 150 MiB by up to one file's size.
    /// </summary>
    private const long MaxCopiedDirectorySize = 150L * 1024 * 1024;
    /// <summary>
    /// Count ceiling for CopyDirectoryWithLimits; only files that were actually copied count toward
    /// it.
    /// </summary>
    private const int MaxCopiedFilesPerDirectory = 2000;
    /// <summary>
    /// Fixed root used when installation discovery yields nothing usable; ResolveImagoRoot also
    /// returns it as a last resort even when it does not exist, so later steps then just record
    /// MISSING lines.
    /// </summary>
    private const string Imago11Root =
        "/Applications/RalriNex/PS IMAGO PRO/11";

    /// <summary>
    /// Relative to the product root; ResolveStatisticsApp returns this location when no candidate
    /// bundle exists.
    /// </summary>
    private const string StatisticsRelativePath =
        "IBM SPSS Statistics/IBM SPSS Statistics.app";

    /// <summary>
    /// Relative to the product root; ResolveActivationDirectory tries this location first and also
    /// falls back to it.
    /// </summary>
    private const string ActivationRelativePath =
        "IBM SPSS Statistics/Resources/Activation";

    /// <summary>
    /// Vendor folder whose full recursive listing goes into the directory-tree report.
    /// </summary>
    private const string ApplicationsRalriNexRoot =
        "/Applications/RalriNex";

    /// <summary>
    /// Name of the generated installation and licence summary in Registry; a collected system file
    /// of the same name is stored under Registry/System instead.
    /// </summary>
    private const string SummaryFileName = "RalriNex.txt";

    /// <summary>
    /// Per-run state set by PrepareTempDirectory and read by every collection step through the
    /// package path properties; each CreatePackageAsync call replaces both values, so calls on one
    /// instance must not overlap.
    /// </summary>
    private string sessionRoot = string.Empty;
    /// <summary>
    /// Folder whose contents become the archive; it sits one level below sessionRoot, so the zip's
    /// single top-level entry carries its folder name.
    /// </summary>
    private string packageRoot = string.Empty;

    /// <summary>
    /// These properties define the archive layout; each is recomputed from packageRoot, so they
    /// only point somewhere valid after PrepareTempDirectory has run.
    /// </summary>
    private string PackageLogDirectory =>
        Path.Combine(packageRoot, "Log");

    private string PackageStatisticsDirectory =>
        Path.Combine(packageRoot, "Other", "SPSSStatistics");

    private string PackageActivatorLogsDirectory =>
        Path.Combine(packageRoot, "PS_Files", "ELLEVAN_LOGS");

    private string PackageDesktopLogsDirectory =>
        Path.Combine(packageRoot, "PS_Files", "PS_DESKTOP_LOGS");

    private string PackageRegistryDirectory =>
        Path.Combine(packageRoot, "Registry");

    private string PackageSystemInfoDirectory =>
        Path.Combine(packageRoot, "System_info");

    /// <summary>
    /// Creates PS_LOG.zip and returns its full path.
    /// </summary>
    public async Task<string> CreatePackageAsync(
        string? targetDirectory = null,
        IProgress<DiagnosticsProgress>? progress = null,
        CancellationToken cancellationToken = default,
        string? language = null)
    {
        // The language is resolved once, so every progress report and the write-access error in
        // this run use the same language.
        var messages = DiagnosticsMessages.For(ApplicationLanguageService.Resolve(language));
        Record("Diagnostic package generation started.");
        // A null, empty or whitespace-only target falls back to the user's Downloads folder.
        targetDirectory = string.IsNullOrWhiteSpace(targetDirectory)
            ? MacPaths.DownloadsDirectory
            : targetDirectory;

        // The target is created and probed before any temporary work starts, so an unwritable
        // destination fails at once with an UnauthorizedAccessException.
        Directory.CreateDirectory(targetDirectory);
        EnsureDirectoryIsWritable(targetDirectory, messages.WriteAccessDenied);
        // Must run before any step, because every package path property is derived from the
        // packageRoot it sets.
        PrepareTempDirectory();

        try
        {
            // Progress rises from 0.05 to 1; each step's value is reported when the step starts,
            // not when it finishes.
            progress?.Report(new DiagnosticsProgress(0.05, messages.PreparingDirectory));

            // RunStepAsync logs and absorbs ordinary failures, so a broken source produces an
            // ERROR log line and the package is still built from the other steps; only
            // cancellation stops the sequence.
            await RunStepAsync(0.12, messages.GatheringImagoFiles, () =>
                CollectRequiredTechInfoFilesAsync(cancellationToken), progress);

            await RunStepAsync(0.28, messages.GatheringSystemInformation, () =>
                WriteSystemReportsAsync(cancellationToken), progress);

            await RunStepAsync(0.43, messages.GatheringStatisticsInformation, () =>
                CollectStatisticsReportsAsync(cancellationToken), progress);

            await RunStepAsync(0.66, messages.GatheringConfigurationAndLicenses, () =>
                CopyRequiredConfigurationAndLicenseInformationAsync(cancellationToken), progress);

            await RunStepAsync(0.76, messages.CopyingLogs, () =>
                CopyRequiredApplicationLogsAsync(cancellationToken), progress);

            // The work from here on runs outside RunStepAsync, so a failure is not absorbed and
            // reaches the outer catch.
            progress?.Report(new DiagnosticsProgress(0.94, messages.CreatingArchive));
            Record(messages.CreatingArchive);
            // Log files are copied into the package root itself, so they sit at the top level of
            // the archive folder.
            CopyTechInfoActionLogs();
            // Prunes folders left without entries, for example one created for a copy that then
            // failed, so the archive holds no empty folders.
            RemoveEmptyDirectories(packageRoot);

            string zipPath = Path.Combine(targetDirectory, "PS_LOG.zip");
            // ZipFile.CreateFromDirectory refuses to overwrite an existing file, so a zip left by
            // an earlier run in the target is deleted first and then replaced.
            if (File.Exists(zipPath))
            {
                File.Delete(zipPath);
            }

            // Compression runs on a thread-pool thread; the token can only stop it before it
            // starts, because CreateFromDirectory takes no token of its own.
            await Task.Run(() =>
            {
                // includeBaseDirectory places every entry under the package folder name, so
                // extracting the archive yields one folder instead of loose files.
                ZipFile.CreateFromDirectory(packageRoot, zipPath, CompressionLevel.Optimal, includeBaseDirectory: true);
            }, cancellationToken);

            progress?.Report(new DiagnosticsProgress(1, messages.PackageCreated(zipPath)));
            ApplicationLogService.Write("PS TechInfo", messages.PackageCreated(zipPath), null);
            return zipPath;
        }
        catch (Exception exception)
        {
            // The failure is logged with its exception and rethrown unchanged, so callers see the
            // original error, including OperationCanceledException.
            ApplicationLogService.Write("PS TechInfo", "Diagnostic package generation failed.", exception);

            throw;
        }
        finally
        {
            // Deletes the whole per-run folder after success, failure or cancellation; the zip is
            // unaffected because it is written to the target directory, outside sessionRoot.
            TryDeleteDirectory(sessionRoot);
        }
    }

    /// <summary>
    /// Wraps one collection step with a progress report and START/OK/CANCELLED log lines.
    /// Cancellation is rethrown to abort the run; any other exception is logged as ERROR and
    /// absorbed, so the caller continues with the next step.
    /// </summary>
    private async Task RunStepAsync(
        double progressValue,
        string message,
        Func<Task> action,
        IProgress<DiagnosticsProgress>? progress)
    {
        progress?.Report(new DiagnosticsProgress(progressValue, message));
        Record("START " + message);

        try
        {
            await action();
            Record("OK " + message);
        }
        catch (OperationCanceledException)
        {
            Record("CANCELLED " + message);
            throw;
        }
        catch (Exception exception)
        {
            // No OK line follows a failed step, so in the log a START line is followed directly by
            // an ERROR line.
            ApplicationLogService.Write("PS TechInfo", "ERROR " + message, exception);
        }
    }

    /// <summary>
    /// The session folder name joins the process id and a fresh GUID, for example 4242-&lt;32 hex
    /// digits&gt;, so concurrent processes and repeated runs each get their own folder.
    /// </summary>
    private void PrepareTempDirectory()
    {
        Directory.CreateDirectory(MacPaths.DiagnosticsTempRoot);
        sessionRoot = Path.Combine(
            MacPaths.DiagnosticsTempRoot,
            $"{Environment.ProcessId}-{Guid.NewGuid():N}");

        packageRoot = Path.Combine(
            sessionRoot,
            "PS_TECHINFO");
        Directory.CreateDirectory(packageRoot);
    }

    /// <summary>
    /// Resolves the product root, the app bundle and the activation folder once, then copies single
    /// files, writes the summary, captures the tree listing, copies activation logs and finally
    /// runs the two activation tools.
    /// </summary>
    private async Task CollectRequiredTechInfoFilesAsync(CancellationToken cancellationToken)
    {
        // The token is checked once here; later calls in this step observe it only where it is
        // passed on.
        cancellationToken.ThrowIfCancellationRequested();

        // Each resolver returns a path even when nothing exists there, so later copies and tool
        // runs record MISSING lines instead of throwing.
        string imagoRoot = ResolveImagoRoot();
        string statisticsApp = ResolveStatisticsApp(imagoRoot);
        string activationDirectory = ResolveActivationDirectory(imagoRoot, statisticsApp);

        CollectFile(
            "1. PS IMAGO PRO 11 installation log",
            Path.Combine(imagoRoot, "Log", "PS_IMAGO_PRO_11.log"),
            Path.Combine(PackageLogDirectory, "PS_IMAGO_PRO_11.log"));

        CollectFile(
            "3. Statistics menu preferences",
            Path.Combine(MacPaths.UserPreferencesDirectory, "com.ibm.spss.plist"),
            Path.Combine(PackageStatisticsDirectory, "com.ibm.spss.plist"));

        await WriteRalriNexSummaryAsync(cancellationToken);
        CollectRalriNexInformationFiles();

        // The recursive listing gets 60 seconds instead of the default 30 and is skipped with a
        // MISSING SOURCE line when the vendor folder is absent.
        await CaptureCommandIfSourceExistsAsync(
            "6. RalriNex directory tree",
            ApplicationsRalriNexRoot,
            Path.Combine(PackageSystemInfoDirectory, "preferences_tree.txt"),
            "/bin/ls",
            ["-laR", ApplicationsRalriNexRoot],
            cancellationToken,
            TimeSpan.FromSeconds(60));

        CollectFile(
            "11. Statistics activation file lservrc",
            Path.Combine(activationDirectory, "lservrc"),
            Path.Combine(PackageStatisticsDirectory, "lservrc"));

        CollectFile(
            "12. Statistics activation file commutelicense.ini",
            Path.Combine(activationDirectory, "commutelicense.ini"),
            Path.Combine(PackageStatisticsDirectory, "commutelicense.ini"));

        CollectFile(
            "14. Statistics activation file echoid.dat",
            Path.Combine(activationDirectory, "echoid.dat"),
            Path.Combine(PackageStatisticsDirectory, "echoid.dat"));

        CollectActivationLogs(activationDirectory);

        // Each tool is searched for in the activation folder first and then inside the app bundle;
        // if a tool is missing, only a MISSING log line is written and no report file is created.
        await CreateLsDecodeReportAsync(activationDirectory, statisticsApp, cancellationToken);
        await CreateEchoidReportAsync(activationDirectory, statisticsApp, cancellationToken);
    }

    /// <summary>
    /// Resolves the bundle again instead of reusing the first step's result, so this step still
    /// works if that one failed. Both bundle tools are skipped when the bundle is missing, but the
    /// launchctl capture always runs.
    /// </summary>
    private async Task CollectStatisticsReportsAsync(CancellationToken cancellationToken)
    {
        string imagoRoot = ResolveImagoRoot();
        string statisticsApp = ResolveStatisticsApp(imagoRoot);

        await CaptureCommandIfSourceExistsAsync(
            "10a. Statistics application metadata (mdls)",
            statisticsApp,
            Path.Combine(PackageSystemInfoDirectory, "statistics_mdls.txt"),
            "/usr/bin/mdls",
            [statisticsApp],
                cancellationToken);

        await CaptureCommandIfSourceExistsAsync(
            "10b. Statistics signature assessment (spctl)",
            statisticsApp,
            Path.Combine(PackageSystemInfoDirectory, "statistics_spctl.txt"),
            "/usr/sbin/spctl",
            ["-a", "-vv", statisticsApp],
                cancellationToken);

        await CaptureLaunchServicesAsync(
            Path.Combine(PackageSystemInfoDirectory, "launchctl.txt"),
            cancellationToken);
    }

    /// <summary>
    /// Searches the system Application Support roots plus /Library/Preferences, with duplicates
    /// removed case-insensitively, for .txt or .plist files accepted by IsRalriNexInformationFile,
    /// and copies them into Registry.
    /// </summary>
    private void CollectRalriNexInformationFiles()
    {
        bool copiedAny = false;
        string[] roots = MacPaths.SystemApplicationSupportRoots
            .Append("/Library/Preferences")
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        foreach (string root in roots.Where(Directory.Exists))
        {
            // Roots named after the vendor folder are searched recursively and keep relative
            // paths. Other roots are scanned only at the top level and flattened to bare file
            // names, so a later file with the same name overwrites an earlier one.
            bool recurse = root.EndsWith(
                "RalriNex",
                StringComparison.OrdinalIgnoreCase)
                || root.EndsWith(
                    "RalriNex",
                    StringComparison.OrdinalIgnoreCase);

            foreach (string source in SafeEnumerateFiles(root, recurse)
                .Where(IsRalriNexInformationFile))
            {
                string destinationName = recurse
                    ? Path.GetRelativePath(root, source)
                    : Path.GetFileName(source);
                // The summary written before this keeps its name; a system file of that name goes
                // into System beside it.
                if (destinationName.Equals(SummaryFileName, StringComparison.OrdinalIgnoreCase))
                {
                    destinationName = Path.Combine("System", destinationName);
                }

                if (CopyFileIfEligible(
                    source,
                    Path.Combine(PackageRegistryDirectory, destinationName)))
                {
                    copiedAny = true;
                    Record("FOUND 5. RalriNex installation information: " + source);
                }
            }
        }

        // MISSING is logged only when nothing at all was copied from any root.
        if (!copiedAny)
        {
            Record("MISSING 5. Additional RalriNex installation information: an existing RalriNex.txt/plist was not found in /Library/Application Support or /Library/Preferences.");
        }
    }

    /// <summary>
    /// Writes a plain-text report of the products from ProductCatalogService and the licenses from
    /// LicenseService; the timestamp uses the round-trip "O" format, which includes the local
    /// offset.
    /// </summary>
    private async Task WriteRalriNexSummaryAsync(CancellationToken cancellationToken)
    {
        var installed = new ProductCatalogService().GetInstalledProducts();
        var licenses = new LicenseService().GetImagoLicenses();
        var builder = new StringBuilder();
        builder.AppendLine("RalriNex installation and activation information");
        builder.AppendLine($"Generated: {DateTimeOffset.Now:O}");
        builder.AppendLine();
        builder.AppendLine("Installed products:");
        foreach (var product in installed)
        {
            builder.AppendLine($"- Product: {product.DisplayName}");
            builder.AppendLine($"  Installed: {product.IsInstalled}");
            builder.AppendLine($"  Version: {product.Version}");
            builder.AppendLine($"  App bundle: {product.AppBundlePath}");
            builder.AppendLine($"  Directory: {product.Directory}");
        }

        builder.AppendLine();
        builder.AppendLine("License information:");
        // An empty license list still produces a file with an explicit line, so the report tells
        // "nothing found" apart from an absent file.
        if (licenses.Count == 0)
        {
            builder.AppendLine("- No readable license information was found.");
        }
        else
        {
            foreach (var license in licenses)
            {
                builder.AppendLine($"- Product: {license.ProductName}");
                builder.AppendLine($"  Type: {license.LicenseType}");
                builder.AppendLine($"  Status: {license.DisplayStatus}");
                builder.AppendLine($"  Source: {license.Source}");
            }
        }

        string outputPath = Path.Combine(PackageRegistryDirectory, SummaryFileName);
        // Created here because this can be the first write into Registry during the run.
        Directory.CreateDirectory(PackageRegistryDirectory);
        await File.WriteAllTextAsync(outputPath, builder.ToString(), cancellationToken);
        Record("GENERATED 5. RalriNex installation information: " + outputPath);
    }

    /// <summary>
    /// Copies from the top level of the activation folder only, taking every .log file and every
    /// .txt file whose name contains "activ" in any case. For example, Activation_Log.txt and
    /// lic.log qualify, while readme.txt does not.
    /// </summary>
    private void CollectActivationLogs(string activationDirectory)
    {
        string logDestination = Path.Combine(PackageActivatorLogsDirectory, "Statistics");
        bool copiedAny = false;
        if (Directory.Exists(activationDirectory))
        {
            foreach (string source in SafeEnumerateFiles(activationDirectory, recurse: false)
                .Where(path =>
                {
                    string extension = Path.GetExtension(path);
                    string name = Path.GetFileName(path);
                    return extension.Equals(".log", StringComparison.OrdinalIgnoreCase)
                        || (name.Contains("activ", StringComparison.OrdinalIgnoreCase)
                            && extension.Equals(
                                ".txt",
                                StringComparison.OrdinalIgnoreCase));
                }))
            {
                if (CopyFileIfEligible(
                    source,
                    Path.Combine(logDestination, Path.GetFileName(source))))
                {
                    copiedAny = true;
                    Record("FOUND 4. Statistics activation log: " + source);
                }
            }
        }

        // Also reached when the activation folder does not exist, since nothing could be copied
        // then.
        if (!copiedAny)
        {
            Record("MISSING 4. Statistics activation log: no activation log was found in " + activationDirectory + ".");
        }
    }

    /// <summary>
    /// Runs the first existing candidate, with no arguments and up to 30 seconds, in the activation
    /// folder, and saves its output to lsdecode.txt. Candidates are tried in array order, so a copy
    /// in the activation folder takes precedence over one in the bundle.
    /// </summary>
    private async Task CreateLsDecodeReportAsync(
        string activationDirectory,
        string statisticsApp,
        CancellationToken cancellationToken)
    {
        string outputPath = Path.Combine(PackageSystemInfoDirectory, "lsdecode.txt");
        string[] candidates =
        [
            Path.Combine(activationDirectory, "lsdecode64"),
            Path.Combine(activationDirectory, "lsdecode"),
            Path.Combine(statisticsApp, "Contents", "bin", "lsdecode64"),
            Path.Combine(statisticsApp, "Contents", "MacOS", "lsdecode64"),
            Path.Combine(statisticsApp, "Contents", "Resources", "Activation", "lsdecode64")
        ];

        string? executable = FindFirstExistingFile(candidates);
        if (executable is null)
        {
            Record("MISSING 13. lsdecode64 executable: searched " + activationDirectory + " and the Statistics application bundle.");
            return;
        }

        // RunCommandAsync ignores a working directory that does not exist, so the tool then
        // inherits the process's current directory.
        await CaptureCommandAsync(
            outputPath,
            executable,
            [],
            cancellationToken,
            TimeSpan.FromSeconds(30),
            workingDirectory: activationDirectory);
        // FOUND is logged even when the tool fails or times out; the exit code written to
        // lsdecode.txt tells those cases apart.
        Record("FOUND 13. lsdecode64 executable: " + executable);
    }

    /// <summary>
    /// Same search as CreateLsDecodeReportAsync, but each location also accepts the name without
    /// the 64 suffix. The tool runs in its own folder, gets 15 seconds and receives one newline on
    /// standard input.
    /// </summary>
    private async Task CreateEchoidReportAsync(
        string activationDirectory,
        string statisticsApp,
        CancellationToken cancellationToken)
    {
        string outputPath = Path.Combine(PackageSystemInfoDirectory, "echoid.txt");
        string[] candidates =
        [
            Path.Combine(activationDirectory, "echoid64"),
            Path.Combine(activationDirectory, "echoid"),
            Path.Combine(statisticsApp, "Contents", "bin", "echoid64"),
            Path.Combine(statisticsApp, "Contents", "bin", "echoid"),
            Path.Combine(statisticsApp, "Contents", "MacOS", "echoid64"),
            Path.Combine(statisticsApp, "Contents", "MacOS", "echoid"),
            Path.Combine(statisticsApp, "Contents", "Resources", "Activation", "echoid64"),
            Path.Combine(statisticsApp, "Contents", "Resources", "Activation", "echoid")
        ];

        string? executable = FindFirstExistingFile(candidates);
        if (executable is null)
        {
            Record("MISSING 14b. echoid executable: searched " + activationDirectory + " and the Statistics application bundle.");
            return;
        }

        // One newline is written and standard input is then closed, so a tool reading input meets
        // end of input instead of waiting until the 15-second limit.
        await CaptureCommandAsync(
            outputPath,
            executable,
            [],
            cancellationToken,
            TimeSpan.FromSeconds(15),
            workingDirectory: Path.GetDirectoryName(executable),
            sendNewLineToStandardInput: true);
        Record($"FOUND 14b. echoid runtime locking codes ({executable}) captured to {Path.GetFileName(outputPath)}.");
    }

    /// <summary>
    /// Runs launchctl list and drops lines starting with a dash, matching the grep -v "^-" shown in
    /// the report header. launchctl puts a dash in the first column for jobs without a running
    /// process, so the report keeps the header row and the running jobs.
    /// </summary>
    private async Task CaptureLaunchServicesAsync(
        string outputPath,
        CancellationToken cancellationToken)
    {
        CommandResult result;
        try
        {
            result = await RunCommandAsync(
                "/bin/launchctl",
                ["list"],
                cancellationToken,
                TimeSpan.FromSeconds(30));
        }
        catch (Exception exception)
        {
            // Any failure becomes exit code -3 with the exception text, so the report file is
            // still written.
            result = new CommandResult(-3, string.Empty, exception.ToString());
        }

        string filtered = string.Join(
            Environment.NewLine,
            result.StandardOutput
                .Split(["\r\n", "\n"], StringSplitOptions.None)
                .Where(line => !line.StartsWith("-", StringComparison.Ordinal)));

        var output = new StringBuilder();
        output.AppendLine("Command: launchctl list | grep -v \"^-\"");
        output.AppendLine($"Exit code: {result.ExitCode}");
        output.AppendLine();
        output.Append(filtered);
        if (!string.IsNullOrWhiteSpace(result.StandardError))
        {
            output.AppendLine();
            output.AppendLine("Standard error:");
            output.Append(result.StandardError);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
        await File.WriteAllTextAsync(outputPath, output.ToString(), cancellationToken);
        Record("COLLECTED 15. Running services list: launchctl list.");
    }

    /// <summary>
    /// Captures the macOS version, a hardware overview and the network interfaces into three files.
    /// system_profiler gets 90 seconds and the others the 30-second default, and COLLECTED is
    /// logged whatever each exit code was.
    /// </summary>
    private async Task WriteSystemReportsAsync(CancellationToken cancellationToken)
    {
        await CaptureCommandAsync(
            Path.Combine(PackageSystemInfoDirectory, "sw_vers.txt"),
            "/usr/bin/sw_vers",
            [],
            cancellationToken);
        Record("COLLECTED 7. macOS version: sw_vers.");

        await CaptureCommandAsync(
            Path.Combine(PackageSystemInfoDirectory, "system_profiler.txt"),
            "/usr/sbin/system_profiler",
            ["SPHardwareDataType"],
            cancellationToken,
            TimeSpan.FromSeconds(90));
        Record("COLLECTED 9. Hardware information: system_profiler SPHardwareDataType.");

        await CaptureCommandAsync(
            Path.Combine(PackageSystemInfoDirectory, "ifconfig.txt"),
            "/sbin/ifconfig",
            [],
            cancellationToken);
        Record("COLLECTED 8. Network information: ifconfig.");
    }

    /// <summary>
    /// Copies the first existing installation contract and the first existing solution license file
    /// from the MacPaths candidate lists, then writes a readable license summary whether or not
    /// those copies succeeded.
    /// </summary>
    private async Task CopyRequiredConfigurationAndLicenseInformationAsync(
        CancellationToken cancellationToken)
    {
        CopyFirstExistingSourceFile(
            "Global installation contract",
            MacPaths.SystemInstallationFiles,
            Path.Combine(PackageRegistryDirectory, "installation.json"));

        CopyFirstExistingSourceFile(
            "Global PS IMAGO PRO license.dat",
            MacPaths.GetSystemSolutionLicenseFiles("PS Imago Pro"),
            Path.Combine(PackageRegistryDirectory, "license.dat"));

        await WriteLicenseInformationSummaryAsync(cancellationToken);
    }

    /// <summary>
    /// Queries LicenseService afresh and writes one block per license, each followed by a blank
    /// line; ExpiresOn is formatted with the round-trip "O" format.
    /// </summary>
    private async Task WriteLicenseInformationSummaryAsync(CancellationToken cancellationToken)
    {
        var licenses = new LicenseService().GetImagoLicenses();
        var builder = new StringBuilder();
        builder.AppendLine("PS IMAGO PRO license information");
        builder.AppendLine($"Generated: {DateTimeOffset.Now:O}");
        builder.AppendLine();

        if (licenses.Count == 0)
        {
            builder.AppendLine("No license information was found.");
        }
        else
        {
            foreach (var license in licenses)
            {
                builder.AppendLine($"Product: {license.ProductName}");
                builder.AppendLine($"Solution: {license.SolutionName}");
                builder.AppendLine($"License type: {license.LicenseType}");
                builder.AppendLine($"Status: {license.DisplayStatus}");
                builder.AppendLine($"Expires on: {license.ExpiresOn:O}");
                builder.AppendLine($"Source: {license.Source}");
                builder.AppendLine();
            }
        }

        Directory.CreateDirectory(PackageRegistryDirectory);
        await File.WriteAllTextAsync(
            Path.Combine(PackageRegistryDirectory, "license-information.txt"),
            builder.ToString(),
            cancellationToken);
        Record("GENERATED license-information.txt from global license.dat and installation.json.");
    }

    /// <summary>
    /// Synchronous copying behind a Task signature so it fits RunStepAsync; cancellation is checked
    /// only before the first folder, so a cancel during copying is noticed only after both copies
    /// finish.
    /// </summary>
    private Task CopyRequiredApplicationLogsAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Relative paths are kept; the activator logs land in the same folder that already holds
        // the Statistics subfolder filled by CollectActivationLogs.
        CopyDirectoryWithLimits(MacPaths.DesktopLogsDirectory, PackageDesktopLogsDirectory);
        CopyDirectoryWithLimits(MacPaths.ActivatorLogsDirectory, PackageActivatorLogsDirectory);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs a command and always writes a report: a Command line with the arguments joined by
    /// spaces, the exit code, a blank line, standard output, and a Standard error section only when
    /// stderr contains visible text.
    /// </summary>
    private async Task CaptureCommandAsync(
        string outputPath,
        string command,
        IReadOnlyList<string> arguments,
        CancellationToken cancellationToken,
        TimeSpan? timeout = null,
        string? workingDirectory = null,
        bool sendNewLineToStandardInput = false)
    {
        CommandResult result;
        try
        {
            result = await RunCommandAsync(
                command,
                arguments,
                cancellationToken,
                timeout ?? TimeSpan.FromSeconds(30),
                workingDirectory,
                sendNewLineToStandardInput);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            result = new CommandResult(-3, string.Empty, exception.ToString());
            Record($"Could not execute {command}: {exception.Message}");
        }

        var content = new StringBuilder();
        content.AppendLine($"Command: {command} {string.Join(' ', arguments)}");
        content.AppendLine($"Exit code: {result.ExitCode}");
        content.AppendLine();
        content.Append(result.StandardOutput);

        if (!string.IsNullOrWhiteSpace(result.StandardError))
        {
            content.AppendLine();
            content.AppendLine("Standard error:");
            content.Append(result.StandardError);
        }

        // The output folder is created only at the point of writing, so a step that never reaches
        // this point leaves no folder of its own behind.
        Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
        await File.WriteAllTextAsync(outputPath, content.ToString(), cancellationToken);
    }

    /// <summary>
    /// Runs the command only when sourcePath exists as either a file or a directory; otherwise no
    /// report is written and MISSING SOURCE is logged. COLLECTED follows any run, including one
    /// that failed.
    /// </summary>
    private async Task CaptureCommandIfSourceExistsAsync(
        string requirement,
        string sourcePath,
        string outputPath,
        string command,
        IReadOnlyList<string> arguments,
        CancellationToken cancellationToken,
        TimeSpan? timeout = null,
        string? workingDirectory = null)
    {
        if (!File.Exists(sourcePath) && !Directory.Exists(sourcePath))
        {
            Record($"MISSING SOURCE {requirement}: {sourcePath}");
            return;
        }

        await CaptureCommandAsync(outputPath, command, arguments, cancellationToken, timeout, workingDirectory);
        Record($"COLLECTED {requirement}: {sourcePath}");
    }

    /// <summary>
    /// Starts an executable directly, without a shell, and returns its exit code and complete
    /// output. It returns -1 when the executable file is absent and -2 on timeout; Unix exit
    /// statuses lie in 0 to 255, so these values do not clash with a real exit code.
    /// </summary>
    private static async Task<CommandResult> RunCommandAsync(
        string command,
        IReadOnlyList<string> arguments,
        CancellationToken cancellationToken,
        TimeSpan timeout,
        string? workingDirectory = null,
        bool sendNewLineToStandardInput = false)
    {
        // Only an existing file path is accepted, with no PATH lookup, so callers pass absolute
        // paths.
        if (!File.Exists(command))
        {
            return new CommandResult(
                -1,
                string.Empty,
                "Command not found: " + command);
        }

        // Arguments go through ArgumentList one by one, so paths containing spaces, such as the
        // app bundle path, need no quoting.
        var startInfo = new ProcessStartInfo(command)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = sendNewLineToStandardInput,
            CreateNoWindow = true
        };

        // A blank or missing working directory is ignored instead of making Start fail.
        if (!string.IsNullOrWhiteSpace(workingDirectory) && Directory.Exists(workingDirectory))
        {
            startInfo.WorkingDirectory = workingDirectory;
        }

        foreach (string argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        using var process = new Process { StartInfo = startInfo };
        process.Start();
        if (sendNewLineToStandardInput)
        {
            try
            {
                await process.StandardInput.WriteLineAsync();
                process.StandardInput.Close();
            }
            catch
            {
                // The diagnostic helper may exit or echoid may finish before
                // this receives the confirmation line.
            }
        }
        // Both streams are read at the same time, and the reads start before the wait, so a child
        // that fills one pipe buffer cannot block while the other pipe is unread.
        Task<string> standardOutputTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
        Task<string> standardErrorTask = process.StandardError.ReadToEndAsync(cancellationToken);

        // The linked source lets both the timeout and the caller's token cancel the wait, and the
        // filter below tells them apart. For example, with a 30-second timeout and no cancel from
        // the caller, the wait throws after 30 s, the filter is true, and the -2 path runs.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        try
        {
            await process.WaitForExitAsync(timeoutSource.Token);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // Killing the whole process tree also ends any child processes, so the pending
                // reads below can complete.
                process.Kill(entireProcessTree: true);
            }
            catch
            {
                // The process may have exited concurrently with the timeout.
            }

            // Output written before the kill is kept in the timed-out result.
            string timedOutOutput = await standardOutputTask;
            string timedOutError = await standardErrorTask;
            return new CommandResult(
                -2,
                timedOutOutput,
                $"Command timed out after {timeout.TotalSeconds:0} seconds.{Environment.NewLine}{timedOutError}");
        }
        catch (OperationCanceledException)
        {
            // The caller's cancel ends the tool too, so it does not run on after the package run.
            try
            {
                process.Kill(entireProcessTree: true);
            }
            catch
            {
                // The process may have exited concurrently with the cancel.
            }

            throw;
        }

        // ExitCode is read only after the wait completed, when the process is known to have
        // exited.
        int exitCode = process.ExitCode;
        string output = await standardOutputTask;
        string error = await standardErrorTask;
        return new CommandResult(exitCode, output, error);
    }

    /// <summary>
    /// Recursively copies a folder with relative paths kept, skipping single files over 25 MiB and
    /// stopping at 2000 copied files or once 150 MiB have been copied. For example, after the
    /// 2000th copy the next iteration logs the limit and returns, leaving the remaining files
    /// uncopied. A missing source is skipped without a log line.
    /// </summary>
    private void CopyDirectoryWithLimits(string source, string destination)
    {
        if (!Directory.Exists(source))
        {
            return;
        }

        long copiedSize = 0;
        int copiedFiles = 0;
        foreach (string sourceFile in SafeEnumerateFiles(source))
        {
            if (copiedFiles >= MaxCopiedFilesPerDirectory || copiedSize >= MaxCopiedDirectorySize)
            {
                Record("Copy limit reached for directory: " + source);
                return;
            }

            // Per-file errors, such as a file vanishing between enumeration and reading its
            // length, are logged and the loop continues.
            try
            {
                var info = new FileInfo(sourceFile);
                if (info.Length > MaxCopiedFileSize)
                {
                    Record($"Skipped large file ({info.Length} bytes): {sourceFile}");
                    continue;
                }

                string relativePath = Path.GetRelativePath(source, sourceFile);
                string destinationFile = Path.Combine(destination, relativePath);
                if (CopyFileIfEligible(sourceFile, destinationFile))
                {
                    copiedSize += info.Length;
                    copiedFiles++;
                }
            }
            catch (Exception exception)
            {
                Record("Could not inspect or copy " + sourceFile + ": " + exception.Message);
            }
        }
    }

    /// <summary>
    /// Returns true only when the file was copied, and false when it is absent, larger than 25 MiB
    /// or the copy failed; it never throws, creates destination folders as needed and overwrites an
    /// existing destination.
    /// </summary>
    private bool CopyFileIfEligible(string source, string destination)
    {
        try
        {
            if (!File.Exists(source))
            {
                return false;
            }

            var info = new FileInfo(source);
            if (info.Length > MaxCopiedFileSize)
            {
                Record($"Skipped large file ({info.Length} bytes): {source}");
                return false;
            }

            string? directory = Path.GetDirectoryName(destination);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            File.Copy(source, destination, overwrite: true);
            return true;
        }
        catch (Exception exception)
        {
            Record("Could not copy " + source + ": " + exception.Message);
            return false;
        }
    }

    /// <summary>
    /// Copies one required file and logs MISSING, FOUND or ERROR; an oversize file gets a skip line
    /// from CopyFileIfEligible followed by ERROR.
    /// </summary>
    private bool CollectFile(string requirement, string source, string destination)
    {
        if (!File.Exists(source))
        {
            Record($"MISSING {requirement}: {source}");
            return false;
        }

        if (CopyFileIfEligible(source, destination))
        {
            Record($"FOUND {requirement}: {source}");
            return true;
        }

        Record($"ERROR {requirement}: could not copy {source}");
        return false;
    }

    /// <summary>
    /// Walks the candidates in order, with duplicates removed case-insensitively, and stops at the
    /// first one that copies; each missing or failing candidate gets its own log line. The final
    /// MISSING line is reached only when no candidate was copied, including when the list is empty.
    /// </summary>
    private void CopyFirstExistingSourceFile(
        string requirement,
        IEnumerable<string> sources,
        string destination)
    {
        foreach (string source in sources.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!File.Exists(source))
            {
                Record($"MISSING {requirement}: {source}");
                continue;
            }

            if (CopyFileIfEligible(source, destination))
            {
                Record($"FOUND {requirement}: {source}");
                return;
            }

            Record($"ERROR {requirement}: could not copy {source}");
        }

        Record($"MISSING {requirement}: no matching source files were found.");
    }

    /// <summary>
    /// Every progress line goes to the application log under the PS TechInfo source.
    /// </summary>
    private static void Record(string message)
    {
        ApplicationLogService.Write("PS TechInfo", message);
    }

    /// <summary>
    /// Copies the top-level files of the TechInfo log folder into the package root under names from
    /// ToDailyLogName; copy failures are logged by CopyFileIfEligible and otherwise ignored.
    /// </summary>
    private void CopyTechInfoActionLogs()
    {
        foreach (string sourceFile in SafeEnumerateFiles(MacPaths.TechInfoLogsDirectory, recurse: false))
        {
            string originalName = Path.GetFileName(sourceFile);
            CopyFileIfEligible(
                sourceFile,
                Path.Combine(packageRoot, ToDailyLogName(originalName)));
        }
    }

    /// <summary>
    /// Strips an optional application- prefix and, when the rest begins with eight ASCII digits,
    /// inserts dashes after the fourth and sixth. For example, application-12345678_1.log becomes
    /// 1234-56-78_1.log; a name without eight leading digits is returned unchanged, prefix
    /// included.
    /// </summary>
    private static string ToDailyLogName(string fileName)
    {
        string name = Path.GetFileNameWithoutExtension(fileName);
        if (name.StartsWith("application-", StringComparison.OrdinalIgnoreCase))
        {
            name = name["application-".Length..];
        }

        if (name.Length < 8 || !name[..8].All(char.IsAsciiDigit))
        {
            return fileName;
        }

        return $"{name[..4]}-{name[4..6]}-{name[6..8]}{name[8..]}{Path.GetExtension(fileName)}";
    }

    /// <summary>
    /// Works depth-first: children are pruned before their parent is tested, so a chain of nested
    /// empty folders disappears in one call. The listing is materialized with ToList so deletions
    /// do not disturb the enumeration, and the root itself is never deleted.
    /// </summary>
    private static void RemoveEmptyDirectories(string root)
    {
        foreach (string directory in SafeEnumerateDirectories(root).ToList())
        {
            RemoveEmptyDirectories(directory);
            try
            {
                if (!Directory.EnumerateFileSystemEntries(directory).Any())
                {
                    Directory.Delete(directory);
                }
            }
            catch
            {
                // If an entry disappears during traversal, the archive can still
                // be created from the files that were already copied.
            }
        }
    }

    /// <summary>
    /// Returns file paths lazily; inaccessible entries are skipped, and symbolic links, reported as
    /// reparse points, are neither returned nor followed, which keeps recursion out of link loops.
    /// An exception while setting up the enumeration gives an empty sequence.
    /// </summary>
    private static IEnumerable<string> SafeEnumerateFiles(string path, bool recurse = true)
    {
        try
        {
            return Directory.EnumerateFiles(path, "*", new EnumerationOptions
            {
                RecurseSubdirectories = recurse,
                IgnoreInaccessible = true,
                AttributesToSkip = FileAttributes.ReparsePoint
            });
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Lists immediate subfolders only; an exception while setting up the listing gives an empty
    /// sequence, which ends that branch of the recursion in RemoveEmptyDirectories.
    /// </summary>
    private static IEnumerable<string> SafeEnumerateDirectories(string path)
    {
        try
        {
            return Directory.EnumerateDirectories(path);
        }
        catch
        {
            return [];
        }
    }

    private static string SanitizeName(string value)
    {
        foreach (char invalid in Path.GetInvalidFileNameChars())
        {
            value = value.Replace(invalid, '_');
        }

        return string.IsNullOrWhiteSpace(value) ? "Unknown" : value.Trim();
    }

    /// <summary>
    /// Picks the product root in this order: a root found by walking up from the Statistics path
    /// recorded in the installation store, then the fixed root, then the greatest child of the
    /// product folder by name, for example 12 over 11. It always returns a path and falls back to
    /// the fixed root even when that does not exist.
    /// </summary>
    private static string ResolveImagoRoot()
    {
        string? discovered = new InstallationStore()
            .FindComponent("PS Imago Pro", "IBM SPSS Statistics")
            ?.Path;
        if (!string.IsNullOrWhiteSpace(discovered))
        {
            string? inferredRoot = TryResolveImagoRootFromStatisticsPath(discovered);
            if (!string.IsNullOrWhiteSpace(inferredRoot) && Directory.Exists(inferredRoot))
            {
                return inferredRoot;
            }
        }

        if (Directory.Exists(Imago11Root))
        {
            return Imago11Root;
        }

        const string imagoProRoot = "/Applications/RalriNex/PS IMAGO PRO";
        if (!Directory.Exists(imagoProRoot))
        {
            return Imago11Root;
        }

        try
        {
            return Directory.EnumerateDirectories(imagoProRoot)
                .OrderByDescending(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault()
                ?? Imago11Root;
        }
        catch
        {
            return Imago11Root;
        }
    }

    /// <summary>
    /// Returns the first existing bundle among the recorded path and several fixed layouts, tried
    /// in array order; if none exists it returns the default location under imagoRoot, so later
    /// checks log that location as missing.
    /// </summary>
    private static string ResolveStatisticsApp(string imagoRoot)
    {
        string? discovered = new InstallationStore()
            .FindComponent("PS Imago Pro", "IBM SPSS Statistics")
            ?.Path;
        string fallback = Path.Combine(imagoRoot, StatisticsRelativePath);
        return new[]
        {
            discovered ?? string.Empty,
            fallback,
            Path.Combine(imagoRoot, "IBM SPSS Statistics", "Statistics.app"),
            Path.Combine(imagoRoot, "IBM SPSS Statistics.app"),
            "/Applications/IBM SPSS Statistics/IBM SPSS Statistics.app",
            "/Applications/IBM SPSS Statistics/Statistics.app",
            "/Applications/IBM SPSS Statistics.app"
        }.FirstOrDefault(Directory.Exists)
            ?? fallback;
    }

    /// <summary>
    /// Walks up from an existing directory to the first ancestor named 11 whose parent has the
    /// product folder name; for example &lt;product folder&gt;/11/A/B.app resolves to &lt;product
    /// folder&gt;/11. Returns null when the path is not an existing directory or no ancestor
    /// matches.
    /// </summary>
    private static string? TryResolveImagoRootFromStatisticsPath(
        string statisticsPath)
    {
        DirectoryInfo? directory = Directory.Exists(statisticsPath)
            ? new DirectoryInfo(statisticsPath)
            : null;

        while (directory is not null)
        {
            if (string.Equals(directory.Name, "11", StringComparison.OrdinalIgnoreCase)
                && string.Equals(
                    directory.Parent?.Name,
                    "PS IMAGO PRO",
                    StringComparison.OrdinalIgnoreCase))
            {
                return directory.FullName;
            }

            directory = directory.Parent;
        }

        return null;
    }

    /// <summary>
    /// Tries the fixed folder under imagoRoot first, then a Resources/Activation folder beside the
    /// bundle, then two folders inside the bundle; blank candidates are dropped, and the fixed
    /// folder is returned when none exists.
    /// </summary>
    private static string ResolveActivationDirectory(string imagoRoot, string statisticsApp)
    {
        string fallback = Path.Combine(imagoRoot, ActivationRelativePath);
        string? bundleResources = Directory.GetParent(statisticsApp)?.FullName;
        return new[]
        {
            fallback,
            bundleResources is null
                ? string.Empty
                : Path.Combine(bundleResources, "Resources", "Activation"),
            Path.Combine(statisticsApp, "Contents", "Resources", "Activation"),
            Path.Combine(statisticsApp, "Resources", "Activation")
        }.Where(path => !string.IsNullOrWhiteSpace(path)).FirstOrDefault(Directory.Exists)
            ?? fallback;
    }

    /// <summary>
    /// Accepts only .txt and .plist files, ignoring case, whose name contains the vendor name or
    /// starts with the reverse-domain prefix; a .log file never qualifies, whatever its name.
    /// </summary>
    private static bool IsRalriNexInformationFile(string path)
    {
        string name = Path.GetFileName(path);
        string extension = Path.GetExtension(path);
        if (!extension.Equals(".txt", StringComparison.OrdinalIgnoreCase)
            && !extension.Equals(".plist", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return name.Contains(
            "RalriNex",
            StringComparison.OrdinalIgnoreCase)
            || name.Contains(
                "RalriNex",
                StringComparison.OrdinalIgnoreCase)
            || name.StartsWith(
                "pl.ralrinex.",
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the first candidate, in the given order, that exists as a file; a directory with a
    /// matching name does not count, and null comes back when nothing matches.
    /// </summary>
    private static string? FindFirstExistingFile(params string[] candidates)
    {
        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Proves write access by creating a uniquely named hidden file. Any failure is rethrown as
    /// UnauthorizedAccessException carrying the localized message, the directory and the original
    /// error, and removal of the probe is attempted in every case.
    /// </summary>
    private static void EnsureDirectoryIsWritable(
        string directory,
        string writeAccessDeniedMessage)
    {
        string probe = Path.Combine(
            directory,
            $".ps-techinfo-write-test-{Guid.NewGuid():N}");
        try
        {
            File.WriteAllText(probe, string.Empty);
        }
        catch (Exception exception)
        {
            throw new UnauthorizedAccessException(
                writeAccessDeniedMessage + ": " + directory,
                exception);
        }
        finally
        {
            try
            {
                File.Delete(probe);
            }
            catch
            {
                // If deletion fails, the write operation above already verified access.
            }
        }
    }

    /// <summary>
    /// Deletes recursively; a blank or absent path does nothing.
    /// </summary>
    private static void TryDeleteDirectory(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
        {
            return;
        }

        try
        {
            Directory.Delete(path, recursive: true);
        }
        catch
        {
            // The ZIP is the source of truth; cleanup failure does not make the
            // completed archive invalid.
        }
    }

    /// <summary>
    /// Outcome of one external command; besides real exit codes, ExitCode holds -1 for an absent
    /// executable, -2 for a timeout and -3 for a failure to run.
    /// </summary>
    private sealed record CommandResult(
        int ExitCode,
        string StandardOutput,
        string StandardError);

    /// <summary>
    /// User-facing texts for one language; PackageCreated builds the completion message from the
    /// zip path.
    /// </summary>
    private sealed record DiagnosticsMessages(
        string PreparingDirectory,
        string GatheringImagoFiles,
        string GatheringSystemInformation,
        string GatheringStatisticsInformation,
        string DetectingProducts,
        string GatheringConfigurationAndLicenses,
        string CopyingLogs,
        string GatheringProductConfiguration,
        string CreatingArchive,
        string WriteAccessDenied,
        Func<string, string> PackageCreated)
    {
        /// <summary>
        /// Only the exact code "pl" selects Polish; any other value, including an unknown code,
        /// gets English.
        /// </summary>
        public static DiagnosticsMessages For(string language) => language switch
        {
            "pl" => new(
                "Przygotowywanie katalogu diagnostycznego...",
                "Trwa pobieranie plików PS IMAGO PRO 11...",
                "Trwa pobieranie informacji o systemie...",
                "Trwa pobieranie informacji o IBM SPSS Statistics...",
                "Trwa pobieranie informacji o produktach RalriNex i IBM...",
                "Zbieranie konfiguracji i informacji licencyjnych...",
                "Kopiowanie logów aplikacji...",
                "Zbieranie istotnych konfiguracji produktów...",
                "Trwa pakowanie plików do archiwum PS_LOG.zip...",
                "Brak wystarczających uprawnień do zapisu w wybranym folderze",
                path => "Wykonano! Utworzono paczkę: " + path),
            _ => new(
                "Preparing the diagnostic directory...",
                "Gathering PS IMAGO PRO 11 files...",
                "Gathering system information...",
                "Gathering IBM SPSS Statistics information...",
                "Gathering information about RalriNex and IBM products...",
                "Gathering configuration and license information...",
                "Copying application logs...",
                "Gathering relevant product configuration...",
                "Exporting files to the PS_LOG.zip archive...",
                "You do not have sufficient permissions to write to the selected folder",
                path => "Complete! Package created: " + path)
        };
    }
}
