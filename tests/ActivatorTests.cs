/*
 * PS Activator's jobs, started through its own AppDelegate and the stand-in host, with and without
 * the suite. No activation code or key is made: the codes used here do not decode, and the
 * licenseactivator64 stand-in always refuses.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using BRIRIBEX.Services;
using LORVIRA.Services;
using ObjCRuntime;

namespace RalriNex.Mac.Tests;

/// <summary>
/// Drives the activator app end to end through MacHost, and calls MacActivationService directly in
/// the last three tests, where no host is started. Each host test starts the app from its
/// AppDelegate, sends tap, type and enter commands, and asserts on the screen text the commands
/// return, on alerts, on the app log and on the activation transcript. xUnit makes a new instance
/// per test, so the constructor's reset runs before every test, and Dispose disposes the host and
/// removes the suite whether or not the test installed it. The helpers build on each other: Start
/// sets the host field, StartOnCodesStep moves two steps on from there, and Activate expects the
/// codes step to be showing.
/// </summary>
public sealed class ActivatorTests : IDisposable
{
    /// <summary>
    /// Activation folder under SuiteRoot that the tests expect in the log line, in the summary, and
    /// in the paths of the tools they delete or rewrite. It is a const, so SuiteRoot must be a
    /// constant too.
    /// </summary>
    private const string ActivationFolder = TestEnvironment.SuiteRoot + "/PS IMAGO PRO/11/IBM SPSS Statistics/Resources/Activation";
    /// <summary>
    /// Set by Start and read by the helpers and test bodies, hence the null-forgiving host! after a
    /// helper call. It stays null in the service-only tests, which is why Dispose uses ?.
    /// </summary>
    private MacHost? host;

    public ActivatorTests() => TestEnvironment.Reset();

    public void Dispose()
    {
        host?.Dispose();
        TestEnvironment.RemoveSuite();
    }

    private MacHost Start()
    {
        host = MacHost.Start(typeof(LORVIRA.AppDelegate));
        // Waits for the finished start-up screen: the busy overlay is gone and the hardware id
        // label has text after its prefix. An exact "HardwareIdLabel: " means the label is still
        // empty. A false result from WaitUntil fails the test here rather than later.
        Assert.True(host.WaitUntil(() => host.Text("BusyOverlay") is null && host.Text("HardwareIdLabel") != "HardwareIdLabel: "));
        return host;
    }

    /// <summary>
    /// Two Next taps lead from the licence status step through authorization with the option left
    /// as it starts. Every test that uses this helper relies on that second tap landing on the
    /// insert-codes step.
    /// </summary>
    private MacHost StartOnCodesStep()
    {
        Start().Run("tap NextButton");
        host!.Run("tap NextButton");
        return host;
    }

    private string Activate()
    {
        host!.Run("tap NextButton");
        // Next on the codes step runs activation, which finishes after the command, so this waits
        // for the summary editor to appear instead of reading the screen Run returns. The returned
        // text keeps its "SummaryEditor: " prefix, as the exact Equal checks further down show.
        Assert.True(host.WaitUntil(() => host.Text("SummaryEditor") is not null));
        return host.Text("SummaryEditor")!;
    }

    [Fact]
    public void StartShowsTheLicenceReportAndTheLockingCode()
    {
        TestEnvironment.InstallSuite();

        var screen = Start().Screen();

        Assert.Contains("Window: PS Activator", screen);
        Assert.Contains("LicenseInformationEditor: Active licences for PS IMAGO PRO 11.0:", screen);
        Assert.Contains("No licences were found.", screen);
        // Locking code shape: "4-" followed by eight upper-case hex digits, for example
        // 4-0A1B2C3D.
        Assert.Matches("HardwareIdLabel: 4-[0-9A-F]{8}", screen);
        var log = TestEnvironment.ReadLog("PS Activator");
        Assert.Contains("Detailed license diagnostics", log);
        // With the suite installed but no licence file, the log names the activation folder it
        // searched.
        Assert.Contains("No lservrc licence file in " + ActivationFolder, log);
    }

    [Fact]
    public void StartWithoutTheSuiteSaysSo()
    {
        var screen = Start().Screen();

        // No InstallSuite call here, so both the licence report and the locking code say nothing
        // is available.
        Assert.Contains("LicenseInformationEditor: No RalriNex products are installed on this computer.", screen);
        Assert.Contains("HardwareIdLabel: The locking code is not available.", screen);
    }

    [Fact]
    public void NextAndBackMoveThroughTheStepsWithTheirButtons()
    {
        var screen = Start().Screen();
        Assert.Contains("NextButton: Next", screen);
        // The first step has no Back button; it appears from the second step on.
        Assert.DoesNotContain("BackButton", screen);

        screen = host!.Run("tap NextButton");
        Assert.Contains("AuthorizationHeaderLabel", screen);
        Assert.Contains("BackButton: Back", screen);
        Assert.Contains("CancelButton: Cancel", screen);
        screen = host.Run("tap LicenseFileOption");
        Assert.Contains("LicenseFileDot: ●", screen);
        // Choosing the licence file option marks its dot and removes the code activation dot from
        // the screen.
        Assert.DoesNotContain("CodeActivationDot", screen);

        Assert.Contains("LicenseFileHeaderLabel", host.Run("tap NextButton"));
        // Next with no file chosen keeps the licence file step and adds an alert line to the
        // screen text.
        Assert.Contains("ALERT Error: Choose a licence file first.", host.Run("tap NextButton"));
        Assert.Contains("AuthorizationHeaderLabel", host.Run("tap BackButton"));

        Assert.Contains("CodeActivationDot: ●", host.Run("tap GetLicenseNowOption"));
        screen = host.Run("tap NextButton");
        Assert.Contains("InsertCodesHeaderLabel", screen);
        // There is no Close button before activation has run.
        Assert.DoesNotContain("CloseButton", screen);

        Assert.Contains("AuthorizationHeaderLabel", host.Run("tap BackButton"));
        // Two Back taps from the codes step return through authorization to the licence status
        // step.
        Assert.Contains("LicenseStatusHeaderLabel", host.Run("tap BackButton"));
    }

    [Fact]
    public void CodesAreAddedOnceAndCanBeDeleted()
    {
        StartOnCodesStep().Run("type CodeEntry FIRST-CODE");

        // Switching to multiple codes moves the typed code into the list as entry 0 and removes
        // the single entry field. The leading newline makes the check match only a line that
        // starts with CodeEntry, not AdditionalCodeEntry.
        var screen = host!.Run("tap EnableMultipleCodesButton");
        Assert.Contains("CodesCollection[0]: FIRST-CODE | Delete", screen);
        Assert.DoesNotContain("\nCodeEntry:", screen);

        host.Run("type AdditionalCodeEntry SECOND-CODE");
        host.Run("tap AddCodeButton");
        host.Run("type AdditionalCodeEntry THIRD-CODE");
        // Enter in the field adds the code just as the Add button does, so THIRD-CODE becomes
        // index 2.
        screen = host.Run("enter AdditionalCodeEntry");
        Assert.Contains("CodesCollection[2]: THIRD-CODE | Delete", screen);

        host.Run("type AdditionalCodeEntry first-code");
        // The lower-case copy of FIRST-CODE is refused, so the duplicate check ignores case.
        Assert.Contains("ALERT Error: This code has already been added.", host.Run("tap AddCodeButton"));

        // Tapping item 1 deletes SECOND-CODE, and THIRD-CODE moves up from index 2 to index 1.
        screen = host.Run("tap CodesCollection 1");
        Assert.Contains("CodesCollection[1]: THIRD-CODE", screen);
        Assert.DoesNotContain("SECOND-CODE", screen);
    }

    [Fact]
    public void NextWithoutACodeAsksForOne()
    {
        var screen = StartOnCodesStep().Run("tap NextButton");

        Assert.Contains("ALERT Error: Enter at least one activation code.", screen);
        Assert.Contains("InsertCodesHeaderLabel", screen);
    }

    [Fact]
    public void CodesThatDoNotDecodeFailAuthorizationAndTheTranscriptMasksTheProxyPassword()
    {
        TestEnvironment.InstallSuite();
        StartOnCodesStep().Run("tap ProxyButton");
        host!.Run("type ProxyAddressEntry 127.0.0.1");
        host.Run("type ProxyPortEntry 3128");
        host.Run("tap ProxyCredentialsOption");
        // The password is a word the summary also contains. Every occurrence of it is masked in
        // the transcript, so "Authorization failed." is written there as "[REDACTED] failed.".
        host.Run("type ProxyPasswordEntry Authorization");
        host.Run("tap ProxyOkButton");
        host.Run("type CodeEntry NOT-A-CODE-1");
        host.Run("tap EnableMultipleCodesButton");
        host.Run("type AdditionalCodeEntry NOT-A-CODE-2");
        host.Run("tap AddCodeButton");

        var summary = Activate();

        Assert.Contains("Activating code 2:", summary);
        // Splitting and subtracting one counts occurrences: two failing codes give three parts, so
        // the count is 2.
        Assert.Equal(2, summary.Split("The activation code is not valid.\nAuthorization failed.").Length - 1);
        // Single() fails unless exactly one transcript file was written for this activation run.
        var transcript = File.ReadAllText(Directory.GetFiles(Path.Combine(MacPaths.ActivatorLogsDirectory, "Activation")).Single());
        // The transcript carries the locking code, which starts with "4-", as the user id.
        Assert.Contains("<UserID>   4-", transcript);
        Assert.Contains("[REDACTED] failed.", transcript);
        // Only the text after the <SummaryInformation> marker is checked, and it must not contain
        // the password at all.
        Assert.DoesNotContain("Authorization", transcript.Split("<SummaryInformation>")[1]);
    }

    [Fact]
    public void ActivationWithoutTheSuiteSaysStatisticsIsMissing()
    {
        StartOnCodesStep().Run("type CodeEntry NOT-A-CODE");

        // Without the suite, activation stops before any code is tried and the summary holds only
        // this sentence.
        Assert.Equal("SummaryEditor: IBM SPSS Statistics was not found on this computer.", Activate());
    }

    [Fact]
    public void ActivationWithoutTheActivatorToolSaysItIsMissing()
    {
        TestEnvironment.InstallSuite();
        // Removing the activation tool from an installed suite gives a summary that names the
        // folder it looked in.
        File.Delete(Path.Combine(ActivationFolder, "licenseactivator64"));
        StartOnCodesStep().Run("type CodeEntry NOT-A-CODE");

        Assert.Equal("SummaryEditor: The licence activation tool was not found in " + ActivationFolder + ".", Activate());
    }

    [Fact]
    public void ProxyDialogKeepsOkAndDiscardsCancelAndRejectsAnAddressWithoutPort()
    {
        StartOnCodesStep().Run("tap ProxyButton");
        host!.Run("type ProxyAddressEntry proxy.local");
        // An address without a port is refused with an alert that gives the valid range.
        Assert.Contains("ALERT Error: Enter a proxy address and a port from 1 to 65535.", host.Run("tap ProxyOkButton"));
        host.Run("type ProxyPortEntry 70000");
        // 70000 is above 65535, so it gets the same alert.
        Assert.Contains("ALERT Error: Enter a proxy address", host.Run("tap ProxyOkButton"));

        host.Run("type ProxyPortEntry 8080");
        // A valid port closes the dialog, so its header is gone from the screen.
        Assert.DoesNotContain("ProxyHeaderLabel", host.Run("tap ProxyOkButton"));
        host.Run("tap ProxyButton");
        host.Run("type ProxyAddressEntry other.local");
        // Cancel discards other.local, so the reopened dialog shows the values that OK last kept.
        host.Run("tap ProxyCancelButton");

        var screen = host.Run("tap ProxyButton");
        Assert.Contains("ProxyAddressEntry: proxy.local", screen);
        Assert.Contains("ProxyPortEntry: 8080", screen);
        // The password field stays disabled because the credentials option was not turned on in
        // this test.
        Assert.Contains("ProxyPasswordEntry [disabled]:", screen);
    }

    [Fact]
    public void ProxyDialogTakesNoAddressAndNoPortAsNoProxy()
    {
        StartOnCodesStep().Run("tap ProxyButton");
        // An empty address with port 0 counts as no proxy: OK closes the dialog, and the 0 is
        // still there when the dialog is reopened.
        host!.Run("type ProxyPortEntry 0");

        Assert.DoesNotContain("ProxyHeaderLabel", host.Run("tap ProxyOkButton"));
        Assert.Contains("ProxyPortEntry: 0", host.Run("tap ProxyButton"));
    }

    [Fact]
    public void TestConnectionSucceedsThroughAProxyOnThisMachine()
    {
        // Port 0 lets the system choose a free loopback port, which is read back from
        // LocalEndpoint.
        using var proxy = new TcpListener(IPAddress.Loopback, 0);
        proxy.Start();
        // Starts accepting before the tap, so the app's single request is answered; the task
        // yields the raw request head.
        var answered = AnswerOneRequestAsync(proxy);
        StartOnCodesStep().Run("tap ProxyButton");
        host!.Run("type ProxyAddressEntry 127.0.0.1");
        host.Run("type ProxyPortEntry " + ((IPEndPoint)proxy.LocalEndpoint).Port);

        host.Run("tap ProxyTestButton");

        // The connection test ends after the command returns, so this waits for an alert instead
        // of reading the screen Run returns.
        Assert.True(host.WaitUntil(() => host.Alerts.Count > 0));
        Assert.Equal("ALERT Connection test: The connection succeeded.", host.Alerts.Single());
        // Result blocks until the request has been read. The request starts with HEAD and an
        // absolute http URL, which is the form used when a request goes through a proxy.
        Assert.StartsWith("HEAD http://lm.spss.com/", answered.Result);
    }

    [Fact]
    public void TestConnectionFailsThroughAClosedPort()
    {
        using var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port;
        // Stopping the listener after taking its port leaves a port on which connections are
        // refused.
        closed.Stop();
        StartOnCodesStep().Run("tap ProxyButton");
        host!.Run("type ProxyAddressEntry 127.0.0.1");
        host.Run("type ProxyPortEntry " + port);

        host.Run("tap ProxyTestButton");

        Assert.True(host.WaitUntil(() => host.Alerts.Count > 0));
        Assert.Equal("ALERT Connection test: The connection failed.", host.Alerts.Single());
    }

    [Fact]
    public void ChangedLanguageInTheSettingsFileRelabelsThePage()
    {
        Start();

        TestEnvironment.WriteSettings(new { Language = "pl" });
        // The settings file is rewritten while the app runs, with no command sent, so the test
        // waits for the new labels; 5 is the limit given to WaitUntil.
        Assert.True(host!.WaitUntil(() => host.Text("NextButton") == "NextButton: Dalej", 5));
        Assert.True(host.WaitUntil(() => host.Text("LicenseInformationEditor")!.Contains("Na tym komputerze nie zainstalowano"), 5));

        TestEnvironment.WriteSettings(new { Language = "en" });
        Assert.True(host.WaitUntil(() => host.Text("NextButton") == "NextButton: Next", 5));
    }

    [Fact]
    public void CancelEndsTheProgram()
    {
        Start().Run("tap CancelButton");

        Assert.False(host!.IsRunning);
        // The app log ends with the closing line followed by a newline.
        Assert.EndsWith("Application closing." + Environment.NewLine, TestEnvironment.ReadLog("PS Activator"));
    }

    [Fact]
    public void CloseOnTheSummaryEndsTheProgram()
    {
        StartOnCodesStep().Run("type CodeEntry NOT-A-CODE");
        Activate();

        host!.Run("tap CloseButton");

        // After activation has run, Close ends the program just as Cancel does.
        Assert.False(host.IsRunning);
    }

    [Fact]
    public async Task LicenceFileIsCopiedToTheLicenceServer()
    {
        // Calls the service without a host and checks each refusal in turn: missing file, wrong
        // extension, then no licence server folder.
        var service = new MacActivationService();
        var source = Path.Combine(TestEnvironment.Home, "server.uin");
        Assert.Equal(new ActivationResult(false, "The licence file was not found."), await service.ActivateLicenseFileAsync(source, "en"));
        File.WriteAllText(Path.Combine(TestEnvironment.Home, "server.txt"), "licence");
        Assert.Equal(new ActivationResult(false, "Choose a licence file with the .uin extension."),
            await service.ActivateLicenseFileAsync(Path.Combine(TestEnvironment.Home, "server.txt"), "en"));
        File.WriteAllText(source, "licence");
        Assert.Equal(new ActivationResult(false, "The licence server was not found on this computer."), await service.ActivateLicenseFileAsync(source, "en"));

        // Creating the server's licenses folder under ApplicationSupportRoot lets the fourth call
        // succeed; the file is copied as License.UIN with its content unchanged.
        var licenses = Path.Combine(MacPaths.ApplicationSupportRoot, "PS UNICOM LICENSE SERVER", "licenses");
        Directory.CreateDirectory(licenses);
        var result = await service.ActivateLicenseFileAsync(source, "en");

        Assert.True(result.Succeeded);
        Assert.Equal("licence", File.ReadAllText(Path.Combine(licenses, "License.UIN")));
    }

    [Fact]
    public async Task CodesAreTrimmedAndCountedOnceIgnoringCase()
    {
        TestEnvironment.InstallSuite();
        var service = new MacActivationService();

        // Entries that are blank or only spaces count as no code at all.
        var blank = await service.ActivateAsync([" ", ""], new LORVIRA.Models.ProxySettings(), "en");
        // " not-a-code " trims to the same code as "NOT-A-CODE" when case is ignored, and "" is
        // dropped, so only code 1 runs and one transcript file is written.
        var result = await service.ActivateAsync([" not-a-code ", "NOT-A-CODE", ""], new LORVIRA.Models.ProxySettings(), "en");

        Assert.Equal(new ActivationResult(false, "Enter at least one activation code."), blank);
        Assert.StartsWith("Activating code 1:", result.Summary);
        Assert.DoesNotContain("Activating code 2:", result.Summary);
        Assert.Single(Directory.GetFiles(Path.Combine(MacPaths.ActivatorLogsDirectory, "Activation")));
    }

    [Fact]
    public async Task TheOldStyleLockingCodeWinsAndUnknownOutputIsShownWhole()
    {
        TestEnvironment.InstallSuite();
        var echoid = Path.Combine(ActivationFolder, "echoid64");
        var service = new MacActivationService();

        // Replaces the locking code tool with a script that prints two locking code lines and then
        // reads one line of input; the old-style code BBBB is the one returned.
        File.WriteAllText(echoid, "#!/bin/sh\necho 'Locking Code 1 : AAAA'\necho 'Locking Code 1 (Old Style) : BBBB'\nread -r _\n");
        Assert.Equal("BBBB", await service.GetHardwareIdAsync("en"));

        // Output with no locking code line is returned whole, with its double space kept.
        File.WriteAllText(echoid, "#!/bin/sh\necho 'Host id  CCCC'\nread -r _\n");
        Assert.Equal("Host id  CCCC", await service.GetHardwareIdAsync("en"));
    }

    /// <summary>
    /// Accepts one connection and reads 1024-byte chunks as ASCII until the blank line that ends
    /// the HTTP headers. It then answers 200 with an empty body and Connection: close, and returns
    /// the request text it read.
    /// </summary>
    private static async Task<string> AnswerOneRequestAsync(TcpListener listener)
    {
        using var client = await listener.AcceptTcpClientAsync();
        var stream = client.GetStream();
        var request = new StringBuilder();
        var buffer = new byte[1024];
        while (!request.ToString().Contains("\r\n\r\n"))
            request.Append(Encoding.ASCII.GetString(buffer, 0, await stream.ReadAsync(buffer)));
        await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
        return request.ToString();
    }
}
