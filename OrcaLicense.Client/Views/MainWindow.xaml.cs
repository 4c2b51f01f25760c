/*
 * Runs the desktop license client's main window, which activates a device license, lists the print
 * files the license allows, and takes one print job at a time from reservation through download
 * and slicer hand-off to confirmation or cancellation. Startup restores settings, cleans up after
 * an interrupted job, runs diagnostics and a connection test, starts the optional v3 universal
 * client and may check a stored key automatically. The license state, API token, current
 * reservation, downloaded file path and file hash are fields shared by every handler.
 * UpdateReservationAvailability turns that state into button availability, so a job must go
 * reserve, download, open and then confirm or cancel. A heartbeat manager keeps the token alive
 * and, on failure, revokes it, which locks reservations again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using GarraVel.Client.Exceptions;
using GarraVel.Client.Models;
using GarraVel.Client.Services;
using Microsoft.Win32;

namespace GarraVel.Client.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Persists ClientSettings. Every path that changes PartLicenseId, PrintProfileId or ApiToken
    /// saves through it, so a restart resumes with the last selection and token.
    /// </summary>
    private readonly SettingsService _settingsService = new();
    private readonly ClientLogger _clientLogger = new();
    private readonly SupportDiagnosticService _supportDiagnosticService = new();
    /// <summary>
    /// Built in the constructor rather than inline because it needs the shared HttpClient created
    /// there.
    /// </summary>
    private readonly ClientSelfDiagnosticService _selfDiagnosticService;
    /// <summary>
    /// Stores the stage of the running print job ("reserved", "protected", "slicer-opened") so the
    /// next start can remove leftover temporary files.
    /// </summary>
    private readonly RecoveryManager _recoveryManager = new();
    private readonly TempFileManager _tempFileManager = new();
    private readonly UniversalClientIdentityStore _universalIdentityStore = new();
    /// <summary>
    /// One HttpClient with proxy use switched off, shared by the diagnostic, license API and
    /// security event services and by the startup connection test.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly LicenseApiClient _apiClient;
    /// <summary>
    /// Null until InitializeUniversalClientAsync succeeds. If v3 setup fails it stays null and only
    /// the v1 license flow runs.
    /// </summary>
    private TELSAREX.UniversalClientSdk.UniversalLicenseClient? _universalClient;
    private TELSAREX.UniversalClientSdk.ClientConfigResponse? _universalConfiguration;
    private ClientSettings _settings = new();
    private readonly CancellationTokenSource _shutdownTokenSource = new();

    /// <summary>
    /// The one active print reservation. Non-null disables Reserve and enables Download, Cancel
    /// and, once a file exists, Open and Confirm.
    /// </summary>
    private ReserveData? _currentReservation;
    /// <summary>
    /// Device id returned by the last successful register or check. It stays 0 until then, and the
    /// heartbeat metrics send null in that case.
    /// </summary>
    private long _currentDeviceId;
    /// <summary>
    /// Full path of the decrypted temporary 3MF file. It is cleared only after
    /// DeleteTemporaryPrintFile has confirmed the file is gone from disk.
    /// </summary>
    private string? _downloadedFilePath;
    /// <summary>
    /// SHA-256 model hash computed after watermarking. The same value is sent to the server,
    /// compared again before the slicer opens and sent with the confirmation.
    /// </summary>
    private string? _currentFileHash;
    private readonly SecurityEventService _securityEventService;
    private readonly PrintFileProtectionService _printFileProtection;
    private Timer? _temporaryFileTimer;
    private readonly HeartbeatManager _heartbeatManager;
    /// <summary>
    /// Local view of license validity. Set only through SetLicenseValid, so the catalog button and
    /// reservation buttons always follow it.
    /// </summary>
    private bool _licenseIsValid;
    private IReadOnlyList<LicenseCatalogItem> _catalogItems = Array.Empty<LicenseCatalogItem>();
    private LicenseCatalogItem? _selectedCatalogItem;
    /// <summary>
    /// Binary semaphore that makes license checks mutually exclusive. It is taken with a zero
    /// timeout, so overlapping requests are skipped rather than queued.
    /// </summary>
    private readonly SemaphoreSlim _licenseActionGate = new(initialCount: 1, maxCount: 1);
    /// <summary>
    /// Minimum gap between a successful check and the next manual one while the license is still
    /// valid. Automatic checks do not go through this cooldown.
    /// </summary>
    private static readonly TimeSpan ManualLicenseCheckCooldown = TimeSpan.FromSeconds(15);
    /// <summary>
    /// MinValue makes the elapsed time huge before the first success, so the cooldown cannot block
    /// the first manual check.
    /// </summary>
    private DateTime _lastSuccessfulLicenseCheckUtc = DateTime.MinValue;

    /// <summary>
    /// Builds the services in dependency order: the shared HttpClient first, then the services that
    /// take it, then the heartbeat manager whose callbacks use the API client. Everything that
    /// needs settings waits for Loaded, because settings are loaded asynchronously there.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();

        // Height and maximum height are both 80 % of the work area. On a 1040-pixel work area the
        // window is fixed at 832 pixels tall, and WPF's minimum-height rules aside, it cannot grow
        // past that.
        var workArea = SystemParameters.WorkArea;
        Height = workArea.Height * 0.8;
        MaxHeight = workArea.Height * 0.8;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // Runs before any service exists. It relies only on the temp and log managers and on
        // LogTextBox, which InitializeComponent has already created.
        CleanupOldTemporaryFiles();

        var httpHandler = new HttpClientHandler { UseProxy = false };
        _httpClient = new HttpClient(httpHandler);
        _selfDiagnosticService = new ClientSelfDiagnosticService(_httpClient);
        _apiClient = new LicenseApiClient(_httpClient, AppendLog);
        _securityEventService = new SecurityEventService(_httpClient);
        _printFileProtection = new PrintFileProtectionService(
            securityEventService: _securityEventService);
        // Adds the "SCHUTZ:" prefix only when the message lacks it (case-insensitive). A
        // protection warning is therefore tagged exactly once in the log.
        _printFileProtection.Warning += message =>
        {
            string line = message.StartsWith(
                "SCHUTZ:",
                StringComparison.OrdinalIgnoreCase)
                ? message
                : $"SCHUTZ: {message}";
            AppendLog(line);
        };
        // Heartbeats send with the current token through SendHeartbeatAsync. A blocked device
        // triggers RetryBlockedDeviceAsync. Both stop when the shutdown token is cancelled on
        // close.
        _heartbeatManager = new HeartbeatManager(
            SendHeartbeatAsync,
            RetryBlockedDeviceAsync,
            _shutdownTokenSource.Token,
            AppendLog);
        _heartbeatManager.HeartbeatSucceeded += HeartbeatManager_HeartbeatSucceeded;
        _heartbeatManager.DeviceBlocked += HeartbeatManager_DeviceBlocked;
        _heartbeatManager.HeartbeatFailed += HeartbeatManager_HeartbeatFailed;
        Loaded += MainWindow_Loaded;
        Closing += MainWindow_Closing;
        Closed += MainWindow_Closed;
        PreviewKeyDown += MainWindow_PreviewKeyDown;

        // Sets the initial button states: no valid license and no reservation, so Reserve,
        // Download, Open, Confirm and Cancel all start disabled.
        UpdateReservationAvailability();
    }

    /// <summary>
    /// async void event handler. Each startup step is awaited in turn, so the diagnostics,
    /// connection test and v3 initialization run against the settings just loaded and shown in the
    /// form.
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Replaces the default settings before anything reads _settings. Every later step depends
        // on this value.
        _settings = await _settingsService.LoadAsync();
        ApplySettingsToForm();
        AppendLog("Client gestartet.");
        string? logCleanupMessage = _supportDiagnosticService.CleanupOldLogs();
        if (!string.IsNullOrWhiteSpace(logCleanupMessage))
        {
            AppendLog(logCleanupMessage);
        }
        // Recovery runs before any new job can exist. It only removes files from an earlier,
        // interrupted run.
        await RecoverInterruptedPrintAsync();
        await RunSelfDiagnosticsAsync();
        await TestServerConnectionAsync();
        await InitializeUniversalClientAsync();

        // Silent check (showErrors: false), so a failed automatic check is logged rather than
        // shown as a dialog on startup.
        if (!string.IsNullOrWhiteSpace(_settings.LicenseKey))
        {
            AppendLog("Gespeicherter Lizenzschlüssel gefunden. Automatische Lizenzprüfung wird gestartet.");
            await ExecuteLicenseActionAsync(register: false, showErrors: false);
        }

        // Checked again after the automatic license check. The prompt appears only when no key is
        // stored at all, and only the first time the marker file is missing.
        if (string.IsNullOrWhiteSpace(_settings.LicenseKey))
        {
            string marker = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GarraVel",
                "personal-license-first-start-shown.flag");

            // The marker is written before the dialog is shown. The prompt therefore does not come
            // back on later starts even if the user answers No. If the write fails, the prompt
            // returns on the next start.
            if (!File.Exists(marker))
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(marker)!);
                    File.WriteAllText(marker, DateTime.UtcNow.ToString("O"));
                }
                catch (Exception ex)
                {
                    AppendLog(
                        "Erststart-Hinweis konnte nicht als angezeigt markiert werden: " +
                        ex.Message);
                }

                var answer = MessageBox.Show(
                    this,
                    "Für die Nutzung des TELSAREX OrcaLicense Clients können Sie kostenlos eine persönliche Testlizenz anfordern.\n\n" +
                    "Nach dem Absenden Ihrer Daten wird Ihre persönliche Lizenz erstellt und per E-Mail zugesendet.\n\n" +
                    "Bitte beachten Sie: Die Bearbeitung kann 2–3 Tage dauern.\n\n" +
                    "Möchten Sie Ihre persönliche Lizenz jetzt anfordern?",
                    "Kostenlose persönliche Testlizenz",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information);

                if (answer == MessageBoxResult.Yes)
                {
                    try
                    {
                        // TryReadSettings shows its own validation message and returns false. With
                        // invalid IDs or URL in the form, the request window silently does not
                        // open.
                        if (TryReadSettings(out var settings))
                        {
                            var currentHardwareHash = HardwareFingerprint.CreateHash();
                            var clientVersion = typeof(MainWindow).Assembly.GetName().Version?.ToString() ?? "unbekannt";
                            var requestWindow = new PersonalLicenseRequestWindow(
                                _apiClient,
                                settings,
                                currentHardwareHash,
                                clientVersion,
                                _shutdownTokenSource.Token)
                            {
                                Owner = this
                            };
                            requestWindow.ShowDialog();
                        }
                    }
                    catch (Exception exception)
                    {
                        MessageBox.Show(
                            this,
                            "Das Fenster für die persönliche Lizenz konnte nicht geöffnet werden.\n\n" +
                            exception.Message,
                            "Persönliche Lizenz",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Reads the saved recovery state. If a previous run ended mid-job, it deletes that job's
    /// temporary files and then clears the state. With no saved state it returns at once.
    /// </summary>
    private async Task RecoverInterruptedPrintAsync()
    {
        try
        {
            RecoveryState? state =
                await _recoveryManager.LoadAsync(_shutdownTokenSource.Token);

            if (state is null)
            {
                return;
            }

            AppendLog(
                $"RECOVERY: Unterbrochener Auftrag {state.JobUuid} " +
                $"(Stufe: {state.Stage}) erkannt.");

            // Cleanup reports counts rather than throwing per file. Clear then runs even if some
            // files could not be deleted, so the same state is not processed again on the next
            // start.
            var cleanup =
                _recoveryManager.CleanupRecoveredFiles(state);

            AppendLog(
                $"RECOVERY: {cleanup.DeletedFiles} temporäre Datei(en) " +
                $"entfernt, {cleanup.FailedFiles} Fehler.");

            _recoveryManager.Clear();
        }
        catch (OperationCanceledException)
            when (_shutdownTokenSource.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            AppendLog(
                "RECOVERY: Wiederherstellung fehlgeschlagen: " +
                exception.Message);
        }
    }

    /// <summary>
    /// Logs one line per diagnostic result as "DIAGNOSE code: OK|FEHLER | name | detail". A failing
    /// check is only logged and does not stop startup.
    /// </summary>
    private async Task RunSelfDiagnosticsAsync()
    {
        try
        {
            AppendLog("DIAGNOSE: Selbstdiagnose wird gestartet.");

            IReadOnlyList<DiagnosticResult> results =
                await _selfDiagnosticService.RunAsync(
                    _settings,
                    _shutdownTokenSource.Token);

            foreach (DiagnosticResult result in results)
            {
                AppendLog(
                    $"DIAGNOSE {result.Code}: " +
                    $"{(result.Success ? "OK" : "FEHLER")} | " +
                    $"{result.Name} | {result.Detail}");
            }
        }
        catch (OperationCanceledException)
            when (_shutdownTokenSource.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            AppendLog(
                "DIAGNOSE: Selbstdiagnose fehlgeschlagen: " +
                exception.Message);
        }
    }

    /// <summary>
    /// Sends one plain GET to the server root as a reachability probe and logs the status and
    /// elapsed time. It reads the address from the text box, which ApplySettingsToForm has already
    /// filled.
    /// </summary>
    private async Task TestServerConnectionAsync()
    {
        if (!Uri.TryCreate(
            ServerUrlTextBox.Text.Trim(),
            UriKind.Absolute,
            out Uri? baseUri))
        {
            AppendLog("HTTP-Grundtest übersprungen: ungültige Server-Adresse.");
            return;
        }

        Uri testUri = new(baseUri, "/");
        AppendLog($"HTTP-Grundtest GET {testUri}");

        Stopwatch stopwatch = Stopwatch.StartNew();

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, testUri);
            // Forces exactly HTTP/1.1 and turns off Expect: 100-continue, so the probe is a single
            // request/response and does not negotiate other protocol versions.
            request.Version = System.Net.HttpVersion.Version11;
            request.VersionPolicy = HttpVersionPolicy.RequestVersionExact;
            request.Headers.ExpectContinue = false;

            // A one-second budget linked with the shutdown token. Whichever fires first cancels
            // the request.
            using var timeoutSource =
                new CancellationTokenSource(TimeSpan.FromSeconds(1));

            using var linkedSource =
                CancellationTokenSource.CreateLinkedTokenSource(
                    timeoutSource.Token,
                    _shutdownTokenSource.Token);

            // ResponseHeadersRead finishes once the headers arrive, so the measured time covers
            // the round trip rather than the body download.
            using var response = await _httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                linkedSource.Token);

            stopwatch.Stop();

            AppendLog(
                $"HTTP-Grundtest: {(int)response.StatusCode} " +
                $"{response.ReasonPhrase} nach " +
                $"{stopwatch.ElapsedMilliseconds} ms");
        }
        catch (OperationCanceledException) when (
            !_shutdownTokenSource.IsCancellationRequested)
        {
            // Reached only when the cancellation did not come from shutdown, which here means the
            // one-second timeout. A shutdown cancellation fails the filter and falls through to
            // the general handler below.
            stopwatch.Stop();

            AppendLog(
                $"HTTP-Grundtest: Timeout nach " +
                $"{stopwatch.ElapsedMilliseconds} ms");
        }
        catch (Exception exception)
        {
            // Handles DNS, connection and TLS errors, and also a cancellation raised by shutdown,
            // since the filter above excludes that case.
            stopwatch.Stop();

            AppendLog(
                $"HTTP-Grundtest fehlgeschlagen nach " +
                $"{stopwatch.ElapsedMilliseconds} ms: " +
                $"{exception.Message}");
        }
    }

    /// <summary>
    /// Sets up the v3 universal client: loads or creates the stored installation and device
    /// identity, bootstraps, fetches the configuration and starts its own heartbeat. Any failure
    /// except shutdown is logged and leaves _universalClient as created or null, while the v1
    /// license flow keeps working.
    /// </summary>
    private async Task InitializeUniversalClientAsync()
    {
        try
        {
            if (!Uri.TryCreate(_settings.ServerUrl, UriKind.Absolute, out Uri? serverUri))
            {
                AppendLog("API v3: Initialisierung übersprungen: ungültige Server-Adresse.");
                return;
            }

            // The identity is persisted, so InstallationId and DeviceId stay the same across
            // restarts instead of registering a new installation each time.
            UniversalClientIdentity identity = await _universalIdentityStore.LoadOrCreateAsync(_shutdownTokenSource.Token);
            // Requests time out after 20 seconds, are retried up to 3 times, and the SDK heartbeat
            // interval has a lower bound of 30 seconds. The capability list tells the server which
            // features this client supports.
            var options = new TELSAREX.UniversalClientSdk.UniversalClientOptions
            {
                ServerUri = serverUri,
                Application = "orca-slicer",
                ClientType = "desktop",
                ClientVersion = typeof(MainWindow).Assembly.GetName().Version?.ToString() ?? "3.0.0.10",
                InstallationId = identity.InstallationId,
                DeviceId = identity.DeviceId,
                Capabilities = new[]
                {
                    "bootstrap",
                    "config",
                    "heartbeat",
                    "license-v1-bridge",
                    "print-reservation-v1"
                },
                Logger = new UniversalSdkLogger(AppendLog),
                RequestTimeout = TimeSpan.FromSeconds(20),
                MaxRetryAttempts = 3,
                MinimumHeartbeatInterval = TimeSpan.FromSeconds(30)
            };

            _universalClient = new TELSAREX.UniversalClientSdk.UniversalLicenseClient(
                options,
                httpClient: null);
            // Event handlers are attached before BootstrapAsync, so the completion event of this
            // first bootstrap is already logged.
            _universalClient.BootstrapCompleted += UniversalClient_BootstrapCompleted;
            _universalClient.HeartbeatCompleted += UniversalClient_HeartbeatCompleted;
            _universalClient.BackgroundError += UniversalClient_BackgroundError;
            TELSAREX.UniversalClientSdk.BootstrapResponse bootstrap = await _universalClient.BootstrapAsync(_shutdownTokenSource.Token);
            // The configuration is read after a successful bootstrap. Its policy name and
            // heartbeat interval are only logged here.
            _universalConfiguration = await _universalClient.GetConfigurationAsync(_shutdownTokenSource.Token);
            AppendLog("API v3 verbunden: " + bootstrap.Server.Name + " " + bootstrap.Server.Version + " (" + bootstrap.Server.Build + ").");
            AppendLog("API v3 Installation: " + bootstrap.Bootstrap.Installation.InstallationId + " | Gerät: " + bootstrap.Bootstrap.Installation.DeviceId);
            AppendLog("API v3 Policy: " + _universalConfiguration.Policy.Name + " | Heartbeat: " + _universalConfiguration.Policy.HeartbeatIntervalSeconds + " Sekunden.");
            // The metrics callback is called for each heartbeat, so every heartbeat reports the
            // current license and reservation state, not a snapshot taken at start.
            await _universalClient.StartHeartbeatAsync(CreateUniversalHeartbeatMetrics, _shutdownTokenSource.Token);
        }
        catch (OperationCanceledException) when (_shutdownTokenSource.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // Failures here are never shown to the user. The log notes that the API v1 license
            // flow stays active.
            AppendLog("API v3 konnte nicht initialisiert werden. Der bestehende Lizenzbetrieb über API v1 bleibt aktiv. " + exception.Message);
        }
    }

    private IReadOnlyDictionary<string, object?> CreateUniversalHeartbeatMetrics()
    {
        // Built fresh for each v3 heartbeat. job_uuid is null and reservation_active false when no
        // job is reserved, and legacy_device_id is null until a v1 check has set a positive id.
        return new Dictionary<string, object?>
        {
            ["license_valid"] = _licenseIsValid,
            ["legacy_device_id"] = _currentDeviceId > 0 ? _currentDeviceId : null,
            ["reservation_active"] = _currentReservation is not null,
            ["job_uuid"] = _currentReservation?.JobUuid,
            ["client_reference"] = _settings.ClientReference,
            ["process_id"] = Environment.ProcessId
        };
    }

    /// <summary>
    /// SDK events can arrive off the UI thread. Invoke marshals the log call to the dispatcher,
    /// although AppendLog would also marshal on its own.
    /// </summary>
    private void UniversalClient_BootstrapCompleted(object? sender, TELSAREX.UniversalClientSdk.BootstrapCompletedEventArgs eventArgs)
    {
        Dispatcher.Invoke(() => AppendLog("API v3 Bootstrap akzeptiert: " + eventArgs.Response.Bootstrap.Accepted));
    }

    private void UniversalClient_HeartbeatCompleted(object? sender, TELSAREX.UniversalClientSdk.HeartbeatCompletedEventArgs eventArgs)
    {
        Dispatcher.Invoke(() => AppendLog(
            "API v3 Heartbeat akzeptiert: " +
            eventArgs.Response.Accepted +
            " | Serverzeit: " +
            eventArgs.Response.ServerTime.ToLocalTime().ToString(
                "dd.MM.yyyy HH:mm:ss",
                CultureInfo.InvariantCulture)));
    }

    private void UniversalClient_BackgroundError(object? sender, TELSAREX.UniversalClientSdk.ClientErrorEventArgs eventArgs)
    {
        Dispatcher.Invoke(() => AppendLog("API v3 Hintergrundfehler: " + eventArgs.Exception.Message));
    }

    /// <summary>
    /// Before the window closes with a reservation still open, asks a running slicer to drop that
    /// job's data. It does this by starting the slicer again with a cleanup argument. It never
    /// cancels the close.
    /// </summary>
    private void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        // Without a reservation there is no job to clean up, so the handler does nothing.
        if (_currentReservation is null)
        {
            return;
        }

        try
        {
            // Per-job cleanup file under the roaming application data folder, named after the job
            // UUID. Its existence is one of the conditions for sending the cleanup request.
            string cleanupFile = Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData),
                "TELSAREX-OrcaSlicer",
                "telsarex-filelicense",
                "cleanup",
                $"{_currentReservation.JobUuid}.txt");

            // Running is detected by process name only. Without a running instance the request is
            // skipped, since the single-instance argument needs one to hand off to.
            bool slicerRunning = Process.GetProcessesByName("TELSAREX-OrcaSlicer").Length > 0;

            AppendLog(
                $"REMOTE CLEANUP CLOSING: Job={_currentReservation.JobUuid} | " +
                $"CleanupFile={File.Exists(cleanupFile)} | " +
                $"SlicerRunning={slicerRunning}");

            if (!File.Exists(cleanupFile) || !slicerRunning)
            {
                return;
            }

            string slicerPath = _settings.OrcaSlicerPath;

            AppendLog(
                $"REMOTE CLEANUP CLOSING: SlicerPath={slicerPath} | " +
                $"Exists={File.Exists(slicerPath)}");

            if (!File.Exists(slicerPath))
            {
                return;
            }

            // The job UUID goes in a cleanup argument together with --single-instance.
            // ArgumentList quotes each entry separately, and no window is created.
            Process.Start(new ProcessStartInfo
            {
                FileName = slicerPath,
                ArgumentList =
                {
                    "--single-instance",
                    $"--telsarex-cleanup-job={_currentReservation.JobUuid}"
                },
                UseShellExecute = false,
                CreateNoWindow = true
            });

            AppendLog(
                "REMOTE CLEANUP CLOSING: Löschanforderung gesendet. Job: " +
                _currentReservation.JobUuid);
        }
        catch (Exception exception)
        {
            AppendLog(
                "REMOTE CLEANUP CLOSING: Fehler: " +
                exception.Message);
        }
    }

    /// <summary>
    /// Shuts down in a fixed order. Cancelling the shutdown token first stops every awaited
    /// operation and the heartbeat loops. The temporary print file is then deleted before the
    /// heartbeat manager and the v3 client are disposed.
    /// </summary>
    private async void MainWindow_Closed(object? sender, EventArgs e)
    {
        // Every operation started with _shutdownTokenSource.Token observes this. The catch filters
        // elsewhere use it to tell a shutdown from a real error.
        _shutdownTokenSource.Cancel();
        _temporaryFileTimer?.Dispose();
        DeleteTemporaryPrintFile();
        _heartbeatManager.Dispose();
        if (_universalClient is not null)
        {
            try
            {
                // Stopping the v3 heartbeat gets at most 3 seconds. If it throws or times out, the
                // error is logged and disposal is skipped.
                using var universalStopTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                await _universalClient.StopHeartbeatAsync(universalStopTimeout.Token);
                await _universalClient.DisposeAsync();
            }
            catch (Exception exception)
            {
                AppendLog("API v3: Beenden des Universal Clients fehlgeschlagen: " + exception.Message);
            }
        }
        // The gate is disposed only if it can be taken without waiting. While a license action
        // still holds it, it is left undisposed, because that action's finally block will call
        // Release.
        if (_licenseActionGate.Wait(0))
        {
            _licenseActionGate.Dispose();
        }
        _shutdownTokenSource.Dispose();
    }

    /// <summary>
    /// Copies _settings into the text boxes. The IDs are formatted with the invariant culture, so
    /// TryReadSettings can parse them back unchanged.
    /// </summary>
    private void ApplySettingsToForm()
    {
        ServerUrlTextBox.Text = _settings.ServerUrl;
        LicenseKeyTextBox.Text = _settings.LicenseKey;
        PartLicenseIdTextBox.Text = _settings.PartLicenseId.ToString(CultureInfo.InvariantCulture);
        PrintProfileIdTextBox.Text = _settings.PrintProfileId.ToString(CultureInfo.InvariantCulture);
        ClientReferenceTextBox.Text = _settings.ClientReference;
        DownloadDirectoryTextBox.Text = _settings.DownloadDirectory;
        OrcaSlicerPathTextBox.Text = _settings.OrcaSlicerPath;
    }

    /// <summary>
    /// Validates the form and builds a new ClientSettings from it. It shows a warning and returns
    /// false on the first invalid field. The order is part ID, profile ID, then server URL, and
    /// each must be positive or absolute.
    /// </summary>
    private bool TryReadSettings(out ClientSettings settings)
    {
        // Gives the out parameter a value on every failure path. Callers must still only use it
        // when true is returned.
        settings = new ClientSettings();

        // "0", "-3" and non-numbers are all rejected. For example, "12" parses to 12 and passes.
        if (!int.TryParse(PartLicenseIdTextBox.Text, out int partLicenseId) || partLicenseId <= 0)
        {
            MessageBox.Show("Bitte eine gültige Bauteillizenz-ID eingeben.", "Eingabefehler", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        if (!int.TryParse(PrintProfileIdTextBox.Text, out int printProfileId) || printProfileId <= 0)
        {
            MessageBox.Show("Bitte eine gültige Druckprofil-ID eingeben.", "Eingabefehler", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        var serverUrl = ServerUrlTextBox.Text.Trim();

        if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
        {
            MessageBox.Show("Bitte eine gültige Server-Adresse eingeben.", "Eingabefehler", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        // ApiToken is taken from the current settings because the form has no field for it. The
        // download directory and slicer path are trimmed but not checked here.
        settings = new ClientSettings
        {
            ServerUrl = serverUrl,
            LicenseKey = LicenseKeyTextBox.Text.Trim(),
            ApiToken = _settings.ApiToken,
            PartLicenseId = partLicenseId,
            PrintProfileId = printProfileId,
            ClientReference = ClientReferenceTextBox.Text.Trim(),
            DownloadDirectory = DownloadDirectoryTextBox.Text.Trim(),
            OrcaSlicerPath = OrcaSlicerPathTextBox.Text.Trim()
        };

        return true;
    }

    /// <summary>
    /// Opens the personal license request dialog on demand, with the form's settings, the hardware
    /// hash and the assembly version ("unbekannt" if none).
    /// </summary>
    private void PersonalLicenseRequest_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!TryReadSettings(out var settings))
            {
                return;
            }

            var currentHardwareHash = HardwareFingerprint.CreateHash();
            var clientVersion = typeof(MainWindow).Assembly.GetName().Version?.ToString() ?? "unbekannt";
            var requestWindow = new PersonalLicenseRequestWindow(
                _apiClient,
                settings,
                currentHardwareHash,
                clientVersion,
                _shutdownTokenSource.Token)
            {
                Owner = this
            };
            requestWindow.ShowDialog();
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                this,
                "Das Fenster für die persönliche Lizenz konnte nicht geöffnet werden.\n\n" + exception.Message,
                "Persönliche Lizenz",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private async void ActivateDevice_Click(object sender, RoutedEventArgs e)
    {
        await ExecuteLicenseActionAsync(register: true);
    }

    /// <summary>
    /// Throttles manual checks. While the license is valid and the last success was less than 15
    /// seconds ago, it logs how long to wait instead of contacting the server.
    /// </summary>
    private async void CheckDevice_Click(object sender, RoutedEventArgs e)
    {
        TimeSpan elapsedSinceSuccessfulCheck =
            DateTime.UtcNow - _lastSuccessfulLicenseCheckUtc;
        // The non-negative test keeps a system clock set backwards from blocking checks. A
        // negative elapsed time falls through and checks at once.
        if (_licenseIsValid &&
            elapsedSinceSuccessfulCheck >= TimeSpan.Zero &&
            elapsedSinceSuccessfulCheck < ManualLicenseCheckCooldown)
        {
            // Rounds the remainder up. After 4.2 s elapsed, 10.8 s remain and 11 is logged. After
            // 14.95 s, 0.05 s remains and 1 is logged.
            int remainingSeconds = Math.Max(
                1,
                (int)Math.Ceiling(
                    (ManualLicenseCheckCooldown - elapsedSinceSuccessfulCheck)
                    .TotalSeconds));
            AppendLog(
                "Lizenzprüfung übersprungen: Lizenz ist bereits gültig. " +
                $"Erneute Prüfung in {remainingSeconds} Sekunde(n) möglich.");
            return;
        }

        await ExecuteLicenseActionAsync(register: false);
    }

    /// <summary>
    /// Performs a register or check against the v1 API. On success it stores the returned token,
    /// marks the license valid, starts the heartbeat and loads the catalog. On failure it marks the
    /// license invalid. A device that is no longer registered is registered again automatically.
    /// showErrors false turns error dialogs into log lines.
    /// </summary>
    private async Task ExecuteLicenseActionAsync(
        bool register,
        bool showErrors = true)
    {
        // Zero-timeout attempt. If a startup check, a button click or a blocked-device retry
        // already holds the gate, this call logs and returns without waiting.
        if (!await _licenseActionGate.WaitAsync(0))
        {
            AppendLog(
                "Lizenzprüfung übersprungen: Eine Prüfung läuft bereits.");
            return;
        }

        try
        {
            // The early returns below are inside the outer try, so the outer finally always
            // releases the gate.
            if (!TryReadSettings(out var settings))
            {
                return;
            }

            // Validation failures show a dialog even when showErrors is false, because they come
            // before the inner try.
            if (string.IsNullOrWhiteSpace(settings.LicenseKey))
            {
                MessageBox.Show("Bitte einen Lizenzschlüssel eingeben.", "Lizenzschlüssel fehlt", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                SetBusy(register ? "Gerät wird aktiviert..." : "Lizenz wird geprüft...");
                AppendLog(">>> ExecuteLicenseActionAsync gestartet");
                // The form values become the active settings and are saved before the server call,
                // so a failed check still keeps the entered key and address.
                _settings = settings;

                AppendLog("Server-Adresse: " + _settings.ServerUrl);
                AppendLog("Speichere Einstellungen...");

                await _settingsService.SaveAsync(_settings);

                AppendLog("Einstellungen gespeichert.");
                AppendLog("Erzeuge Hardware-Fingerprint...");

                var hardwareHash = HardwareFingerprint.CreateHash();

                // Only the first eight characters of the hash are logged. The hash needs at least
                // eight characters, or the range would throw.
                AppendLog($"HardwareHash: {hardwareHash[..8]}...");
                AppendLog(register
                    ? "Sende RegisterDeviceAsync..."
                    : "Sende CheckDeviceAsync...");

                // Tracks whether this run actually registered, including the automatic
                // re-registration below, so the final log line says activated rather than checked.
                bool deviceWasRegistered = register;
                LicenseDeviceData result;

                if (register)
                {
                    result = await _apiClient.RegisterDeviceAsync(
                        settings.ServerUrl,
                        settings.LicenseKey,
                        hardwareHash,
                        _shutdownTokenSource.Token);
                }
                else
                {
                    try
                    {
                        result = await _apiClient.CheckDeviceAsync(
                            settings.ServerUrl,
                            settings.LicenseKey,
                            hardwareHash,
                            _shutdownTokenSource.Token);
                    }
                    catch (DeviceNotRegisteredException exception)
                    {
                        // Only a DeviceNotRegisteredException leads to re-registration. A failure
                        // of that registration goes to the outer handlers like any other error.
                        AppendLog("Gerät ist nicht mehr registriert: " + exception.Message);

                        AppendLog(
                            "Automatische Neuregistrierung wird gestartet.");

                        result = await _apiClient.RegisterDeviceAsync(
                            settings.ServerUrl,
                            settings.LicenseKey,
                            hardwareHash,
                            _shutdownTokenSource.Token);

                        deviceWasRegistered = true;

                        AppendLog(
                            "Automatische Neuregistrierung erfolgreich.");
                    }
                }

                AppendLog("Antwort vom Server erhalten.");

                // A response without a token is treated as a failure, so SetLicenseValid(true) is
                // never reached without a token to send.
                if (string.IsNullOrWhiteSpace(result.ApiToken))
                {
                    throw new InvalidOperationException("Server hat kein Geräte-Token zurückgegeben.");
                }

                AppendLog("API-Token gespeichert.");

                // The new token replaces the old one and is saved at once, so heartbeats and later
                // calls use it and it survives a restart.
                _settings.ApiToken = result.ApiToken;
                await _settingsService.SaveAsync(_settings);

                LicenseStatusTextBlock.Text =
                    $"Lizenzstatus: aktiv | Gerät-ID: {result.DeviceId} | Gültig bis: {(string.IsNullOrWhiteSpace(result.ValidUntil) ? "unbegrenzt" : result.ValidUntil)}";

                AppendLog("Lizenzstatus aktualisiert.");

                _currentDeviceId = result.DeviceId;
                SetLicenseValid(true);
                if (_currentReservation is null)
                {
                    // The status text is reset only when no job is open, so a running job's status
                    // stays visible.
                    StatusTextBlock.Text = "Bereit";
                }
                // Stamped only after every success step has run. This is the start of the
                // manual-check cooldown.
                _lastSuccessfulLicenseCheckUtc = DateTime.UtcNow;

                AppendLog("Starte Heartbeat...");

                // The heartbeat starts only after the token has been saved, because
                // SendHeartbeatAsync reads _settings.ApiToken on each beat.
                _heartbeatManager.SetLicenseActive();

                AppendLog(deviceWasRegistered
                    ? $"Gerät aktiviert. Geräte-ID: {result.DeviceId}"
                    : $"Lizenzprüfung erfolgreich. Geräte-ID: {result.DeviceId}");

                // Loads the catalog with the fresh token. Catalog errors are logged only and do
                // not undo the successful license result.
                await LoadCatalogAsync(showErrors: false);
            }
            catch (OperationCanceledException)
                when (_shutdownTokenSource.IsCancellationRequested)
            {
            }
            catch (DeviceBlockedException exception)
            {
                // A blocked device gets its own state: the license is invalid, but the heartbeat
                // manager is told to retry. The other failures below stop the heartbeat instead.
                SetLicenseValid(false);
                LicenseStatusTextBlock.Text =
                    "Lizenzstatus: vom Administrator gesperrt – automatische Prüfung alle 30 Sekunden";
                AppendLog("Gerät ist gesperrt: " + exception.Message);

                _heartbeatManager.SetDeviceBlocked();
            }
            catch (Exception exception)
            {
                SetLicenseValid(false);
                _heartbeatManager.Stop();

                LicenseStatusTextBlock.Text = "Lizenzstatus: Fehler";

                // The device-limit case is found by matching the server's error text,
                // case-insensitive. It gets an explanatory dialog in place of the generic error
                // dialog.
                if (exception.Message.Contains(
                    "Maximale Geräteanzahl der Lizenz ist erreicht",
                    StringComparison.OrdinalIgnoreCase))
                {
                    AppendLog(
                        "Geräteaktivierung nicht möglich: Maximale Geräteanzahl der Lizenz ist erreicht.");

                    if (showErrors)
                    {
                        MessageBox.Show(
                            "Dieses Gerät kann derzeit nicht aktiviert werden.\n\n" +
                            "Für diesen Lizenzschlüssel ist bereits die maximal zulässige Anzahl von Geräten registriert.\n\n" +
                            "Dies kann zum Beispiel nach einer Windows-Neuinstallation, einem Rechnerwechsel oder beim Verlust der bisherigen Geräteidentität auftreten.\n\n" +
                            "Bitte wenden Sie sich an den Anbieter. Die bisherige Geräteaktivierung kann dort freigegeben werden.\n\n" +
                            "Ihre Lizenz und Ihre Druckdateien bleiben dabei erhalten.",
                            "Geräteaktivierung erforderlich",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }
                }
                else
                {
                    if (showErrors)
                    {
                        HandleError(exception);
                    }
                    else
                    {
                        AppendLog(
                            "Automatische Lizenzprüfung fehlgeschlagen: " +
                            exception.Message);
                    }
                }
            }
            finally
            {
                // Runs after success and every handled failure, so the window is enabled again and
                // the buttons recomputed.
                SetReady();
            }
        }
        finally
        {
            _licenseActionGate.Release();
        }
    }

    /// <summary>
    /// The single setter for _licenseIsValid. The catalog button and the reservation buttons are
    /// updated in the same step, so they never drift from the flag.
    /// </summary>
    private void SetLicenseValid(bool isValid)
    {
        _licenseIsValid = isValid;
        // Null check lets the method run before the named element is assigned.
        if (LoadCatalogButton is not null)
        {
            LoadCatalogButton.IsEnabled = isValid;
        }
        UpdateReservationAvailability();
    }

    private async void LoadCatalog_Click(object sender, RoutedEventArgs e)
    {
        await LoadCatalogAsync(showErrors: true);
    }

    /// <summary>
    /// Fetches the print files allowed by the current token, shows them and selects one. It saves
    /// that selection as the part and profile IDs and updates the reserve button. Without a valid
    /// license and token it only shows a hint.
    /// </summary>
    private async Task LoadCatalogAsync(bool showErrors)
    {
        if (!_licenseIsValid || string.IsNullOrWhiteSpace(_settings.ApiToken))
        {
            CatalogStatusTextBlock.Text = "Bitte zuerst die Lizenz prüfen.";
            return;
        }

        try
        {
            CatalogStatusTextBlock.Text = "Druckdateien werden geladen...";
            LicenseCatalogData catalog = await _apiClient.GetCatalogAsync(
                _settings.ServerUrl,
                _settings.ApiToken,
                _shutdownTokenSource.Token);

            // The list is replaced and the selection cleared before a new one is chosen. Reserve
            // is therefore disabled if the previous item is no longer in the catalog.
            _catalogItems = catalog.Items;
            CatalogDataGrid.ItemsSource = _catalogItems;
            _selectedCatalogItem = null;

            CatalogStatusTextBlock.Text = catalog.Count == 0
                ? "Für diese Lizenz sind keine aktiven Druckdateien verfügbar."
                : $"{catalog.Count} Druckdatei(en) verfügbar.";

            // Prefers the item whose part and profile IDs match the saved settings and falls back
            // to the first item. With saved IDs 7/3 and items [5/1, 7/3], item 7/3 is chosen, and
            // with no match item 5/1 is chosen.
            LicenseCatalogItem? selectedItem = _catalogItems.FirstOrDefault(item => item.PartLicenseId == _settings.PartLicenseId && item.PrintProfileId == _settings.PrintProfileId) ?? _catalogItems.FirstOrDefault();
            if (selectedItem is not null)
            {
                _selectedCatalogItem = selectedItem;
                CatalogDataGrid.SelectedItem = selectedItem;
                CatalogDataGrid.ScrollIntoView(selectedItem);
                PartLicenseIdTextBox.Text = selectedItem.PartLicenseId.ToString(CultureInfo.InvariantCulture);
                PrintProfileIdTextBox.Text = selectedItem.PrintProfileId.ToString(CultureInfo.InvariantCulture);
                SelectedFileTextBlock.Text = selectedItem.PartName;
                SelectedFileDetailsTextBlock.Text = $"{selectedItem.ProjectName} · {selectedItem.ProfileName} · {selectedItem.PrinterModel} · {selectedItem.Material} · Restdrucke: {selectedItem.RemainingPrintsDisplay}";
                // The chosen IDs are written back into the settings and saved, so the next
                // reservation and the next start use them.
                _settings.PartLicenseId = selectedItem.PartLicenseId;
                _settings.PrintProfileId = selectedItem.PrintProfileId;
                await _settingsService.SaveAsync(_settings);
                UpdateReservationAvailability();
            }
            else
            {
                SelectedFileTextBlock.Text = "Keine Druckdatei ausgewählt";
                SelectedFileDetailsTextBlock.Text = "";
                UpdateReservationAvailability();
            }

            AppendLog($"Meine Druckdateien geladen: {catalog.Count} Eintrag/Einträge.");
        }
        catch (OperationCanceledException)
            when (_shutdownTokenSource.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            CatalogStatusTextBlock.Text = "Druckdateien konnten nicht geladen werden.";
            if (showErrors)
            {
                HandleError(exception);
            }
            else
            {
                AppendLog(
                    "Meine Druckdateien konnten nicht geladen werden: " +
                    exception.Message);
            }
        }
    }

    /// <summary>
    /// Mirrors the grid selection into the ID boxes, detail text and saved settings. Clearing the
    /// selection disables Reserve, because UpdateReservationAvailability needs a selected item.
    /// </summary>
    private async void CatalogDataGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        var selected = CatalogDataGrid.SelectedItem as LicenseCatalogItem;
        if (selected is null)
        {
            _selectedCatalogItem = null;
            SelectedFileTextBlock.Text = "Keine Druckdatei ausgewählt";
            SelectedFileDetailsTextBlock.Text = "";
            UpdateReservationAvailability();
            return;
        }

        _selectedCatalogItem = selected;
        PartLicenseIdTextBox.Text = selected.PartLicenseId.ToString(CultureInfo.InvariantCulture);
        PrintProfileIdTextBox.Text = selected.PrintProfileId.ToString(CultureInfo.InvariantCulture);
        SelectedFileTextBlock.Text = selected.PartName;
        SelectedFileDetailsTextBlock.Text = $"{selected.ProjectName} · {selected.ProfileName} · {selected.PrinterModel} · {selected.Material} · Restdrucke: {selected.RemainingPrintsDisplay}";
        // Saving makes the selection the reservation target. Reserve_Click re-reads the same IDs
        // from the text boxes filled above.
        _settings.PartLicenseId = selected.PartLicenseId;
        _settings.PrintProfileId = selected.PrintProfileId;
        await _settingsService.SaveAsync(_settings);
        UpdateReservationAvailability();
        AppendLog($"Druckdatei ausgewählt: {selected.PartName} (Bauteillizenz {selected.PartLicenseId}, Profil {selected.PrintProfileId}).");
    }

    /// <summary>
    /// Derives every job button from the shared state. Reserve needs a valid license, no open job
    /// and a selected item with prints left. Download needs a job without a file. Open and Confirm
    /// need a job whose file still exists on disk. Cancel needs only a job.
    /// </summary>
    private void UpdateReservationAvailability()
    {
        if (ReserveButton is not null)
        {
            // A null RemainingPrints counts as unlimited through the fallback to 1. For example,
            // null enables Reserve, 2 enables it, and 0 disables it.
            ReserveButton.IsEnabled = _licenseIsValid &&
                _currentReservation is null &&
                _selectedCatalogItem is not null &&
                ((_selectedCatalogItem.RemainingPrints ?? 1) > 0);
        }

        if (DownloadButton is not null)
        {
            DownloadButton.IsEnabled = _currentReservation is not null
                                        && string.IsNullOrWhiteSpace(_downloadedFilePath);
        }

        if (OpenSlicerButton is not null)
        {
            // File.Exists is checked each time the buttons are recomputed. A temporary file
            // removed outside the client disables Open and Confirm on the next refresh.
            OpenSlicerButton.IsEnabled = _currentReservation is not null
                                          && !string.IsNullOrWhiteSpace(_downloadedFilePath)
                                          && File.Exists(_downloadedFilePath);
        }

        if (ConfirmButton is not null)
        {
            ConfirmButton.IsEnabled = _currentReservation is not null
                                       && !string.IsNullOrWhiteSpace(_downloadedFilePath)
                                       && File.Exists(_downloadedFilePath);
        }

        if (CancelButton is not null)
        {
            CancelButton.IsEnabled = _currentReservation is not null;
        }
    }

    /// <summary>
    /// Heartbeat callback for the manager. It reads the server URL and token at the time of each
    /// beat, so a new token is used without restarting the manager.
    /// </summary>
    private Task<LicenseDeviceData> SendHeartbeatAsync(
        CancellationToken cancellationToken)
    {
        return _apiClient.HeartbeatAsync(
            _settings.ServerUrl,
            _settings.ApiToken,
            cancellationToken);
    }

    /// <summary>
    /// Retry callback while the device is blocked. Once a check has made the license valid again,
    /// later calls do nothing. Otherwise it runs a silent check, which still goes through the
    /// shared gate.
    /// </summary>
    private async Task RetryBlockedDeviceAsync(
        CancellationToken cancellationToken)
    {
        if (_licenseIsValid)
        {
            return;
        }

        AppendLog("Prüfe, ob das Gerät wieder aktiviert wurde...");

        await ExecuteLicenseActionAsync(
            register: false,
            showErrors: false);
    }

    /// <summary>
    /// Shows the refreshed license data with the local time of the heartbeat. An empty ValidUntil
    /// is shown as unlimited.
    /// </summary>
    private void HeartbeatManager_HeartbeatSucceeded(
        LicenseDeviceData result)
    {
        string validUntil = string.IsNullOrWhiteSpace(result.ValidUntil)
            ? "unbegrenzt"
            : result.ValidUntil;

        LicenseStatusTextBlock.Text =
            $"Lizenzstatus: aktiv | Gerät-ID: {result.DeviceId} | " +
            $"Gültig bis: {validUntil} | Heartbeat: {DateTime.Now:HH:mm:ss}";
    }

    /// <summary>
    /// Blocks reservations but does not stop the heartbeat manager. Retrying is left to the
    /// manager, which calls RetryBlockedDeviceAsync.
    /// </summary>
    private void HeartbeatManager_DeviceBlocked(
        DeviceBlockedException exception)
    {
        SetLicenseValid(false);

        LicenseStatusTextBlock.Text =
            "Lizenzstatus: vom Administrator gesperrt – automatische Prüfung alle 30 Sekunden";

        AppendLog("Heartbeat abgelehnt: " + exception.Message);
    }

    /// <summary>
    /// Any other heartbeat failure discards the token and stops the heartbeat. A new license check
    /// is then needed before a reservation is possible.
    /// </summary>
    private void HeartbeatManager_HeartbeatFailed(Exception exception)
    {
        InvalidateApiToken();
        LicenseStatusTextBlock.Text = "Lizenzstatus: ungültig oder Server nicht erreichbar";

        AppendLog("Heartbeat fehlgeschlagen. Reservierungen wurden gesperrt: " + exception.Message);
    }

    /// <summary>
    /// Saves the form as the active settings. If the server address or license key changed, the
    /// stored token is dropped, because it belonged to the old license connection.
    /// </summary>
    private async void SaveSettings_Click(object sender, RoutedEventArgs e)
    {
        if (!TryReadSettings(out var settings))
        {
            return;
        }

        bool licenseConnectionChanged = !string.Equals(
            _settings.ServerUrl,
            settings.ServerUrl,
            StringComparison.OrdinalIgnoreCase)
            || !string.Equals(
                _settings.LicenseKey,
                settings.LicenseKey,
                StringComparison.Ordinal);

        _settings = settings;
        await _settingsService.SaveAsync(_settings);
        if (licenseConnectionChanged)
        {
            InvalidateApiToken();
            LicenseStatusTextBlock.Text = "Lizenzstatus: nicht geprüft";
            AppendLog(
                "Server-Adresse oder Lizenzschlüssel geändert. Eine neue Lizenzprüfung ist erforderlich.");
        }
        AppendLog("Einstellungen gespeichert.");
    }

    /// <summary>
    /// Reserves one print of the selected file for this device, shows the job UUID and saves
    /// recovery stage "reserved". It refuses when the license is not valid or when the address or
    /// key differ from the ones the token was issued for.
    /// </summary>
    private async void Reserve_Click(object sender, RoutedEventArgs e)
    {
        if (!_licenseIsValid)
        {
            MessageBox.Show(
                "Eine Reservierung ist erst nach erfolgreicher Lizenzprüfung möglich.",
                "Lizenzprüfung erforderlich",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        if (!TryReadSettings(out var settings))
        {
            return;
        }

        // The same comparison as in SaveSettings_Click. Reserving with a changed address or key
        // would send the old token, so it asks for a new check instead.
        if (!string.Equals(_settings.ServerUrl, settings.ServerUrl, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(_settings.LicenseKey, settings.LicenseKey, StringComparison.Ordinal))
        {
            InvalidateApiToken();
            LicenseStatusTextBlock.Text = "Lizenzstatus: nicht geprüft";
            MessageBox.Show(
                "Server-Adresse oder Lizenzschlüssel wurden geändert. Bitte die Lizenz erneut prüfen.",
                "Neue Lizenzprüfung erforderlich",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        var performanceTimer =
            Stopwatch.StartNew();

        try
        {
            SetBusy("Reservierung wird angefordert...");
            // Part, profile and client reference are taken from the form and saved before the
            // request, so the reservation uses exactly what is displayed.
            _settings = settings;
            await _settingsService.SaveAsync(_settings);
            // Setting _currentReservation is what switches the buttons into job mode when SetReady
            // runs in the finally block.
            _currentReservation = await _apiClient.ReserveAsync(
                _settings.ServerUrl,
                _settings.PartLicenseId,
                _settings.PrintProfileId,
                _settings.ClientReference,
                _currentDeviceId,
                _settings.ApiToken);

            JobUuidTextBlock.Text = _currentReservation.JobUuid;
            StatusTextBlock.Text = "Reserviert";
            string remaining = _currentReservation.RemainingPrints?.ToString(CultureInfo.InvariantCulture) ?? "unbegrenzt";
            AppendLog($"Reserviert: {_currentReservation.JobUuid}. Restdrucke: {remaining}. " + $"Gültig für {_currentReservation.ReservationMinutes} " + $"Minuten.");
            AppendLog($"JOB: {_currentReservation.JobUuid} | DEVICE: {_currentDeviceId}");

            // Saved after the reservation succeeds. If the client stops now, the next start finds
            // this job in recovery and cleans up after it.
            await _recoveryManager.SaveAsync(

                new RecoveryState
                {
                    JobUuid =
                        _currentReservation.JobUuid,

                    Stage =
                        "reserved"
                },

                _shutdownTokenSource.Token
            );

            performanceTimer.Stop();

            AppendLog(
                $"PERF BL4201: Reservierung in " +
                $"{performanceTimer.ElapsedMilliseconds} ms abgeschlossen.");
        }
        catch (Exception exception)
        {
            HandleError(exception);
        }
        finally
        {
            SetReady();
        }
    }

    /// <summary>
    /// Downloads and decrypts the job's 3MF file, adds both watermarks, then computes the model
    /// hash, stores it on the server and writes the signed license metadata into the file. It then
    /// protects the file and saves recovery stage "protected". A failure at any step is shown
    /// through HandleError.
    /// </summary>
    private async void Download_Click(object sender, RoutedEventArgs e)
    {
        if (_currentReservation is null)
        {
            MessageBox.Show(
                "Bitte zuerst einen Druckauftrag reservieren.",
                "Kein Druckauftrag",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return;
        }

        var performanceTimer =
            Stopwatch.StartNew();

        try
        {
            SetBusy("Verschlüsselte 3MF-Datei wird geladen und temporär entschlüsselt...");

            // The path is stored as soon as the file exists. If a later step throws, the path
            // stays set, so Download stays disabled and Open or Confirm follow the file's
            // existence.
            _downloadedFilePath = await _apiClient.DownloadAsync(
                _settings.ServerUrl,
                _currentReservation.DownloadUrl,
                _settings.DownloadDirectory,
                _settings.ApiToken,
                _currentReservation.DownloadToken,
                _shutdownTokenSource.Token);

            // The file name is unescaped for display only. The log and all later calls use the
            // stored path unchanged.
            DownloadedFileTextBlock.Text =
                Uri.UnescapeDataString(
                    Path.GetFileName(_downloadedFilePath));

            StatusTextBlock.Text = "Temporär entschlüsselt";

            AppendLog(
                "Temporäre 3MF-Datei bereit: " +
                Path.GetFileName(_downloadedFilePath));

            // 3MF-Anzeigeinformationen schreiben
            var geometricWatermarkService =
                new ThreeMfGeometricWatermarkService(
                    AppendLog);

            // The geometric watermark goes in first and the display watermark second. Open and
            // Confirm validate these same values again with the same job, device and names.
            geometricWatermarkService.AddWatermark(
                _downloadedFilePath,
                _currentReservation.JobUuid,
                _currentDeviceId,
                _currentReservation.CreatorName,
                _currentReservation.CustomerName);

            var watermarkService =
                new ThreeMfWatermarkService(
                    AppendLog);

            watermarkService.AddWatermark(
                _downloadedFilePath,
                _currentReservation.JobUuid,
                _currentDeviceId,
                DateTime.Now,
                _currentReservation.CreatorName,
                _currentReservation.CustomerName);

            // Model-Hash öffentlich berechnen und an den
            // Server übermitteln. Ohne Hash darf die Datei nicht geöffnet
            // werden; Client und alle 3MF-Metadaten müssen übereinstimmen.
            try
            {
                var integrityService =
                    new ThreeMfIntegrityService();

                // The hash is computed after both watermarks have been written, so it covers the
                // watermarked model that is later validated and confirmed.
                _currentFileHash =
                    integrityService.ComputeModelHash(
                        _downloadedFilePath);

                AppendLog(
                    "HASH: SHA256 gespeichert: " +
                    _currentFileHash);

                await _apiClient.StoreHashAsync(
                    _settings.ServerUrl,
                    _currentReservation.JobUuid,
                    _currentFileHash,
                    _settings.ApiToken,
                    _shutdownTokenSource.Token);

                AppendLog(
                    "HASH: Server gespeichert.");

                // The signature is requested after the hash has been stored, and UpdateLicenseData
                // writes the server's file hash and signature into the file together with the job
                // data.
                var signature =
                    await _apiClient.GetSignatureAsync(
                        _settings.ServerUrl,
                        _currentReservation.JobUuid,
                        _settings.ApiToken,
                        _shutdownTokenSource.Token);

                var licenseWatermarkService =
                    new ThreeMfWatermarkService(
                        AppendLog);

                licenseWatermarkService.UpdateLicenseData(
                    _downloadedFilePath,
                    _currentReservation.JobUuid,
                    _currentDeviceId,
                    DateTime.Now,
                    _currentReservation.CreatorName,
                    _currentReservation.CustomerName,
                    signature.FileHash,
                    signature.Signature);
            }
            catch (Exception exception)
            {
                AppendLog(
                    "HASH FEHLER: " +
                    exception.Message);

                // Wraps any hash, signature or metadata error in one InvalidOperationException
                // with the original as inner exception. The outer catch then reports it as a
                // single error.
                throw new InvalidOperationException(
                    "Hash, Signatur oder Lizenzmetadaten konnten nicht " +
                    "sicher abgeschlossen werden.",
                    exception);
            }

            // Protection starts only after every write to the file is finished. The security
            // context gives the protection service the server and token for its events.
            _printFileProtection.ProtectFile(_downloadedFilePath);
            _printFileProtection.SetSecurityContext(
                _settings.ServerUrl,
                _settings.ApiToken);

            // The recovery state now carries the temporary path, so an interrupted run can delete
            // the decrypted file on the next start.
            await _recoveryManager.SaveAsync(

                new RecoveryState
                {
                    JobUuid =
                        _currentReservation.JobUuid,

                    TemporaryFilePath =
                        _downloadedFilePath,

                    DownloadFilePath =
                        _downloadedFilePath,

                    Stage =
                        "protected"
                },

                _shutdownTokenSource.Token
            );

            performanceTimer.Stop();

            AppendLog(
                $"PERF BL4202: Download, Entschlüsselung und Schutz in " +
                $"{performanceTimer.ElapsedMilliseconds} ms abgeschlossen.");
        }
        catch (Exception exception)
        {
            HandleError(exception);
        }
        finally
        {
            SetReady();
        }
    }

    /// <summary>
    /// Validates the slicer executable and both watermarks, then starts the slicer with the file
    /// and passes the job UUID in an environment variable. Any failed check throws before the
    /// slicer starts, and the error is reported through HandleError.
    /// </summary>
    private void OpenSlicer_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_downloadedFilePath) ||
            !File.Exists(_downloadedFilePath))
        {
            MessageBox.Show(
                "Es wurde noch keine 3MF-Datei heruntergeladen.",
                "Datei fehlt",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return;
        }

        var performanceTimer =
            Stopwatch.StartNew();

        try
        {
            // The button is only enabled with a reservation, but the state is checked again here,
            // since the file check above does not cover it.
            if (_currentReservation is null)
            {
                throw new InvalidOperationException(
                    "Der Druckauftrag fehlt.");
            }

            var sliceSecurity =
                new TelsarexSlicerIntegrityService();

            // Validate returns the checked executable's SHA-256. Its DLL hash is read afterwards
            // from ValidatedDllSha256 and both are logged.
            string executableHash =
                sliceSecurity.Validate(
                    _settings.OrcaSlicerPath);

            AppendLog(
                "SCHUTZ: TELSAREX-OrcaSlicer SHA-256 geprüft: " +
                executableHash);

            AppendLog(
                "SCHUTZ: OrcaSlicer.dll SHA-256 geprüft: " +
                sliceSecurity.ValidatedDllSha256);

            var geometricWatermarkService =
                new ThreeMfGeometricWatermarkService(
                    AppendLog);

            geometricWatermarkService.ValidateWatermark(
                _downloadedFilePath,
                _currentReservation.JobUuid,
                _currentDeviceId,
                _currentReservation.CreatorName,
                _currentReservation.CustomerName);

            var watermarkService =
                new ThreeMfWatermarkService(
                    AppendLog);

            // The expected hash is the one computed at download. A missing hash is passed as an
            // empty string, leaving the decision to the watermark service.
            watermarkService.ValidateWatermark(
                _downloadedFilePath,
                _currentReservation.JobUuid,
                _currentReservation.CreatorName,
                _currentReservation.CustomerName,
                _currentFileHash ?? string.Empty);

            if (!string.IsNullOrWhiteSpace(_settings.OrcaSlicerPath) &&
                File.Exists(_settings.OrcaSlicerPath))
            {
                // The file path is the only argument. The job UUID reaches the slicer through the
                // TELSAREX_FILELICENSE_JOB_UUID environment variable, which the child process
                // inherits.
                Process.Start(new ProcessStartInfo
                {
                    FileName = _settings.OrcaSlicerPath,
                    ArgumentList = { _downloadedFilePath },
                    UseShellExecute = false,
                    Environment =
                    {
                        ["TELSAREX_FILELICENSE_JOB_UUID"] =
                            _currentReservation.JobUuid
                    }
                });

                WatchSlicerAndDeleteAsync();
            }
            else
            {
                throw new FileNotFoundException(
                    "TELSAREX-OrcaSlicer wurde nicht gefunden. " +
                    "Bitte den Pfad zur freigegebenen TELSAREX-OrcaSlicer.exe in den Einstellungen prüfen.");
            }

            StatusTextBlock.Text = "TELSAREX-OrcaSlicer geöffnet";
            AppendLog(
                "3MF-Datei wurde an TELSAREX-OrcaSlicer übergeben.");

            performanceTimer.Stop();

            AppendLog(
                $"PERF BL4203: TELSAREX-OrcaSlicer-Start in " +
                $"{performanceTimer.ElapsedMilliseconds} ms abgeschlossen.");

            // Any pending temporary-file timer is dropped after launch. The file stays on disk
            // until Confirm or Cancel deletes it.
            _temporaryFileTimer?.Dispose();
            _temporaryFileTimer = null;

            AppendLog(
                "SCHUTZ: Temporäre 3MF-Datei bleibt bis zur Druckbestätigung erhalten.");

            if (_currentReservation is not null)
            {
                // Fire-and-forget save of stage "slicer-opened". This handler is synchronous, so
                // the save is not awaited and its errors are not seen here.
                _ = _recoveryManager.SaveAsync(
                    new RecoveryState
                    {
                        JobUuid =
                            _currentReservation.JobUuid,

                        TemporaryFilePath =
                            _downloadedFilePath,

                        DownloadFilePath =
                            _downloadedFilePath,

                        Stage =
                            "slicer-opened"
                    },
                    _shutdownTokenSource.Token);
            }
        }
        catch (Exception exception)
        {
            HandleError(exception);
        }
    }

    /// <summary>
    /// Confirms a finished print. After a Yes, both watermarks are validated, then the server
    /// deducts one print using the stored hash. The job state is cleared, the temporary file and
    /// recovery state are removed and the catalog is reloaded.
    /// </summary>
    private async void Confirm_Click(object sender, RoutedEventArgs e)
    {
        if (_currentReservation is null)
        {
            MessageBox.Show(
                "Es ist kein Druckauftrag reserviert.",
                "Kein Druckauftrag",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // Declining returns before any check or server call, so the job stays open.
        var result = MessageBox.Show(
            "Den Druck als erfolgreich abgeschlossen bestätigen?\n\nDadurch wird ein Druck vom Kontingent abgezogen.",
            "Druck bestätigen",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            SetBusy("3MF-Datei wird geprüft...");

            // Vor der Bestätigung müssen Lizenzmetadaten
            // und Anzeigewasserzeichen weiterhin vorhanden sein.
            var watermarkService =
                new ThreeMfWatermarkService(
                    AppendLog);

            // Validation runs before the server call. A watermark missing or changed since
            // download throws, and the print is not confirmed.
            watermarkService.ValidateWatermark(
                _downloadedFilePath ?? string.Empty,
                _currentReservation.JobUuid,
                _currentReservation.CreatorName,
                _currentReservation.CustomerName,
                _currentFileHash ?? string.Empty);

            var geometricWatermarkService =
                new ThreeMfGeometricWatermarkService(
                    AppendLog);

            geometricWatermarkService.ValidateWatermark(
                _downloadedFilePath ?? string.Empty,
                _currentReservation.JobUuid,
                _currentDeviceId,
                _currentReservation.CreatorName,
                _currentReservation.CustomerName);

            SetBusy("Druck wird bestätigt...");
            await _apiClient.ConfirmAsync(
                _settings.ServerUrl,
                _currentReservation.JobUuid,
                _currentFileHash ?? string.Empty,
                _settings.ApiToken,
                _shutdownTokenSource.Token);
            StatusTextBlock.Text = "Abgeschlossen";
            AppendLog("Druck wurde bestätigt und vom Kontingent abgezogen.");
            // The reservation is cleared before the file is deleted, so the buttons go back to
            // reservation mode on SetReady whether or not the deletion works.
            _currentReservation = null;
            _currentFileHash = null;
            DeleteTemporaryPrintFile();
            _recoveryManager.Clear();
            // Reloading updates the remaining-print counts, which can disable Reserve for a file
            // that has no prints left.
            await LoadCatalogAsync(showErrors: false);
        }
        catch (Exception exception)
        {
            HandleError(exception);
        }
        finally
        {
            SetReady();
        }
    }

    /// <summary>
    /// Releases the reservation on the server with a fixed reason. It then clears the job, removes
    /// the temporary file and recovery state, and reloads the catalog. Nothing happens unless the
    /// user answers Yes.
    /// </summary>
    private async void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (_currentReservation is null)
        {
            MessageBox.Show("Es ist kein Druckauftrag reserviert.", "Kein Druckauftrag", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var result = MessageBox.Show("Druckauftrag abbrechen und die Reservierung freigeben?", "Druckauftrag abbrechen", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            SetBusy("Druckauftrag wird abgebrochen...");
            // This request gets no cancellation token, unlike the other job calls.
            await _apiClient.CancelAsync(
                _settings.ServerUrl,
                _currentReservation.JobUuid,
                "Vom Windows-Client abgebrochen",
                _settings.ApiToken);
            StatusTextBlock.Text = "Abgebrochen";
            AppendLog("Reservierung wurde freigegeben.");
            // Local state is cleared only after the server accepted the cancellation. If the call
            // throws, the job stays open and can be cancelled again.
            _currentReservation = null;
            _currentFileHash = null;
            DeleteTemporaryPrintFile();
            _recoveryManager.Clear();
            await LoadCatalogAsync(showErrors: false);
        }
        catch (Exception exception)
        {
            HandleError(exception);
        }
        finally
        {
            SetReady();
        }
    }

    private async void WatchSlicerAndDeleteAsync()
    {
        try
        {
            AppendLog("TELSAREX-OrcaSlicer Überwachung gestartet.");

            await Task.CompletedTask;
        }
        catch (Exception exception)
        {
            AppendLog("Überwachung von TELSAREX-OrcaSlicer fehlgeschlagen: " + exception.Message);
        }
    }

    /// <summary>
    /// Startup cleanup. The temp manager removes files older than one day, and client logs older
    /// than 30 days are removed. Then every .3mf file in the temp "decrypted" folder is deleted
    /// whatever its age. A file that cannot be deleted is skipped without a log line.
    /// </summary>
    private void CleanupOldTemporaryFiles()
    {
        try
        {
            // Counts are logged only when something was deleted or failed, so a clean start adds
            // no line.
            TempCleanupResult result =
                _tempFileManager.Cleanup(TimeSpan.FromDays(1));

            if (result.DeletedFiles > 0 || result.FailedFiles > 0)
            {
                AppendLog(
                    $"TEMP: {result.DeletedFiles} alte Datei(en) gelöscht, " +
                    $"{result.FailedFiles} Fehler.");
            }

            _clientLogger.Cleanup(TimeSpan.FromDays(30));

            string folder = Path.Combine(Path.GetTempPath(), "GarraVel", "decrypted");
            if (!Directory.Exists(folder))
            {
                return;
            }

            // Only top-level *.3mf files are listed, so subfolders and other extensions stay.
            foreach (string file in Directory.GetFiles(folder, "*.3mf"))
            {
                try
                {
                    File.Delete(file);
                    AppendLog("Alte temporäre 3MF-Datei gelöscht: " + Path.GetFileName(file));
                }
                catch
                {
                }
            }
        }
        catch (Exception exception)
        {
            AppendLog("Bereinigung temporärer Dateien fehlgeschlagen: " + exception.Message);
        }
    }

    /// <summary>
    /// Removes the current decrypted file. Protection is stopped, the deletion is announced as
    /// planned and the file is unprotected. After a five-second pause the file is deleted with
    /// normal attributes. The path and hash fields are cleared only if the file is really gone.
    /// </summary>
    private void DeleteTemporaryPrintFile()
    {
        if (string.IsNullOrWhiteSpace(_downloadedFilePath))
        {
            return;
        }

        // A local copy of the path is used because the field is cleared when deletion succeeds.
        string pathToDelete = _downloadedFilePath;

        try
        {
            AppendLog("Entferne temporären Dateischutz.");

            // These steps run before the delete, so the protection service no longer holds or
            // watches the file when it is removed.
            _printFileProtection.Stop();
            _printFileProtection.BeginPlannedDelete();
            _printFileProtection.UnprotectFile(pathToDelete);

            Thread.Sleep(5000);

            if (File.Exists(pathToDelete))
            {
                // Resetting attributes to Normal clears read-only and similar flags, which
                // File.Delete would otherwise refuse.
                File.SetAttributes(pathToDelete, FileAttributes.Normal);
                File.Delete(pathToDelete);
            }

            // Checks the disk again rather than trusting Delete. Only a confirmed removal resets
            // the path, the hash and the displayed file name.
            if (!File.Exists(pathToDelete))
            {
                AppendLog("Temporäre 3MF-Datei wurde gelöscht.");
                _downloadedFilePath = null;
                _currentFileHash = null;
                DownloadedFileTextBlock.Text = "–";
            }
            else
            {
                // The path is kept, so Open and Confirm can still see the file and a later call
                // can try again.
                AppendLog("Temporäre 3MF-Datei konnte nicht entfernt werden.");
            }
        }
        catch (Exception exception)
        {
            AppendLog("Temporäre Datei konnte nicht gelöscht werden: " + exception.Message);
        }
    }

    /// <summary>
    /// Ctrl+Shift+D exports a support package with the current settings and the visible log text.
    /// Any other key combination is ignored.
    /// </summary>
    private async void MainWindow_PreviewKeyDown(object sender,
        KeyEventArgs e)
    {
        // Both modifiers must be held. HasFlag allows extra modifiers, so Ctrl+Shift+Alt+D also
        // triggers the export.
        if (e.Key !=
            Key.D ||
            !Keyboard.Modifiers.HasFlag(
                ModifierKeys.Control) ||
            !Keyboard.Modifiers.HasFlag(
                ModifierKeys.Shift))
        {
            return;
        }

        // Marks the key handled before the export starts, so the focused control does not also
        // receive the D.
        e.Handled = true;

        try
        {
            AppendLog(
                "DIAGNOSE BL4301: Supportpaket wird erstellt.");

            string path =
                await _supportDiagnosticService.ExportAsync(
                    _settings,
                    LogTextBox.Text,
                    _shutdownTokenSource.Token);

            AppendLog(
                "DIAGNOSE BL4302: Supportpaket erstellt: " +
                path);

            MessageBox.Show(
                "Das Supportpaket wurde erstellt:\n\n" + path,
                "Diagnoseexport abgeschlossen",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception exception)
        {
            AppendLog(
                "DIAGNOSE BL4303: Export fehlgeschlagen: " +
                exception.Message);

            MessageBox.Show(
                exception.Message,
                "Diagnoseexport fehlgeschlagen",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Only fills the text box. The new directory takes effect once the settings are saved or read
    /// by a license or reservation action.
    /// </summary>
    private void ChooseDownloadDirectory_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Downloadordner für geschützte 3MF-Dateien auswählen",
            InitialDirectory = DownloadDirectoryTextBox.Text,
            Multiselect = false
        };

        if (dialog.ShowDialog() == true)
        {
            DownloadDirectoryTextBox.Text = dialog.FolderName;
        }
    }

    /// <summary>
    /// The filter shows only the expected slicer executable by default, with an "all files" option.
    /// The chosen path is checked later when the slicer is opened.
    /// </summary>
    private void ChooseOrcaSlicer_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "TELSAREX-OrcaSlicer auswählen",
            Filter = "TELSAREX-OrcaSlicer (TELSAREX-OrcaSlicer.exe)|TELSAREX-OrcaSlicer.exe|Alle Dateien (*.*)|*.*"
        };

        if (dialog.ShowDialog() == true)
        {
            OrcaSlicerPathTextBox.Text = dialog.FileName;
        }
    }

    /// <summary>
    /// Disables the whole window for the duration of a server action, so no second action can
    /// start. Each caller pairs it with SetReady in a finally block.
    /// </summary>
    private void SetBusy(string status)
    {
        StatusTextBlock.Text = status;
        IsEnabled = false;
    }

    /// <summary>
    /// Re-enables the window and recomputes the buttons from state that the finished action may
    /// have changed.
    /// </summary>
    private void SetReady()
    {
        IsEnabled = true;
        UpdateReservationAvailability();
    }

    /// <summary>
    /// Central error report: logs the message, shows it in a dialog and sets the status to error.
    /// An ApiAuthenticationException also discards the token, so a new license check is required.
    /// </summary>
    private void HandleError(Exception exception)
    {
        if (exception is ApiAuthenticationException)
        {
            InvalidateApiToken();
            LicenseStatusTextBlock.Text = "Lizenzstatus: Token ungültig – bitte erneut prüfen";
        }
        StatusTextBlock.Text = "Fehler";
        AppendLog("FEHLER: " + exception.Message);
        MessageBox.Show(exception.Message, "TELSAREX OrcaLicense Client", MessageBoxButton.OK, MessageBoxImage.Error);
    }

    /// <summary>
    /// Marks the license invalid, stops the heartbeat and clears the stored token.
    /// </summary>
    private void InvalidateApiToken()
    {
        SetLicenseValid(false);
        _heartbeatManager.Stop();
        _settings.ApiToken = "";
        // The save is not awaited. This method is called from synchronous handlers, and save
        // errors are not observed here.
        _ = _settingsService.SaveAsync(_settings);
    }

    /// <summary>
    /// Writes a timestamped line to the on-screen log and the client log file. It can be called
    /// from any thread.
    /// </summary>
    private void AppendLog(string message)
    {
        // Calls from other threads, such as heartbeat or SDK callbacks, are sent synchronously to
        // the UI thread and re-enter this method there, so the text box is only touched on its own
        // thread.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.Invoke(() => AppendLog(message));
            return;
        }

        // The timestamp is local time of day only. The file logger gets the bare message.
        LogTextBox.AppendText($"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}");
        LogTextBox.ScrollToEnd();

        // The file write is not awaited, so logging never delays the UI.
        _ = _clientLogger.InfoAsync(message);
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
