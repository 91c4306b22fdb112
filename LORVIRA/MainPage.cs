/*
 * Runs a five-step activation wizard on one page: it loads the licence status and hardware ID,
 * collects activation codes or a copied licence file, lets the user edit proxy settings, calls the
 * activation service and shows its summary. ShowStep is the only place that switches panels and
 * button visibility. SetBusy sets the isBusy flag that the navigation and activation handlers
 * check, so they refuse to start again while a service call runs. Interface text comes from Text,
 * keyed by the language field, and a one-second timer rereads the configuration to relabel the
 * page when the resolved language changes. A chosen licence file is copied into the cache
 * directory, and that copy is deleted after an activation attempt, when moving on to the codes
 * step, or on close.
 */
using System.Collections.ObjectModel;
using System.Reflection;
using LORVIRA.Localization;
using LORVIRA.Models;
using LORVIRA.Services;
using BRIRIBEX.Models;
using BRIRIBEX.Services;
using IOPath = System.IO.Path;

namespace LORVIRA;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// Steps in wizard order; OnBackClicked maps each step back to the step that leads to it.
    /// </summary>
    private enum WizardStep
    {
        LicenseStatus,
        AuthorizationMethod,
        ActivationCodes,
        LicenseFile,
        Summary
    }

    private enum ActivationMethod
    {
        ActivationCodes,
        LicenseFile
    }

    private readonly ConfigurationService configurationService = new();
    private readonly MacActivationService activationService = new();
    /// <summary>
    /// Bound to CodesCollection in the constructor, so adds and removes update the list on screen;
    /// holds trimmed codes that are unique ignoring case.
    /// </summary>
    private readonly ObservableCollection<string> codes = new();
    /// <summary>
    /// One instance, updated in place by OnProxyOkClicked and passed to every code activation; the
    /// dialog works on a separate instance until OK is pressed.
    /// </summary>
    private readonly ProxySettings proxySettings = new();
    /// <summary>
    /// Path of the cached copy, never the user's original file; null when nothing is selected.
    /// </summary>
    private string? selectedLicenseFilePath;
    /// <summary>
    /// Resolved language code used by Text and passed to service calls; ConfigureLanguage replaces
    /// the initial value in the constructor.
    /// </summary>
    private string language = "en";
    private string deleteButtonText = string.Empty;
    private bool proxyCredentialsRequired;
    private ActivationMethod selectedActivationMethod = ActivationMethod.ActivationCodes;
    private WizardStep currentStep = WizardStep.LicenseStatus;
    /// <summary>
    /// Set just before the first load so later appearances skip it; RefreshLanguageAsync reloads
    /// data only once this is true.
    /// </summary>
    private bool initialDataLoaded;
    private bool isBusy;
    /// <summary>
    /// Stops a timer tick from starting a second refresh while an earlier one is still awaiting its
    /// reload.
    /// </summary>
    private bool isRefreshingLanguage;
    private IDispatcherTimer? languageRefreshTimer;

    public MainPage()
    {
        InitializeComponent();
        CodesCollection.ItemsSource = codes;
        ConfigureLanguage();
        ShowStep(WizardStep.LicenseStatus);
        // Uses a fixed string when the assembly carries no version.
        string version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "4.20.0.0";
        VersionLabel.Text = "ver. " + version;
    }

    /// <summary>
    /// Raises PropertyChanged only on a real change, so views bound to it update when the language
    /// is switched.
    /// </summary>
    public string DeleteButtonText
    {
        get => deleteButtonText;
        private set
        {
            if (deleteButtonText == value)
                return;

            deleteButtonText = value;
            OnPropertyChanged(nameof(DeleteButtonText));
        }
    }

    /// <summary>
    /// On the first appearance RefreshLanguageAsync cannot reload, because initialDataLoaded is
    /// still false, so the data is loaded exactly once here.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();

        StartLanguageRefreshTimer();
        await RefreshLanguageAsync();

        if (initialDataLoaded)
            return;

        initialDataLoaded = true;
        await LoadInitialDataAsync();
    }

    protected override void OnDisappearing()
    {
        StopLanguageRefreshTimer();
        base.OnDisappearing();
    }

    /// <summary>
    /// The timer is created once and reused; it restarts on each appearance and OnDisappearing
    /// stops it, so the configuration is not polled while the page is hidden.
    /// </summary>
    private void StartLanguageRefreshTimer()
    {
        if (languageRefreshTimer is null)
        {
            languageRefreshTimer = Dispatcher.CreateTimer();
            languageRefreshTimer.Interval = TimeSpan.FromSeconds(1);
            languageRefreshTimer.Tick += OnLanguageRefreshTimerTick;
        }

        if (!languageRefreshTimer.IsRunning)
            languageRefreshTimer.Start();
    }

    private void StopLanguageRefreshTimer()
    {
        if (languageRefreshTimer?.IsRunning == true)
            languageRefreshTimer.Stop();
    }

    private async void OnLanguageRefreshTimerTick(object? sender, EventArgs e) =>
        await RefreshLanguageAsync();

    /// <summary>
    /// Reads the configuration on every tick but acts only when the resolved language differs,
    /// ignoring case: a saved "EN" against a current "en" does nothing. A real change relabels the
    /// page and reloads the licence text in the new language.
    /// </summary>
    private async Task RefreshLanguageAsync()
    {
        if (isRefreshingLanguage)
            return;

        AppConfiguration current = configurationService.Load();
        string selected = ApplicationLanguageService.Resolve(current.Language);
        if (string.Equals(selected, language, StringComparison.OrdinalIgnoreCase))
            return;

        isRefreshingLanguage = true;
        try
        {
            ConfigureLanguage();
            // Skipped while busy, so no load is started during an activation that holds the
            // overlay.
            if (initialDataLoaded && !isBusy)
                await LoadInitialDataAsync();
        }
        finally
        {
            isRefreshingLanguage = false;
        }
    }

    /// <summary>
    /// The culture is applied before any label is set, then the method indicators are redrawn.
    /// </summary>
    private void ConfigureLanguage()
    {
        AppConfiguration configuration = configurationService.Load();
        language = ApplicationLanguageService.Resolve(configuration.Language);
        ApplicationLanguageService.ApplyCulture(language);

        LicenseStatusHeaderLabel.Text = Text("LicenseStatusHeader");
        LicenseStatusDescriptionLabel.Text = Text("LicenseStatusDescription");
        AuthorizationHeaderLabel.Text = Text("AuthorizationHeader");
        AuthorizationDescriptionLabel.Text = Text("AuthorizationDescription");
        GetLicenseNowLabel.Text = Text("GetLicenseNow");
        GetLicenseDescriptionLabel.Text = Text("GetLicenseDescription");
        SelectLicenseFileLabel.Text = Text("SelectLicenseFile");
        SelectLicenseFileDescriptionLabel.Text = Text("SelectLicenseFileDescription");
        HardwareIdCaptionLabel.Text = Text("HardwareIdCaption");
        InsertCodesHeaderLabel.Text = Text("InsertCodesHeader");
        InsertCodesDescriptionLabel.Text = Text("InsertCodesDescription");
        EnterCodeCaptionLabel.Text = Text("EnterCodeCaption");
        EnableMultipleCodesButton.Text = Text("AddAdditionalCodes");
        AddCodeButton.Text = Text("Add");
        DeleteButtonText = Text("Delete");
        InternetInformationLabel.Text = Text("InternetInformation");
        ProxyButton.Text = Text("ProxyConfiguration");
        LicenseFileHeaderLabel.Text = Text("SelectLicenseFileHeader");
        LicenseFileDescriptionLabel.Text = Text("SelectLicenseFileViewDescription");
        LicenseFileCaptionLabel.Text = Text("LicenseFileCaption");
        ChooseLicenseFileButton.Text = Text("ChooseFile");
        SummaryHeaderLabel.Text = Text("SummaryHeader");
        BackButton.Text = Text("Back");
        NextButton.Text = Text("Next");
        CloseButton.Text = Text("Close");
        CancelButton.Text = Text("Cancel");
        ProxyHeaderLabel.Text = Text("ProxyHeader");
        ProxyAddressLabel.Text = Text("Address");
        ProxyPortLabel.Text = Text("Port");
        ProxyCredentialsLabel.Text = Text("CredentialsRequired");
        ProxyUserNameLabel.Text = Text("UserName");
        ProxyPasswordLabel.Text = Text("Password");
        ProxyTestButton.Text = Text("TestConnection");
        ProxyOkButton.Text = Text("Ok");
        ProxyCancelButton.Text = Text("Cancel");
        UpdateActivationMethodVisuals();
    }

    /// <summary>
    /// Both service calls start before either is awaited, so they run together. WhenAll throws if
    /// either fails, and awaiting the finished tasks afterwards only reads their results. On any
    /// failure, both fields show the error and unavailable texts, and the exception is logged.
    /// </summary>
    private async Task LoadInitialDataAsync()
    {
        SetBusy(true, Text("LoadingLicenseInformation"));
        try
        {
            var licenseTask = activationService.GetLicenseInformationAsync(language);
            var hardwareTask = activationService.GetHardwareIdAsync(language);
            await Task.WhenAll(licenseTask, hardwareTask);
            LicenseInformationEditor.Text = await licenseTask;
            HardwareIdLabel.Text = await hardwareTask;
        }
        catch (Exception ex)
        {
            LicenseInformationEditor.Text = Text("Error") + ": " + ex.Message;
            HardwareIdLabel.Text = Text("Unavailable");
            ApplicationLogService.Write("PS Activator", "Could not load activation information.", ex);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Exactly one page is visible at a time. Back appears only on the three middle steps, and on
    /// Summary, Close replaces Next and Cancel. Focus is posted to the main thread so it runs after
    /// the visibility change.
    /// </summary>
    private void ShowStep(WizardStep step)
    {
        currentStep = step;
        LicenseStatusPage.IsVisible = currentStep == WizardStep.LicenseStatus;
        AuthorizationPage.IsVisible = currentStep == WizardStep.AuthorizationMethod;
        InsertCodesPage.IsVisible = currentStep == WizardStep.ActivationCodes;
        LicenseFilePage.IsVisible = currentStep == WizardStep.LicenseFile;
        SummaryPage.IsVisible = currentStep == WizardStep.Summary;
        BackButton.IsVisible = currentStep is WizardStep.AuthorizationMethod or WizardStep.ActivationCodes or WizardStep.LicenseFile;
        NextButton.IsVisible = currentStep != WizardStep.Summary;
        CloseButton.IsVisible = currentStep == WizardStep.Summary;
        CancelButton.IsVisible = currentStep != WizardStep.Summary;
        if (currentStep == WizardStep.ActivationCodes)
            MainThread.BeginInvokeOnMainThread(() => CodeEntry.Focus());
    }

    /// <summary>
    /// The isBusy check blocks a second activation from rapid clicks. The first two steps only
    /// navigate, while the last two run an activation that moves to Summary by itself.
    /// </summary>
    private async void OnNextClicked(object? sender, EventArgs e)
    {
        if (isBusy)
            return;

        switch (currentStep)
        {
            case WizardStep.LicenseStatus:
                selectedActivationMethod = ActivationMethod.ActivationCodes;
                UpdateActivationMethodVisuals();
                ShowStep(WizardStep.AuthorizationMethod);
                break;

            case WizardStep.AuthorizationMethod when selectedActivationMethod == ActivationMethod.LicenseFile:
                ShowStep(WizardStep.LicenseFile);
                break;

            // Leaving for the codes step deletes any cached licence copy and clears its entry, so
            // no earlier file selection is carried forward.
            case WizardStep.AuthorizationMethod:
                CleanupSelectedLicenseFile();
                LicenseFileEntry.Text = string.Empty;
                ShowStep(WizardStep.ActivationCodes);
                break;

            case WizardStep.ActivationCodes:
                await ActivateCodesAsync();
                break;

            case WizardStep.LicenseFile:
                await ActivateLicenseFileAsync();
                break;
        }
    }

    private void OnActivationMethodTapped(object? sender, TappedEventArgs e)
    {
        selectedActivationMethod = sender == LicenseFileOption ? ActivationMethod.LicenseFile : ActivationMethod.ActivationCodes;
        UpdateActivationMethodVisuals();
    }

    /// <summary>
    /// Dots and stroke colours mirror selectedActivationMethod: the selected option gets the first
    /// colour and the other option gets the second.
    /// </summary>
    private void UpdateActivationMethodVisuals()
    {
        bool codeSelected = selectedActivationMethod == ActivationMethod.ActivationCodes;
        CodeActivationDot.IsVisible = codeSelected;
        LicenseFileDot.IsVisible = !codeSelected;
        CodeActivationIndicator.Stroke = codeSelected ? Color.FromArgb("#111111") : Color.FromArgb("#6B6B6B");
        LicenseFileIndicator.Stroke = codeSelected ? Color.FromArgb("#6B6B6B") : Color.FromArgb("#111111");
    }

    /// <summary>
    /// LicenseStatus and Summary fall through to the default; Back is hidden on both.
    /// </summary>
    private void OnBackClicked(object? sender, EventArgs e)
    {
        if (isBusy)
            return;

        WizardStep target = currentStep switch
        {
            WizardStep.AuthorizationMethod => WizardStep.LicenseStatus,
            WizardStep.ActivationCodes => WizardStep.AuthorizationMethod,
            WizardStep.LicenseFile => WizardStep.AuthorizationMethod,
            _ => WizardStep.LicenseStatus
        };
        ShowStep(target);
    }

    /// <summary>
    /// Moves any text typed in the single entry into the list before switching panels, so it is
    /// kept when multi-code mode starts.
    /// </summary>
    private void OnEnableMultipleCodesClicked(object? sender, EventArgs e)
    {
        AddCode(CodeEntry.Text);
        CodeEntry.Text = string.Empty;
        SingleCodePanel.IsVisible = false;
        MultipleCodesPanel.IsVisible = true;
        MainThread.BeginInvokeOnMainThread(() => AdditionalCodeEntry.Focus());
    }

    private void OnAddCodeClicked(object? sender, EventArgs e) => AddAdditionalCode();
    /// <summary>
    /// Discarded task; ActivateCodesAsync catches failures of the activation call itself.
    /// </summary>
    private void OnCodeEntryCompleted(object? sender, EventArgs e) => _ = ActivateCodesAsync();
    private void OnAdditionalCodeCompleted(object? sender, EventArgs e) => AddAdditionalCode();

    private void AddAdditionalCode()
    {
        AddCode(AdditionalCodeEntry.Text);
        AdditionalCodeEntry.Text = string.Empty;
        AdditionalCodeEntry.Focus();
    }

    /// <summary>
    /// Null, empty or whitespace input is ignored silently. A duplicate is rejected ignoring case:
    /// adding "abc-1" when "ABC-1" is present shows an alert and adds nothing. The log records only
    /// the count, never the code.
    /// </summary>
    private void AddCode(string? code)
    {
        code = code?.Trim();
        if (string.IsNullOrWhiteSpace(code))
            return;

        if (codes.Contains(code, StringComparer.OrdinalIgnoreCase))
        {
            _ = DisplayAlertAsync(Text("Error"), Text("CodeAlreadyAdded"), Text("Ok"));
            return;
        }

        codes.Add(code);
        ApplicationLogService.Write("PS Activator", $"Activation code added to the current session. Code count: {codes.Count}.");
    }

    private void OnDeleteCodeClicked(object? sender, EventArgs e)
    {
        // CommandParameter carries the code string; Remove uses exact matching, which works
        // because stored codes are already trimmed.
        if (sender is Button { CommandParameter: string code })
        {
            codes.Remove(code);
            ApplicationLogService.Write("PS Activator", $"Activation code removed from the current session. Code count: {codes.Count}.");
        }
    }

    /// <summary>
    /// Text still in CodeEntry is added first, so one typed code and Next is enough without
    /// pressing Add. The list is copied with ToList before the call. Success and failure both end
    /// on Summary, and the codes stay in the list.
    /// </summary>
    private async Task ActivateCodesAsync()
    {
        if (isBusy)
            return;

        AddCode(CodeEntry.Text);
        CodeEntry.Text = string.Empty;
        if (codes.Count == 0)
        {
            await DisplayAlertAsync(Text("Error"), Text("NoCode"), Text("Ok"));
            return;
        }

        SetBusy(true, Text("Activating"));
        try
        {
            ActivationResult result = await activationService.ActivateAsync(codes.ToList(), proxySettings, language);
            SummaryEditor.Text = result.Summary;
            ShowStep(WizardStep.Summary);
        }
        catch (Exception ex)
        {
            ShowActivationError(ex);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Only files ending in .uin, ignoring case, are accepted. The file is copied under a random
    /// name into the cache folder, after any previous copy is deleted, so the original is never
    /// touched. On any exception the partial copy is removed and the message is shown.
    /// </summary>
    private async void OnChooseLicenseFileClicked(object? sender, EventArgs e)
    {
        try
        {
            FileResult? result = await FilePicker.Default.PickAsync(new PickOptions { PickerTitle = Text("FilePickerTitle") });
            if (result is null)
                return;

            if (!IOPath.GetExtension(result.FileName).Equals(".uin", StringComparison.OrdinalIgnoreCase))
            {
                await DisplayAlertAsync(Text("Error"), Text("InvalidLicenseFile"), Text("Ok"));
                return;
            }

            CleanupSelectedLicenseFile();
            string directory = IOPath.Combine(FileSystem.CacheDirectory, "PS Activator");
            Directory.CreateDirectory(directory);
            selectedLicenseFilePath = IOPath.Combine(directory, $"{Guid.NewGuid():N}.uin");
            // Both streams are disposed before the entry text is set, so the copy is complete
            // before its path can be used.
            await using Stream source = await result.OpenReadAsync();
            await using FileStream destination = File.Create(selectedLicenseFilePath);
            await source.CopyToAsync(destination);
            LicenseFileEntry.Text = string.IsNullOrWhiteSpace(result.FullPath)
                ? result.FileName
                : result.FullPath;
        }
        catch (Exception ex)
        {
            CleanupSelectedLicenseFile();
            await DisplayAlertAsync(Text("Error"), ex.Message, Text("Ok"));
        }
    }

    /// <summary>
    /// Checks run in order: no selection, missing copy, wrong extension. The finally block deletes
    /// the cached copy whatever the outcome, so a retry needs the file to be picked again.
    /// </summary>
    private async Task ActivateLicenseFileAsync()
    {
        string? path = selectedLicenseFilePath;
        if (string.IsNullOrWhiteSpace(path))
        {
            await DisplayAlertAsync(Text("Error"), Text("NoLicenseFile"), Text("Ok"));
            return;
        }

        if (!File.Exists(path))
        {
            await DisplayAlertAsync(Text("Error"), Text("LicenseFileNotFound"), Text("Ok"));
            return;
        }

        if (!IOPath.GetExtension(path).Equals(".uin", StringComparison.OrdinalIgnoreCase))
        {
            await DisplayAlertAsync(Text("Error"), Text("InvalidLicenseFile"), Text("Ok"));
            return;
        }

        SetBusy(true, Text("ActivatingLicenseFile"));
        try
        {
            ActivationResult result = await activationService.ActivateLicenseFileAsync(path, language);
            SummaryEditor.Text = result.Summary;
            ShowStep(WizardStep.Summary);
        }
        catch (Exception ex)
        {
            ShowActivationError(ex);
        }
        finally
        {
            CleanupSelectedLicenseFile();
            SetBusy(false);
        }
    }

    /// <summary>
    /// Failures go to the same Summary page as results, with the localized prefix above the
    /// exception message.
    /// </summary>
    private void ShowActivationError(Exception ex)
    {
        SummaryEditor.Text = Text("ActivationFailed") + Environment.NewLine + ex.Message;
        ShowStep(WizardStep.Summary);
        ApplicationLogService.Write("PS Activator", "Activation failed with an unhandled error.", ex);
    }

    /// <summary>
    /// Fields are refilled from the saved settings on every open, so edits from a cancelled dialog
    /// are discarded.
    /// </summary>
    private void OnProxyClicked(object? sender, EventArgs e)
    {
        ProxyAddressEntry.Text = proxySettings.Address;
        ProxyPortEntry.Text = proxySettings.Port.ToString();
        proxyCredentialsRequired = proxySettings.UseCredentials;
        ProxyUserNameEntry.Text = proxySettings.UserName;
        ProxyPasswordEntry.Text = proxySettings.Password;
        UpdateProxyCredentialsPanel();
        ProxyOverlay.IsVisible = true;
        MainThread.BeginInvokeOnMainThread(() => ProxyAddressEntry.Focus());
    }

    /// <summary>
    /// Toggles only the dialog flag; it is saved to proxySettings only on OK.
    /// </summary>
    private void OnProxyCredentialsTapped(object? sender, TappedEventArgs e)
    {
        proxyCredentialsRequired = !proxyCredentialsRequired;
        UpdateProxyCredentialsPanel();
    }

    /// <summary>
    /// Tests the values in the dialog, not the saved ones; invalid input has already been reported
    /// by TryReadProxySettings.
    /// </summary>
    private async void OnProxyTestClicked(object? sender, EventArgs e)
    {
        if (!TryReadProxySettings(out ProxySettings? settings))
            return;

        SetProxyBusy(true);
        try
        {
            bool success = await activationService.TestProxyAsync(settings!);
            await DisplayAlertAsync(Text("ConnectionTest"), success ? Text("ConnectionSucceeded") : Text("ConnectionFailed"), Text("Ok"));
        }
        catch (Exception ex)
        {
            ApplicationLogService.Write("PS Activator", "Proxy connection test failed.", ex);
            await DisplayAlertAsync(Text("ConnectionTest"), Text("ConnectionFailed") + Environment.NewLine + ex.Message, Text("Ok"));
        }
        finally
        {
            SetProxyBusy(false);
        }
    }

    private void OnProxyOkClicked(object? sender, EventArgs e)
    {
        if (!TryReadProxySettings(out ProxySettings? settings))
            return;

        // proxySettings is readonly, so the accepted values are copied field by field into the
        // shared instance.
        proxySettings.Address = settings!.Address;
        proxySettings.Port = settings.Port;
        proxySettings.UseCredentials = settings.UseCredentials;
        proxySettings.UserName = settings.UserName;
        proxySettings.Password = settings.Password;
        ApplicationLogService.Write("PS Activator", $"Proxy settings updated. Configured: {proxySettings.IsConfigured}. Credentials: {proxySettings.UseCredentials}.");
        ProxyOverlay.IsVisible = false;
    }

    private void OnProxyCancelClicked(object? sender, EventArgs e) => ProxyOverlay.IsVisible = false;

    /// <summary>
    /// Empty address with an empty or "0" port is valid and means no proxy, with port 0. Otherwise
    /// the port must parse to 1–65535 and the address must be non-empty: "host" with "8080" passes,
    /// while "" with "8080" or "host" with "" shows an alert and returns false. The user name is
    /// trimmed but the password is not.
    /// </summary>
    private bool TryReadProxySettings(out ProxySettings? settings)
    {
        settings = new ProxySettings
        {
            Address = ProxyAddressEntry.Text?.Trim() ?? string.Empty,
            UseCredentials = proxyCredentialsRequired,
            UserName = ProxyUserNameEntry.Text?.Trim() ?? string.Empty,
            Password = ProxyPasswordEntry.Text ?? string.Empty
        };

        string portText = ProxyPortEntry.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(settings.Address) &&
            (string.IsNullOrWhiteSpace(portText) || portText == "0"))
        {
            settings.Port = 0;
            return true;
        }

        if (!int.TryParse(portText, out int port) || port is < 1 or > 65535 || string.IsNullOrWhiteSpace(settings.Address))
        {
            _ = DisplayAlertAsync(Text("Error"), Text("InvalidAddressOrPort"), Text("Ok"));
            return false;
        }

        settings.Port = port;
        return true;
    }

    /// <summary>
    /// The flag enables only the password entry and greys its border when off; the user name entry
    /// always stays enabled.
    /// </summary>
    private void UpdateProxyCredentialsPanel()
    {
        bool enabled = proxyCredentialsRequired;
        ProxyCredentialsCheckMark.IsVisible = enabled;
        ProxyCredentialsIndicator.Stroke = enabled
            ? Color.FromArgb("#111111")
            : Color.FromArgb("#6B6B6B");
        ProxyUserNameEntry.IsEnabled = true;
        ProxyUserNameEntry.Opacity = 1;
        ProxyPasswordEntry.IsEnabled = enabled;
        ProxyPasswordEntry.Opacity = 1;
        ProxyPasswordBorder.BackgroundColor = enabled ? Colors.White : Color.FromArgb("#E1E1E1");
    }

    private void SetProxyBusy(bool value)
    {
        ProxyBusyOverlay.IsVisible = value;
        ProxyBusyIndicator.IsRunning = value;
    }

    /// <summary>
    /// The cached copy is deleted before quitting, because nothing runs after Quit.
    /// </summary>
    private void OnCloseClicked(object? sender, EventArgs e)
    {
        CleanupSelectedLicenseFile();
        Application.Current?.Quit();
    }

    /// <summary>
    /// Delete errors are swallowed, and the path is always cleared, so a failed delete is not tried
    /// again.
    /// </summary>
    private void CleanupSelectedLicenseFile()
    {
        if (string.IsNullOrWhiteSpace(selectedLicenseFilePath))
            return;

        try { File.Delete(selectedLicenseFilePath); }
        catch { }
        selectedLicenseFilePath = null;
    }

    /// <summary>
    /// One flag drives the overlay, the spinner and all four navigation buttons; a null message
    /// clears the label.
    /// </summary>
    private void SetBusy(bool value, string? message = null)
    {
        isBusy = value;
        BusyOverlay.IsVisible = value;
        BusyIndicator.IsRunning = value;
        BusyLabel.Text = message ?? string.Empty;
        BackButton.IsEnabled = !value;
        NextButton.IsEnabled = !value;
        CloseButton.IsEnabled = !value;
        CancelButton.IsEnabled = !value;
    }

    /// <summary>
    /// Looks up the key in the current language, so it must be called after ConfigureLanguage has
    /// set that field.
    /// </summary>
    private string Text(string key) => ActivatorStrings.Get(key, language);
}
