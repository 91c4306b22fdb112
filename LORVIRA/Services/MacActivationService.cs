/*
 * Locates the installed suite and its statistics app, decodes and validates activation codes
 * against the installation record, and runs the vendor's command-line tools through
 * RunProcessAsync with a time limit per tool. The tools are the license activator, the
 * locking-code reader and the license decoder. Every public entry point resolves paths in the same
 * order: ResolveImagoRoot, then ResolveStatisticsApp from that root, then
 * ResolveActivationDirectory from both, and FindExecutable searches the results. ActivateAsync
 * handles each distinct code, builds a localized summary, writes a masked transcript holding fresh
 * license status and the locking code, and stores only the first successful code in the local
 * license record. No state is kept between calls, because every store and service object is
 * created when it is needed.
 */
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using LORVIRA.Localization;
using BRIRIBEX.Models;
using BRIRIBEX.Services;

namespace LORVIRA.Services;

/// <summary>
/// Holds only constants, so any instance behaves like any other and the public methods can be
/// called in any order.
/// </summary>
public sealed class MacActivationService
{
    /// <summary>
    /// Fallback suite root, used when neither the installation record nor a scan of the parent
    /// folder yields an existing directory; TryResolveImagoRootFromStatisticsPath looks for the
    /// same final two folder names.
    /// </summary>
    private const string ImagoRoot = "/Applications/RalriNex/PS IMAGO PRO/11";
    /// <summary>
    /// Relative to the suite root; ResolveStatisticsApp also returns this combined path when no
    /// candidate exists, so callers can receive a path that is not on disk.
    /// </summary>
    private const string StatisticsAppRelativePath =
        "IBM SPSS Statistics/IBM SPSS Statistics.app";
    /// <summary>
    /// Relative to the suite root; it is both the first candidate in ResolveActivationDirectory and
    /// its fallback when no candidate exists.
    /// </summary>
    private const string ActivationRelativePath =
        "IBM SPSS Statistics/Resources/Activation";

    /// <summary>
    /// Builds a localized plain-text status report: a heading with the suite name and version, then
    /// one line for the stored suite license and one for the server configuration file, or a single
    /// 'none found' line when neither exists. Detailed diagnostics, including the license decoder's
    /// output, go to the application log and not into the returned text.
    /// </summary>
    public async Task<string> GetLicenseInformationAsync(
        string language,
        CancellationToken cancellationToken = default)
    {
        var imagoRoot = ResolveImagoRoot();
        var statistics = ResolveStatisticsApp(imagoRoot);
        var activationDirectory = ResolveActivationDirectory(
            imagoRoot,
            statistics);
        var builder = new System.Text.StringBuilder();

        // The installation counts as absent only when all three resolved paths are missing; the
        // resolvers fall back to default paths, so existence has to be checked here.
        if (!Directory.Exists(imagoRoot)
            && !Directory.Exists(statistics)
            && !Directory.Exists(activationDirectory))
        {
            return Text("NoInstalledProducts", language);
        }

        var solutionName = FormatSolutionName();
        builder.AppendLine(Format(
            "ActiveLicensesFor",
            language,
            solutionName));
        builder.AppendLine("----------------------------------------------------------");

        // Whether the lservrc file exists in the activation directory is the only evidence used
        // for the configuration line; its contents are not read.
        var lservrcPath = Path.Combine(activationDirectory, "lservrc");
        // Only the first license returned is reported.
        var ralriNexLicense = new LicenseService()
            .GetImagoLicenses()
            .FirstOrDefault();
        var hasIbmConfiguration = File.Exists(lservrcPath);

        // The null-safe comparison means that a missing license and one without a license file
        // both skip this line and both count toward the 'none found' case below.
        if (ralriNexLicense?.HasLicenseFile == true)
        {
            builder.AppendLine(
                $"  {solutionName}: "
                + FormatLicenseStatus(ralriNexLicense, language));
        }

        if (hasIbmConfiguration)
        {
            builder.AppendLine(
                "  IBM SPSS Statistics: "
                + Text("IbmLicenseFound", language));
        }

        if (ralriNexLicense?.HasLicenseFile != true && !hasIbmConfiguration)
        {
            builder.AppendLine(
                $"  {Text("NoLicensesFound", language)}");
        }

        // Awaited after the report is built; the method catches its own errors, so a decoder
        // failure cannot change the returned text.
        await LogDetailedLicenseDiagnosticsAsync(
            statistics,
            activationDirectory,
            ralriNexLicense,
            cancellationToken);

        // Trim removes the final newline added by the last AppendLine.
        return builder.ToString().Trim();
    }


    /// <summary>
    /// Writes one multi-line entry to the application log with the resolved paths, the stored
    /// license and the decoder output. Every exception, including cancellation of the token, is
    /// caught and logged, so callers never see a failure from this step.
    /// </summary>
    private async Task LogDetailedLicenseDiagnosticsAsync(
        string statisticsApp,
        string activationDirectory,
        LicenseInfo ralriNexLicense,
        CancellationToken cancellationToken)
    {
        try
        {
            var builder = new System.Text.StringBuilder();
            builder.AppendLine("Detailed license diagnostics");
            builder.AppendLine($"Statistics app: {statisticsApp}");
            builder.AppendLine($"Activation directory: {activationDirectory}");
            builder.AppendLine(
                $"RalriNex license source: {ralriNexLicense?.Source}");
            builder.AppendLine(
                $"RalriNex license status: "
                + $"{ralriNexLicense?.DisplayStatus}");

            var configurationPath = Path.Combine(activationDirectory, "lservrc");
            builder.AppendLine(
                $"lservrc: {(File.Exists(configurationPath) ? configurationPath : "not found")}");

            // Within each searched directory the 64-bit decoder name is tried first;
            // FindExecutable describes the search order.
            var decoder = FindExecutable(
                activationDirectory,
                statisticsApp,
                "lsdecode64",
                "lsdecode");

            if (decoder is not null)
            {
                builder.AppendLine($"lsdecode: {decoder}");
                // Runs with no arguments from the decoder's own folder and a 30-second limit; on
                // timeout the result has exit code -2 and a timeout message in its error text,
                // which is logged like normal output.
                var result = await RunProcessAsync(
                    decoder,
                    Array.Empty<string>(),
                    Path.GetDirectoryName(decoder),
                    cancellationToken,
                    TimeSpan.FromSeconds(30));
                // No substitutions are passed, so this only trims the combined stdout and stderr.
                builder.AppendLine(SanitizeOutput(
                    result.CombinedOutput,
                    Array.Empty<(string Value, string Replacement)>()));
            }
            else
            {
                builder.AppendLine("lsdecode: not found");
            }

            ApplicationLogService.Write(
                "PS Activator",
                builder.ToString().Trim());
        }
        catch (Exception exception)
        {
            ApplicationLogService.Write(
                "PS Activator",
                "Could not collect detailed license diagnostics.",
                exception);
        }
    }

    /// <summary>
    /// Returns the machine's locking code by running the echoid tool and parsing its output. When
    /// the tool is missing or cannot be run, it returns the localized 'unavailable' text instead of
    /// throwing, so callers cannot assume the return value is always a code.
    /// </summary>
    public async Task<string> GetHardwareIdAsync(
        string language,
        CancellationToken cancellationToken = default)
    {
        var imagoRoot = ResolveImagoRoot();
        var statistics = ResolveStatisticsApp(imagoRoot);
        var activationDirectory = ResolveActivationDirectory(
            imagoRoot,
            statistics);
        var echoId = FindExecutable(
            activationDirectory,
            statistics,
            "echoid64",
            "echoid");

        if (echoId == null)
        {
            return Text("HardwareIdUnavailable", language);
        }

        ApplicationLogService.Write(
            "PS Activator",
            "Resolving hardware id using echoid at: " + echoId);

        ProcessResult result;
        string[] lines;
        string hardwareId;

        try
        {
            // Sends one newline and then closes standard input, so a tool that waits for input can
            // proceed; the limit is 15 seconds. The token also cancels the output reads inside
            // RunProcessAsync, and any resulting exception is caught below like other failures.
            result = await RunProcessAsync(
                       echoId,
                       Array.Empty<string>(),
                       Path.GetDirectoryName(echoId),
                       cancellationToken,
                       TimeSpan.FromSeconds(15),
                       sendNewLineToStandardInput: true);
        }
        catch (System.Exception exception)
        {
            ApplicationLogService.Write(
                "PS Activator",
                "Could not execute echoid.",
                exception);

            return Text("HardwareIdUnavailable", language);
        }

        // The raw output is logged before parsing, so a format the patterns miss can still be
        // diagnosed.
        ApplicationLogService.Write(
            "PS Activator",
            "echoid raw stdout:" + Environment.NewLine + result.StandardOutput);

        // Splits on both Windows and Unix line endings and drops empty lines, so each element is a
        // single line for the anchored patterns.
        lines = result.StandardOutput.Split(
            new[] { "\r\n", "\n" },
            StringSplitOptions.RemoveEmptyEntries);

        // An old-style locking code line is preferred over any other numbered locking code line.
        // For example, with the lines 'Locking Code 1: AAAA' and 'Locking Code 1 (Old Style):
        // BBBB' the result is 'BBBB', even though that line comes second.
        hardwareId =
            MatchLockingCode(
                lines,
                @"^\s*Locking Code\s+\d+\s*\(Old Style\)\s*:\s*(.+?)\s*$")
            ?? MatchLockingCode(
                lines,
                @"^\s*Locking Code\s+\d+\s*:\s*(.+?)\s*$");

        if (!string.IsNullOrWhiteSpace(hardwareId))
        {
            return hardwareId;
        }

        // When no line matches, the whole trimmed output is returned as the identifier, so an
        // unexpected format still reaches the user and the transcript.
        return string.IsNullOrWhiteSpace(result.StandardOutput)
            ? Text("HardwareIdUnavailable", language)
            : result.StandardOutput.Trim();
    }

    /// <summary>
    /// Applies the pattern to each line in order, ignoring case, and returns the trimmed capture
    /// group 1 of the first matching line, or null when no line matches. Because Select is lazy,
    /// matching stops at the first success.
    /// </summary>
    private static string? MatchLockingCode(
        IEnumerable<string> lines,
        string pattern)
    {
        var match = lines
            .Select(line => Regex.Match(
                line,
                pattern,
                RegexOptions.IgnoreCase))
            .FirstOrDefault(match => match.Success);

        return match?.Groups[1].Value.Trim();
    }

    /// <summary>
    /// Activates each distinct code in turn and returns one combined result. Succeeded is true only
    /// if every code passed validation and activation and, when some code succeeded, the local
    /// license record was saved. The token is checked before each code; cancellation while the tool
    /// runs is caught like any other failure of that code, and the loop continues.
    /// </summary>
    public async Task<ActivationResult> ActivateAsync(
        IReadOnlyCollection<string> inputCodes,
        LORVIRA.Models.ProxySettings proxy,
        string language,
        CancellationToken cancellationToken = default)
    {
        // Trims, drops blanks and removes duplicates while ignoring case, keeping the first
        // spelling; for example [' ab ', 'AB', ''] becomes ['ab'].
        var codes = inputCodes
            .Select(code => code.Trim())
            .Where(code => !string.IsNullOrWhiteSpace(code))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // A list that is empty after cleaning returns before any path lookup, tool run or
        // transcript.
        if (codes.Count == 0)
        {
            return new ActivationResult(
                false,
                Text("NoCode", language));
        }

        var imagoRoot = ResolveImagoRoot();
        var statistics = ResolveStatisticsApp(imagoRoot);
        var activationDirectory = ResolveActivationDirectory(
            imagoRoot,
            statistics);
        // Looked up before the app check but used only after it, so the app-missing message takes
        // precedence when both are absent.
        var licenseActivator = FindExecutable(
            activationDirectory,
            statistics,
            "licenseactivator64",
            "licenseactivator");

        // Neither of the early failures below writes a transcript file.
        if (!Directory.Exists(statistics))
        {
            var warning = Text("StatisticsNotFound", language);
            ApplicationLogService.Warning(warning);
            return new ActivationResult(
                false,
                warning);
        }

        if (licenseActivator == null)
        {
            var warning = Format(
                "ActivatorNotFound",
                language,
                activationDirectory);
            ApplicationLogService.Warning(warning);
            return new ActivationResult(false, warning);
        }

        ApplicationLogService.Write(
            "PS Activator",
            $"Activation started. Code count: {codes.Count}. Tool: {licenseActivator}");

        // Collects the user-facing text for all codes; a trimmed copy goes into the transcript
        // before any persistence error is appended.
        var summary = new System.Text.StringBuilder();
        var allSucceeded = true;
        var index = 0;
        // Only the first successful code is persisted; the first decoded code, valid or not, is
        // the transcript's fallback for naming the solution.
        DecodedActivationCode? firstSuccessfulCode = null;
        DecodedActivationCode? firstDecodedCode = null;

        foreach (var inputCode in codes)
        {
            cancellationToken.ThrowIfCancellationRequested();

            index++;
            var decodedCode = DecodeActivationCode(inputCode);
            // Recorded even when decoding failed, in which case its CodeInformation is null.
            firstDecodedCode ??= decodedCode;
            // Validation runs before the tool, so expired, mismatched or undecodable codes never
            // reach the vendor activator.
            var validationError = ValidateActivationCode(
                decodedCode.CodeInformation,
                language);

            if (!string.IsNullOrWhiteSpace(validationError))
            {
                allSucceeded = false;
                AppendPerCodeHeader(summary, decodedCode.CodeInformation, index, language);
                summary.AppendLine(validationError);
                summary.AppendLine(Text("AuthorizationFailed", language));
                summary.AppendLine();
                ApplicationLogService.Warning(
                    $"Activation code {index}/{codes.Count} rejected before IBM activation: {validationError}");
                continue;
            }

            AppendPerCodeHeader(summary, decodedCode.CodeInformation, index, language);
            summary.AppendLine();

            // Network codes count as successful without running the tool; only the local record is
            // written for them later, and only if one is the first success.
            if (NormalizeLicenseTypeForComparison(
                    decodedCode.CodeInformation?.Type) == "Network")
            {
                summary.AppendLine(
                    FormatActivationSucceeded(
                        decodedCode.CodeInformation,
                        language));
                summary.AppendLine();
                firstSuccessfulCode ??= decodedCode;
                ApplicationLogService.Information(
                    $"Activation code {index}/{codes.Count} is a network license. The IBM license activator was skipped; only the RalriNex license is stored.");
                continue;
            }

            // The decoded vendor code, not the user's input, is the first argument to the tool;
            // proxy settings follow as separate KEY=value arguments.
            var activationCode = decodedCode.IbmCode;

            var arguments = new List<string>
            {
                activationCode
            };

            AddProxyArguments(arguments, proxy);
            summary.AppendLine("Activate license for IBM SPSS Statistics");

            ProcessResult result;

            try
            {
                // Two-minute limit; a timeout returns exit code -2 instead of throwing and is then
                // judged by its output like any other run.
                result = await RunProcessAsync(
                    licenseActivator,
                    arguments,
                    Path.GetDirectoryName(licenseActivator),
                    cancellationToken,
                    TimeSpan.FromMinutes(2));
            }
            catch (Exception exception)
            {
                // Reached when the tool cannot be started or the caller cancels while it runs; the
                // code is marked as failed and the loop moves on.
                allSucceeded = false;
                summary.AppendLine(Text("AuthorizationFailed", language));
                summary.AppendLine(exception.Message);
                summary.AppendLine();
                ApplicationLogService.Write(
                    "PS Activator",
                    $"Activation code {index}/{codes.Count} could not be processed.",
                    exception);
                continue;
            }

            // In the output shown to the user, the decoded vendor code is replaced by the code's
            // own ralriNexCode, and the proxy password, which the tool received as an argument,
            // is masked.
            var substitutions = new List<(string Value, string Replacement)>();
            var ralriNexCode = decodedCode.CodeInformation?.RalriNexCode;
            if (!string.IsNullOrWhiteSpace(activationCode)
                && !string.IsNullOrWhiteSpace(ralriNexCode))
            {
                substitutions.Add((activationCode, ralriNexCode));
            }

            if (!string.IsNullOrWhiteSpace(proxy.Password))
            {
                substitutions.Add((proxy.Password, "[REDACTED]"));
            }

            var output = SanitizeOutput(result.CombinedOutput, substitutions);
            // Success is decided by IBMActivationCorrect from the unsanitized combined output, so
            // the substitutions cannot hide a success phrase.
            var codeSucceeded = IsSuccessful(
                result.ExitCode,
                result.CombinedOutput);
            // A single failure leaves the overall result false for the rest of the run.
            allSucceeded &= codeSucceeded;
            if (codeSucceeded)
            {
                firstSuccessfulCode ??= decodedCode;
            }
            summary.AppendLine(
                string.IsNullOrWhiteSpace(output)
                    ? Format(
                        "NoToolOutput",
                        language,
                        result.ExitCode)
                    : output);
            summary.AppendLine(
                codeSucceeded
                    ? FormatActivationSucceeded(
                        decodedCode.CodeInformation,
                        language)
                    : Text("AuthorizationFailed", language));
            summary.AppendLine();

            // The log entry uses the sanitized output, so the masked values stay out of the
            // application log as well.
            var diagnostic =
                $"Activation code {index}/{codes.Count} completed with exit code {result.ExitCode}. Success: {codeSucceeded}.{Environment.NewLine}{output}";
            if (codeSucceeded)
            {
                ApplicationLogService.Information(diagnostic);
            }
            else
            {
                ApplicationLogService.Warning(diagnostic);
            }
        }

        // The transcript is assembled and written before persistence, so a persistence error
        // appears in the returned summary but not in the saved file.
        var summaryText = summary.ToString().Trim();
        // Composing the transcript runs the status report, the decoder and the locking-code tool
        // again, so this step can take up to their time limits after the activations.
        var transcript = await ComposeActivationTranscriptAsync(
            summaryText,
            firstSuccessfulCode ?? firstDecodedCode,
            language,
            cancellationToken);
        // Only the proxy password is masked in the transcript; each code's output in the summary
        // was already sanitized.
        WriteActivationTranscript(transcript, proxy);

        if (firstSuccessfulCode != null)
        {
            // Only the first successful code is stored, even when several succeeded.
            var persistenceResult = PersistSuccessfulActivation(
                firstSuccessfulCode.InputCode,
                firstSuccessfulCode.CodeInformation);

            // A persistence failure turns the whole result into a failure and appends its message,
            // even though the activations themselves succeeded.
            if (!persistenceResult.Succeeded)
            {
                allSucceeded = false;
                summary.AppendLine(persistenceResult.Summary);
            }
        }

        // Reads the builder again so that any appended persistence message is included.
        return new ActivationResult(
            allSucceeded,
            summary.ToString().Trim());
    }

    /// <summary>
    /// Starts each code's block with a blank line, then a header, then a 58-dash rule. The header
    /// is built from the decoded fields when they are available, otherwise it is a numbered generic
    /// line. A missing solution name falls back to a fixed name, a missing configuration is left
    /// out and a missing version becomes an empty string.
    /// </summary>
    private static void AppendPerCodeHeader(
        System.Text.StringBuilder builder,
        ElleVan.Models.CodeInformation? code,
        int index,
        string language)
    {
        builder.AppendLine();

        // The detailed header needs the decoded code's own code string; without it the block is
        // numbered instead, for example code 3 gets the localized 'ActivatingCode' text formatted
        // with 3.
        if (code is not null
            && !string.IsNullOrWhiteSpace(code.RalriNexCode))
        {
            var solutionName = string.IsNullOrWhiteSpace(code.SolutionName)
                ? "PS IMAGO PRO"
                : code.SolutionName;
            var configuration = string.IsNullOrWhiteSpace(code.Configuration)
                ? null
                : code.Configuration;
            var version = string.IsNullOrWhiteSpace(code.SolutionVersion)
                ? string.Empty
                : code.SolutionVersion;

            var header = configuration is null
                ? $"Activate {code.DisplayCodeType} License for {solutionName} ver: {version} ({code.RalriNexCode}):"
                : $"Activate {code.DisplayCodeType} License for {solutionName} {configuration} ver: {version} ({code.RalriNexCode}):";

            builder.AppendLine(header);
        }
        else
        {
            builder.AppendLine(Format("ActivatingCode", language, index));
        }

        builder.AppendLine(new string('-', 58));
    }

    /// <summary>
    /// Builds the activation log text: a timestamp and caller line, then an XML-shaped block
    /// holding the current license report, the locking code, the installed solutions, the selected
    /// solution and the summary. Each of the three data sources is gathered separately and replaced
    /// by an empty value if it throws, so a transcript is always produced.
    /// </summary>
    private async Task<string> ComposeActivationTranscriptAsync(
        string summaryBody,
        DecodedActivationCode? selected,
        string language,
        CancellationToken cancellationToken)
    {
        string licenseInformation;
        try
        {
            // Runs after all activations, so the report shows the state the tools left behind.
            licenseInformation = await GetLicenseInformationAsync(language, cancellationToken);
        }
        catch (Exception exception)
        {
            ApplicationLogService.Write(
                "PS Activator",
                "Could not gather license information for transcript.",
                exception);
            licenseInformation = string.Empty;
        }

        string hardwareId;
        try
        {
            hardwareId = await GetHardwareIdAsync(language, cancellationToken);
        }
        catch (Exception exception)
        {
            ApplicationLogService.Write(
                "PS Activator",
                "Could not gather locking code for transcript.",
                exception);
            hardwareId = string.Empty;
        }

        InstallationFile manifest;
        try
        {
            manifest = new BRIRIBEX.Services.InstallationStore().Load();
        }
        catch (Exception exception)
        {
            ApplicationLogService.Write(
                "PS Activator",
                "Could not load installation manifest for transcript.",
                exception);
            manifest = new InstallationFile();
        }

        var transcript = new System.Text.StringBuilder();
        // Uses local time in day-first order, while the install dates below use year-first order.
        transcript.AppendLine($"Date: {DateTime.Now:dd-MM-yyyy HH:mm:ss}");
        transcript.AppendLine("Function: MacActivationService.ActivateAsync");

        transcript.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
        transcript.AppendLine("<MainWindowModel>");

        transcript.AppendLine("<LicenseInformation>");
        transcript.AppendLine(licenseInformation);
        transcript.AppendLine("</LicenseInformation>");

        // Holds the locking code, or the localized 'unavailable' text that GetHardwareIdAsync
        // returns in its place.
        transcript.AppendLine($"<UserID>   {hardwareId}</UserID>");

        transcript.AppendLine("<SolutionsList>");
        // One element per installed solution; a missing install date leaves that element empty.
        foreach (var solution in manifest.Solutions)
        {
            transcript.AppendLine("<Solution>");
            transcript.AppendLine($"<SolutionName>{solution.Name}</SolutionName>");
            transcript.AppendLine($"<Version>{solution.Version}</Version>");
            transcript.AppendLine($"<InstallDate>{solution.InstallDate?.ToString("yyyy-MM-ddTHH:mm:ss")}</InstallDate>");
            transcript.AppendLine("</Solution>");
        }
        transcript.AppendLine("</SolutionsList>");

        // The selected solution's name and version each come from the chosen code when set, else
        // from the first manifest entry, else a fixed name and an empty version. The install date
        // always comes from the first manifest entry.
        var firstSolution = manifest.Solutions.FirstOrDefault();
        var selectedSolutionName = selected?.CodeInformation?.SolutionName;
        var selectedSolutionVersion = selected?.CodeInformation?.SolutionVersion;

        if (string.IsNullOrWhiteSpace(selectedSolutionName))
        {
            selectedSolutionName = firstSolution?.Name ?? "PS IMAGO PRO";
        }
        if (string.IsNullOrWhiteSpace(selectedSolutionVersion))
        {
            selectedSolutionVersion = firstSolution?.Version ?? string.Empty;
        }

        transcript.AppendLine("<SelectedSolution>");
        transcript.AppendLine($"<SolutionName>{selectedSolutionName}</SolutionName>");
        transcript.AppendLine($"<Version>{selectedSolutionVersion}</Version>");
        transcript.AppendLine($"<InstallDate>{firstSolution?.InstallDate?.ToString("yyyy-MM-ddTHH:mm:ss")}</InstallDate>");
        transcript.AppendLine("</SelectedSolution>");

        transcript.AppendLine("<ShowLicenceInformationBusyIndicator>false</ShowLicenceInformationBusyIndicator>");

        transcript.AppendLine("<SummaryInformation>");
        transcript.AppendLine(summaryBody);
        transcript.AppendLine("</SummaryInformation>");

        transcript.AppendLine("</MainWindowModel>");

        return transcript.ToString();
    }

    /// <summary>
    /// Writes the local license record for the suite and then updates the activation date in the
    /// installation record. It returns success with the written path, or a failure result carrying
    /// the exception message. All exceptions are caught here, so ActivateAsync only ever receives a
    /// result.
    /// </summary>
    private static ActivationResult PersistSuccessfulActivation(
        string authorizationCode,
        ElleVan.Models.CodeInformation? codeInformation)
    {
        try
        {
            // A single timestamp is used for both the license file and the installation record, so
            // the two agree.
            var activationDate = DateTimeOffset.Now;
            var installationStore = new InstallationStore();
            var licenseStore = new LicenseStore();
            string licenseType;
            string databaseLicenseKey;

            if (codeInformation is not null)
            {
                // Any type other than network is stored as Single.
                licenseType = NormalizeLicenseTypeForStorage(
                    codeInformation.Type);
                // The stored key joins the product code, RandomString(8), the identification code,
                // RandomString(5) and the day count, then passes the whole string through Encrypt.
                databaseLicenseKey = ElleVan.Utils.StringManipulation.Encrypt(
                    $"{codeInformation.ProductCode}{ElleVan.Utils.StringManipulation.RandomString(8)}" +
                    $"{codeInformation.IdentifactionCode}{ElleVan.Utils.StringManipulation.RandomString(5)}" +
                    $"{codeInformation.DateDays}");
            }
            else
            {
                // Without decoded details, the license type is taken from the installed statistics
                // component, defaulting to Single, and the authorization code is stored trimmed,
                // without going through Encrypt.
                var existingSolution = installationStore.FindSolution("PS Imago Pro");
                var existingComponent = existingSolution?.Components
                    .FirstOrDefault(component => component.Name.Equals(
                        "IBM SPSS Statistics",
                        StringComparison.OrdinalIgnoreCase));
                licenseType = NormalizeLicenseTypeForStorage(
                    existingComponent?.LicenseType ?? "Single");
                databaseLicenseKey = authorizationCode.Trim();
            }

            var path = licenseStore.Write(new LicenseFile
            {
                SolutionName = "PS Imago Pro",
                LicenseType = licenseType,
                LicenseKey = databaseLicenseKey,
                ActivationDate = activationDate
            });

            // Read-back check: a write that cannot be read again becomes an IOException, so it is
            // reported as a persistence failure.
            if (licenseStore.Read("PS Imago Pro") is null)
            {
                throw new IOException(
                    $"license.dat was written to {path}, but it could not be read back.");
            }

            ApplicationLogService.Write(
                "PS Activator",
                "RalriNex license.dat updated: " + path);

            // Runs only after the read-back succeeded, so the activation date is not updated when
            // the license file cannot be read.
            installationStore.UpdateSolutionActivationDate(
                "PS Imago Pro",
                activationDate);

            return new ActivationResult(
                true,
                "RalriNex license.dat updated: " + path);
        }
        catch (Exception exception)
        {
            ApplicationLogService.Write(
                "PS Activator",
                "Could not persist activation result.",
                exception);

            // The message says authorization succeeded because ActivateAsync calls this method
            // only after a code was counted as successful.
            return new ActivationResult(
                false,
                "IBM authorization succeeded, but PS Activator could not save license.dat: "
                + exception.Message);
        }
    }

    /// <summary>
    /// Saves the transcript to a timestamped file in an Activation subfolder of the application's
    /// log directory, masking the proxy password first. Any failure is logged and swallowed, so it
    /// cannot affect the activation result.
    /// </summary>
    private static void WriteActivationTranscript(
        string transcript,
        LORVIRA.Models.ProxySettings proxy)
    {
        try
        {
            var substitutions = new List<(string Value, string Replacement)>();
            if (!string.IsNullOrWhiteSpace(proxy.Password))
            {
                substitutions.Add((proxy.Password, "[REDACTED]"));
            }

            var sanitized = SanitizeOutput(transcript, substitutions);
            var directory = Path.Combine(
                ApplicationLogService.GetLogDirectory("PS Activator"),
                "Activation");
            Directory.CreateDirectory(directory);

            // Files are named by local time to the second, so a run at 14:05:09 produces a name
            // ending in '-140509.log'.
            var fileName = $"{DateTime.Now:yyyy-MM-dd-HHmmss}.log";
            var path = Path.Combine(directory, fileName);
            File.WriteAllText(path, sanitized, System.Text.Encoding.UTF8);

            ApplicationLogService.Write(
                "PS Activator",
                "Activation transcript saved: " + path);
        }
        catch (Exception exception)
        {
            ApplicationLogService.Write(
                "PS Activator",
                "Could not save activation transcript.",
                exception);
        }
    }

    /// <summary>
    /// Installs a license-server file by copying a .uin file to License.UIN in the first
    /// license-server 'licenses' directory found, replacing any existing file. The work is
    /// synchronous and the returned task is already complete; cancellation is checked only at the
    /// start.
    /// </summary>
    public Task<ActivationResult> ActivateLicenseFileAsync(
        string sourcePath,
        string language,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (!File.Exists(sourcePath))
        {
            return Task.FromResult(new ActivationResult(
                false,
                Text("LicenseFileNotFound", language)));
        }

        // The extension check ignores case, so 'key.UIN' is accepted.
        if (!Path.GetExtension(sourcePath).Equals(
            ".uin",
            StringComparison.OrdinalIgnoreCase))
        {
            return Task.FromResult(new ActivationResult(
                false,
                Text("InvalidLicenseFile", language)));
        }

        // This lookup can walk whole folder trees; FindUnicomLicenseDirectory gives the order.
        var licenseDirectory = FindUnicomLicenseDirectory();

        if (licenseDirectory is null)
        {
            var warning = Text("UnicomServerNotFound", language);
            ApplicationLogService.Write(
                "PS Activator",
                warning);

            return Task.FromResult(new ActivationResult(false, warning));
        }

        var destinationPath = Path.Combine(licenseDirectory, "License.UIN");

        try
        {
            // Overwriting is allowed, so installing again replaces the previous file; copy errors
            // such as missing permission are returned as a failed result and not thrown.
            File.Copy(sourcePath, destinationPath, overwrite: true);

            var message = Format(
                "LicenseFileInstalled",
                language,
                destinationPath);

            ApplicationLogService.Write(
                "PS Activator",
                "UIN license file installed: " + destinationPath);

            return Task.FromResult(new ActivationResult(true, message));
        }
        catch (Exception exception)
        {
            ApplicationLogService.Write(
                "PS Activator",
                "Could not install UIN license file in "
                + licenseDirectory
                + ".",
                exception);

            return Task.FromResult(new ActivationResult(
                false,
                Format(
                    "LicenseFileInstallFailed",
                    language,
                    exception.Message)));
        }
    }

    /// <summary>
    /// Tests connectivity by having curl send a HEAD request that follows redirects, with curl's
    /// own 15-second limit inside a 20-second process limit. Only exit code 0 counts as success. No
    /// --fail option is passed, so curl exits with 0 for any HTTP status it receives, and a timeout
    /// yields -2 from RunProcessAsync. An exception from starting curl is not caught here.
    /// </summary>
    public async Task<bool> TestProxyAsync(
        LORVIRA.Models.ProxySettings proxy,
        CancellationToken cancellationToken = default)
    {
        var arguments = new List<string>
        {
            "--silent",
            "--show-error",
            "--head",
            "--location",
            "--max-time",
            "15"
        };

        // The proxy is always addressed over http with its host and port; credentials are added as
        // user:password only when UseCredentials is set.
        if (proxy.IsConfigured)
        {
            arguments.Add("--proxy");
            arguments.Add($"http://{proxy.Address}:{proxy.Port}");

            if (proxy.UseCredentials)
            {
                arguments.Add("--proxy-user");
                arguments.Add($"{proxy.UserName}:{proxy.Password}");
            }
        }

        arguments.Add("http://lm.spss.com/");

        var result = await RunProcessAsync(
            "/usr/bin/curl",
            arguments,
            null,
            cancellationToken,
            TimeSpan.FromSeconds(20));

        return result.ExitCode == 0;
    }

    /// <summary>
    /// Turns a user code into the vendor code plus decoded details. A code counts as decoded only
    /// when the parser returns an object with CodeOk set and a non-blank vendor license code. In
    /// every other case, including a parser exception, the result has an empty vendor code and null
    /// details, which ValidateActivationCode reports as an invalid code.
    /// </summary>
    private static DecodedActivationCode DecodeActivationCode(string inputCode)
    {
        try
        {
            var decoded = ElleVan.Utils.CodeParser.Decode(inputCode);

            if (decoded is not null
                && decoded.CodeOk
                && !string.IsNullOrWhiteSpace(decoded.SPSSLicenseCode))
            {
                return new DecodedActivationCode(
                    inputCode,
                    decoded.SPSSLicenseCode.Trim(),
                    decoded);
            }
        }
        catch (Exception exception)
        {
            // Logs only the code's length, so the code itself stays out of the log.
            ApplicationLogService.Write(
                "PS Activator",
                $"The activation code could not be decoded as a RalriNex code (length={inputCode?.Length ?? 0}).",
                exception);
        }

        return new DecodedActivationCode(
            inputCode ?? string.Empty,
            string.Empty,
            null);
    }

    /// <summary>
    /// Returns null when the code may be sent to the activator, or else the localized reason it may
    /// not. The checks run in a fixed order and the first failure wins: not decoded, expired, suite
    /// not installed, solution name or version mismatch, then license type mismatch.
    /// </summary>
    private static string? ValidateActivationCode(
        ElleVan.Models.CodeInformation? code,
        string language)
    {
        if (code is null)
        {
            return Text("InvalidActivationCode", language);
        }

        // Expiry compares the code's date with the current local time, so a date with no time of
        // day counts as expired from the start of that day.
        if (!code.IsUnlimited && code.Date < DateTime.Now)
        {
            return Format(
                "ActivationCodeExpired",
                language,
                code.RalriNexCode,
                code.Date.ToString("dd-MM-yyyy"));
        }

        var installation = new InstallationStore();
        var installedSolution = installation.FindSolution("PS Imago Pro");
        if (installedSolution is null)
        {
            return Format(
                "ActivationCodeSolutionMismatch",
                language,
                code.SolutionName,
                code.SolutionVersion,
                "PS Imago Pro",
                "not installed");
        }

        // The name comparison ignores case; the versions must match after NormalizeVersion.
        if (!string.Equals(code.SolutionName, "PS Imago Pro",
            StringComparison.OrdinalIgnoreCase)
            || !VersionsMatch(
                installedSolution.Version,
                code.SolutionVersion))
        {
            return Format(
                "ActivationCodeSolutionMismatch",
                language,
                code.SolutionName,
                code.SolutionVersion,
                installedSolution.Name,
                installedSolution.Version);
        }

        // The installed type comes from the statistics component of the installed solution; a
        // missing component gives null, which LicenseTypesMatch never accepts.
        var installedLicenseType = installedSolution.Components
            .FirstOrDefault(component => component.Name.Equals(
                "IBM SPSS Statistics",
                StringComparison.OrdinalIgnoreCase))
            ?.LicenseType;

        if (!LicenseTypesMatch(installedLicenseType, code.Type))
        {
            return Format(
                "ActivationCodeLicenseTypeMismatch",
                language,
                code.Type,
                string.IsNullOrWhiteSpace(installedLicenseType)
                    ? "not specified"
                    : installedLicenseType);
        }

        return null;
    }

    /// <summary>
    /// Both versions must be non-blank after normalizing and then equal, ignoring case. For example
    /// '11.0' matches '11', but '11.0.0' becomes '11.0' and does not match '11'.
    /// </summary>
    private static bool VersionsMatch(string installedVersion, string codeVersion)
    {
        installedVersion = NormalizeVersion(installedVersion);
        codeVersion = NormalizeVersion(codeVersion);
        return !string.IsNullOrWhiteSpace(installedVersion)
            && !string.IsNullOrWhiteSpace(codeVersion)
            && installedVersion.Equals(
                codeVersion,
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Trims and removes a single trailing '.0', so only one level is stripped.
    /// </summary>
    private static string NormalizeVersion(string value)
    {
        value = value.Trim();
        return value.EndsWith(".0", StringComparison.Ordinal)
            ? value[..^2]
            : value;
    }

    /// <summary>
    /// A blank installed type never matches, not even a blank code type.
    /// </summary>
    private static bool LicenseTypesMatch(
        string? installedLicenseType,
        string? codeType)
    {
        var installed = NormalizeLicenseTypeForComparison(installedLicenseType);
        var code = NormalizeLicenseTypeForComparison(codeType);

        return !string.IsNullOrWhiteSpace(installed)
            && installed.Equals(code, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Maps free-text license types to 'Network' or 'Single' by substring, ignoring case. The
    /// network words are checked first, so a value containing both 'network' and 'single' becomes
    /// Network, while 'Authorized user' becomes Single. Any other text is returned trimmed, so two
    /// unknown types match only when their text is equal ignoring case.
    /// </summary>
    private static string NormalizeLicenseTypeForComparison(string? licenseType)
    {
        if (string.IsNullOrWhiteSpace(licenseType))
        {
            return string.Empty;
        }

        if (licenseType.Contains("network", StringComparison.OrdinalIgnoreCase)
            || licenseType.Contains("sieci", StringComparison.OrdinalIgnoreCase))
        {
            return "Network";
        }

        if (licenseType.Contains("single", StringComparison.OrdinalIgnoreCase)
            || licenseType.Contains("local", StringComparison.OrdinalIgnoreCase)
            || licenseType.Contains("standalone", StringComparison.OrdinalIgnoreCase)
            || licenseType.Contains("authorized", StringComparison.OrdinalIgnoreCase))
        {
            return "Single";
        }

        return licenseType.Trim();
    }

    /// <summary>
    /// Every value that is not network, including blank and unknown text, is stored as Single.
    /// </summary>
    private static string NormalizeLicenseTypeForStorage(string? licenseType)
    {
        return NormalizeLicenseTypeForComparison(licenseType) == "Network"
            ? "Network"
            : "Single";
    }

    /// <summary>
    /// Chooses the status text: unlimited first, then active-until or expired-on when an expiry
    /// date exists, else a 'no information' text; IsActive decides between the two dated forms.
    /// </summary>
    private static string FormatLicenseStatus(
        LicenseInfo license,
        string language)
    {
        if (license.IsUnlimited)
        {
            return Text("UnlimitedLicense", language);
        }

        if (license.ExpiresOn.HasValue)
        {
            return license.IsActive
                ? Format(
                    "LicenseActiveUntil",
                    language,
                    license.ExpiresOn.Value)
                : Format(
                    "LicenseExpiredOn",
                    language,
                    license.ExpiresOn.Value);
        }

        return Text("NoLicenseInformation", language);
    }

    /// <summary>
    /// Builds the heading name from the fixed solution name in upper case, a space and the
    /// installed version. The version defaults to '11' and gains '.0' when it has no dot, so '11'
    /// shows as '11.0' while '11.2' stays as it is.
    /// </summary>
    private static string FormatSolutionName()
    {
        var installedSolution = new InstallationStore()
            .FindSolution("PS Imago Pro");
        var version = string.IsNullOrWhiteSpace(installedSolution?.Version)
            ? "11"
            : installedSolution.Version.Trim();

        var normalizedVersion = version.Contains('.')
            ? version
            : $"{version}.0";

        return $"{"PS Imago Pro".ToUpperInvariant()} {normalizedVersion}";
    }

    /// <summary>
    /// Finds the license-server 'licenses' directory. It tries six fixed paths in order, each in
    /// two capitalizations: under the application folder, under the system support folder, then
    /// under MacPaths.ApplicationSupportRoot. After that it scans two roots recursively, and it
    /// returns null when nothing is found.
    /// </summary>
    private static string? FindUnicomLicenseDirectory()
    {
        string[] directCandidates =
        {
            "/Applications/RalriNex/" +
            "PS UNICOM LICENSE SERVER/licenses",

            "/Applications/RalriNex/" +
            "PS UNICOM License Server/licenses",

            "/Library/Application Support/" +
            "RalriNex/" +
            "PS UNICOM LICENSE SERVER/licenses",

            "/Library/Application Support/" +
            "RalriNex/" +
            "PS UNICOM License Server/licenses",

            Path.Combine(
                MacPaths.ApplicationSupportRoot,
                "PS UNICOM LICENSE SERVER",
                "licenses"),

            Path.Combine(
                MacPaths.ApplicationSupportRoot,
                "PS UNICOM License Server",
                "licenses")
        };

        // The first existing fixed path wins, even if later ones also exist.
        var direct = directCandidates.FirstOrDefault(Directory.Exists);

        if (direct is not null)
        {
            return direct;
        }

        // Last resort: find any licenses directory whose path mentions UNICOM.
        string[] roots =
        {
            "/Applications/RalriNex",
            "/Library/Application Support/RalriNex"
        };

        // The roots are scanned in order; an error while enumerating one root, such as an
        // unreadable subfolder, abandons that root and moves to the next.
        foreach (var root in roots)
        {
            if (!Directory.Exists(root))
            {
                continue;
            }

            try
            {
                // Enumeration is lazy, so the walk stops at the first 'licenses' folder whose full
                // path contains the marker text, ignoring case.
                var found = Directory.EnumerateDirectories(
                        root,
                        "licenses",
                        SearchOption.AllDirectories)
                    .FirstOrDefault(path =>
                        path.IndexOf(
                            "unicom",
                            StringComparison.OrdinalIgnoreCase) >= 0);

                if (found is not null)
                {
                    return found;
                }
            }
            catch
            {
                // Continue searching in other candidate roots.
            }
        }

        return null;
    }

    /// <summary>
    /// Appends proxy settings as KEY=value arguments for the activator. Host and port are added
    /// whenever a proxy is configured; the user name and the password are each added only when
    /// credentials are enabled and that value is not blank. Nothing is added when no proxy is
    /// configured.
    /// </summary>
    private static void AddProxyArguments(
        ICollection<string> arguments,
        LORVIRA.Models.ProxySettings proxy)
    {
        if (!proxy.IsConfigured)
        {
            return;
        }

        arguments.Add($"PROXYHOST={proxy.Address}");
        arguments.Add($"PROXYPORT={proxy.Port}");

        if (proxy.UseCredentials
            && !string.IsNullOrWhiteSpace(proxy.UserName))
        {
            arguments.Add($"PROXYUSER={proxy.UserName}");
        }

        if (proxy.UseCredentials
            && !string.IsNullOrWhiteSpace(proxy.Password))
        {
            arguments.Add($"PROXYPASS={proxy.Password}");
        }
    }

    /// <summary>
    /// The decision is made from the output text through IBMActivationCorrect.
    /// </summary>
    private static bool IsSuccessful(
        int exitCode,
        string output)
    {
        return IBMActivationCorrect(output);
    }

    /// <summary>
    /// Produces the success line: the plain localized text when no decoded code exists, otherwise
    /// the code's own code string with either the unlimited text or the expiry date as dd-MM-yyyy.
    /// </summary>
    private static string FormatActivationSucceeded(
        ElleVan.Models.CodeInformation? code,
        string language)
    {
        if (code is null)
        {
            return Text("ActivationSucceeded", language);
        }

        var expiresIn = code.IsUnlimited
            ? Text("UnlimitedLicense", language)
            : code.Date.ToString("dd-MM-yyyy");
        return Format(
            "ActivationSucceededWithExpiry",
            language,
            code.RalriNexCode,
            expiresIn);
    }

    /// <summary>
    /// Determines whether IBM activation succeeded.
    /// </summary>
    private static bool IBMActivationCorrect(string ibmActivateResult)
    {
        // Empty output, for example from a tool that printed nothing, counts as failure.
        if (string.IsNullOrEmpty(ibmActivateResult))
        {
            return false;
        }

        // Check for success phrases in multiple languages
        if (ibmActivateResult.Contains("Autoryzacja powiodła się") ||
            ibmActivateResult.Contains("Authorization succeeded") ||
            ibmActivateResult.Contains("Autorisierung erfolgreich") ||
            ibmActivateResult.Contains("Autorización realizada correctamente") ||
            ibmActivateResult.Contains("Le processus d’autorisation a réussi") ||
            ibmActivateResult.Contains("Autorizzazione ottenuta") ||
            ibmActivateResult.Contains("認証が成功しました") ||
            ibmActivateResult.Contains("인증 성공") ||
            ibmActivateResult.Contains("Autorização concluída com sucesso") ||
            ibmActivateResult.Contains("Авторизация выполнена успешно") ||
            ibmActivateResult.Contains("授权成功") ||
            ibmActivateResult.Contains("Autoryzacja zakończona pomyślnie") ||
            ibmActivateResult.Contains("Autorización satisfactoria") ||
            ibmActivateResult.Contains("Autorisation validée") ||
            ibmActivateResult.Contains("Autorizzazione eseguita") ||
            ibmActivateResult.Contains("正常に認証されました") ||
            ibmActivateResult.Contains("권한 부여에 성공함") ||
            ibmActivateResult.Contains("Autorização bem-sucedida") ||
            ibmActivateResult.Contains("Успешная авторизация") ||
            ibmActivateResult.Contains("授權成功") ||
            ibmActivateResult.Contains("驗證成功") ||
            // Handle garbled non-ASCII characters (e.g., "Autoryzacja powiod?a si?")
            (ibmActivateResult.Contains("Autoryzacja powiod") && ibmActivateResult.Contains("a si")) ||
            (ibmActivateResult.Contains("Autoryzacja zako") && ibmActivateResult.Contains("czona pomy") && ibmActivateResult.Contains("lnie")))
        {
            // Reached when any listed phrase appears anywhere in the combined output;
            // string.Contains here is ordinal and case-sensitive, so a phrase that differs only in
            // case does not count.
            return true;
        }

        return false;
    }

    /// <summary>
    /// Replaces each non-blank value with its replacement, using exact case-sensitive matching in
    /// list order, and then trims the result; when a value is listed twice, only its first pair is
    /// used. For example 'code X1 pass p9' with (X1→A7) and (p9→[REDACTED]) becomes 'code A7 pass
    /// [REDACTED]'.
    /// </summary>
    private static string SanitizeOutput(
        string output,
        IEnumerable<(string Value, string Replacement)> substitutions)
    {
        var sanitized = output;

        foreach (var substitution in substitutions
            .Where(pair => !string.IsNullOrWhiteSpace(pair.Value))
            .DistinctBy(pair => pair.Value))
        {
            sanitized = sanitized.Replace(
                substitution.Value,
                substitution.Replacement,
                StringComparison.Ordinal);
        }

        return sanitized.Trim();
    }

    /// <summary>
    /// Finds the suite root in this order: walking up from the recorded statistics component path,
    /// then the ImagoRoot constant if it exists, then the last subfolder by name under the suite's
    /// parent folder. ImagoRoot is returned whenever nothing better exists or listing fails, so the
    /// result may not exist on disk.
    /// </summary>
    private static string ResolveImagoRoot()
    {
        var statisticsPath = new InstallationStore()
            .FindComponent(
                "PS Imago Pro",
                "IBM SPSS Statistics")?
            .Path;

        if (!string.IsNullOrWhiteSpace(statisticsPath))
        {
            var resolved = TryResolveImagoRootFromStatisticsPath(
                statisticsPath);

            if (!string.IsNullOrWhiteSpace(resolved)
                && Directory.Exists(resolved))
            {
                return resolved;
            }
        }

        if (Directory.Exists(ImagoRoot))
        {
            return ImagoRoot;
        }

        var baseDirectory =
            "/Applications/RalriNex/PS IMAGO PRO";

        if (!Directory.Exists(baseDirectory))
        {
            return ImagoRoot;
        }

        try
        {
            // Sorted by folder name as text, descending and ignoring case; for example folders
            // '10' and '11' yield '11'.
            return Directory.EnumerateDirectories(baseDirectory)
                       .OrderByDescending(
                           path => Path.GetFileName(path),
                           StringComparer.OrdinalIgnoreCase)
                       .FirstOrDefault()
                   ?? ImagoRoot;
        }
        catch
        {
            return ImagoRoot;
        }
    }

    /// <summary>
    /// Picks the first existing app bundle from the recorded component path, then several layouts
    /// under the suite root, then standard application-folder locations. If none exists it returns
    /// the default layout under the root. A null recorded path becomes an empty string, which
    /// Directory.Exists never accepts.
    /// </summary>
    private static string ResolveStatisticsApp(string imagoRoot)
    {
        var installed = new InstallationStore()
            .FindComponent(
                "PS Imago Pro",
                "IBM SPSS Statistics")?
            .Path;

        var appFromImagoRoot = Path.Combine(
            imagoRoot,
            StatisticsAppRelativePath);

        var candidates = new[]
        {
            installed ?? string.Empty,
            appFromImagoRoot,
            Path.Combine(imagoRoot, "IBM SPSS Statistics", "Statistics.app"),
            Path.Combine(imagoRoot, "IBM SPSS Statistics.app"),
            "/Applications/IBM SPSS Statistics/IBM SPSS Statistics.app",
            "/Applications/IBM SPSS Statistics/Statistics.app",
            "/Applications/IBM SPSS Statistics.app"
        };

        return candidates.FirstOrDefault(Directory.Exists)
               ?? appFromImagoRoot;
    }

    /// <summary>
    /// Walks from the recorded path up through its parents, starting with the path itself, and
    /// returns the first folder named '11' whose parent has the suite folder name, both compared
    /// ignoring case. It returns null when the path does not exist or no ancestor matches.
    /// </summary>
    private static string? TryResolveImagoRootFromStatisticsPath(
        string statisticsPath)
    {
        var directory = Directory.Exists(statisticsPath)
            ? new DirectoryInfo(statisticsPath)
            : null;

        while (directory is not null)
        {
            if (string.Equals(
                    directory.Name,
                    "11",
                    StringComparison.OrdinalIgnoreCase)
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
    /// Returns the first existing activation folder among the root-relative location, the folder
    /// beside the app bundle and the locations inside the bundle; it falls back to the
    /// root-relative path even when that path does not exist.
    /// </summary>
    private static string ResolveActivationDirectory(
        string imagoRoot,
        string statisticsApp)
    {
        var direct = Path.Combine(imagoRoot, ActivationRelativePath);
        // The app's parent folder, so 'X/Statistics.app' gives 'X'; it is null only when the app
        // path has no parent.
        var statisticsDirectory = Directory.GetParent(statisticsApp)?.FullName;

        var candidates = new[]
        {
            direct,
            statisticsDirectory is null
                ? string.Empty
                : Path.Combine(
                    statisticsDirectory,
                    "Resources",
                    "Activation"),
            Path.Combine(
                statisticsApp,
                "Contents",
                "Resources",
                "Activation"),
            Path.Combine(
                statisticsApp,
                "Resources",
                "Activation"),
            Path.Combine(statisticsApp, "Contents", "bin")
        };

        return candidates
                   .Where(path => !string.IsNullOrWhiteSpace(path))
                   .FirstOrDefault(Directory.Exists)
               ?? direct;
    }

    /// <summary>
    /// Searches a fixed list of folders and returns the first existing file: the activation folder,
    /// the one beside the app bundle, and the bundle's bin, MacOS and activation folders. Folders
    /// form the outer loop, so the second name in an earlier folder wins over the first name in a
    /// later folder; within one folder the names are tried in the given order.
    /// </summary>
    private static string? FindExecutable(
        string activationDirectory,
        string statisticsApp,
        params string[] names)
    {
        var statisticsDirectory = Directory.GetParent(statisticsApp)?.FullName;

        // Blank entries are dropped and case-insensitive duplicates removed, since
        // ResolveActivationDirectory may have returned one of these same folders.
        var directories = new[]
        {
            activationDirectory,
            statisticsDirectory is null
                ? string.Empty
                : Path.Combine(
                    statisticsDirectory,
                    "Resources",
                    "Activation"),
            Path.Combine(statisticsApp, "Contents", "bin"),
            Path.Combine(statisticsApp, "Contents", "MacOS"),
            Path.Combine(
                statisticsApp,
                "Contents",
                "Resources",
                "Activation"),
            Path.Combine(
                statisticsApp,
                "Resources",
                "Activation")
        }.Where(path => !string.IsNullOrWhiteSpace(path)).Distinct(
            StringComparer.OrdinalIgnoreCase);

        foreach (var directory in directories)
        {
            foreach (var name in names)
            {
                var path = Path.Combine(directory, name);
                if (File.Exists(path))
                {
                    return path;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Starts a process with redirected output, waits for it within the timeout, and returns its
    /// exit code and both output streams. Caller cancellation kills the process tree and propagates
    /// as OperationCanceledException. A timeout instead kills the process tree and returns exit code
    /// -2, with a timeout notice placed before any error text.
    /// </summary>
    private static async Task<ProcessResult> RunProcessAsync(
        string executable,
        IReadOnlyList<string> arguments,
        string? workingDirectory,
        CancellationToken cancellationToken,
        TimeSpan timeout,
        bool sendNewLineToStandardInput = false)
    {
        // Started directly without a shell, so each argument reaches the tool as one item with no
        // quoting needed; standard input is redirected only when a newline must be sent.
        var startInfo = new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = sendNewLineToStandardInput,
            CreateNoWindow = true
        };

        // A blank or missing working directory is ignored, and the child then inherits the current
        // directory.
        if (!string.IsNullOrWhiteSpace(workingDirectory)
            && Directory.Exists(workingDirectory))
        {
            startInfo.WorkingDirectory = workingDirectory!;
        }

        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        using var process = new Process
        {
            StartInfo = startInfo
        };

        process.Start();

        // Standard input is closed right after the newline, so the tool sees the end of input.
        if (sendNewLineToStandardInput)
        {
            await process.StandardInput.WriteLineAsync();
            process.StandardInput.Close();
        }

        // Both streams are read concurrently before the wait for exit, so a tool that fills one
        // pipe cannot block while the other pipe is unread.
        var standardOutputTask = process.StandardOutput.ReadToEndAsync(
            cancellationToken);
        var standardErrorTask = process.StandardError.ReadToEndAsync(
            cancellationToken);

        // The linked source lets either the caller's token or the timeout end the wait, and the
        // filter below tells the two apart.
        using var timeoutSource = CancellationTokenSource
            .CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);

        try
        {
            await process.WaitForExitAsync(timeoutSource.Token);
        }
        catch (OperationCanceledException)
            when (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // Only a timeout reaches this point, because the filter lets caller cancellation
                // through; the whole process tree is killed, and an exit that races the kill is
                // ignored.
                process.Kill(entireProcessTree: true);
            }
            catch
            {
                // The process can exit while the timeout is being handled.
            }

            // Awaiting the reads after the kill returns whatever the tool wrote before it ended.
            var output = await standardOutputTask;
            var error = await standardErrorTask;

            return new ProcessResult(
                -2,
                output,
                $"Activation command timed out after {timeout.TotalSeconds:0} seconds.{Environment.NewLine}{error}");
        }
        catch (OperationCanceledException)
        {
            // The caller's cancel kills the process tree too, so the tool cannot go on activating
            // after the code is reported as failed.
            try
            {
                process.Kill(entireProcessTree: true);
            }
            catch
            {
                // The process can exit while the cancel is being handled.
            }

            throw;
        }

        // The exit code is read only after the wait has completed, when it is available.
        var exitCode = process.ExitCode;
        var standardOutput = await standardOutputTask;
        var standardError = await standardErrorTask;

        return new ProcessResult(
            exitCode,
            standardOutput,
            standardError);
    }

    /// <summary>
    /// Looks up the localized string for the key and language.
    /// </summary>
    private static string Text(string key, string language)
    {
        return ActivatorStrings.Get(key, language);
    }

    private static string Format(
        string key,
        string language,
        params object?[] arguments)
    {
        return ActivatorStrings.Format(key, language, arguments);
    }

    /// <summary>
    /// A user's code with the vendor code decoded from it; IbmCode is empty and CodeInformation
    /// null when the code does not decode.
    /// </summary>
    private sealed record DecodedActivationCode(
        string InputCode,
        string IbmCode,
        ElleVan.Models.CodeInformation? CodeInformation);

    /// <summary>
    /// Immutable result of one tool run.
    /// </summary>
    private sealed record ProcessResult(
        int ExitCode,
        string StandardOutput,
        string StandardError)
    {
        /// <summary>
        /// Joins only the non-blank streams, stdout first, with a newline, and trims the result;
        /// when one stream is blank the other is returned alone, and when both are blank the result
        /// is an empty string.
        /// </summary>
        public string CombinedOutput =>
            string.Join(
                Environment.NewLine,
                new[] { StandardOutput, StandardError }
                    .Where(value =>
                        !string.IsNullOrWhiteSpace(value)))
            .Trim();
    }
}

/// <summary>
/// Outcome of an activation: whether it succeeded and the text shown on the summary step.
/// </summary>
public sealed record ActivationResult(bool Succeeded, string Summary);
