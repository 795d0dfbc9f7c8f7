/*
 * Keeps one Bluetooth LE link to a Sysanix device: it connects by address, finds a characteristic
 * that can notify, sends AT commands through a per-link BLEMessageSender and turns OK+ replies
 * into typed events. Each connection is bound as activeLink together with connectionGeneration,
 * which rises on every real change of IsConnected, and notifications, sends, readings and teardown
 * are checked against that pair so work from an earlier link is dropped. Loss arrives through
 * native status changes, an AT+STAT? poll whose reply deadline expires, sender errors and OK+DISC.
 * connectionSemaphore serializes connects and loss handling, linkDetachGate guards detaching, and
 * silent reconnects retry under their own semaphore.
 */
using ZenbeTro.Common;
using ZenbeTro.Engines;
using ZenbeTro.Extensions;
using ZenbeTro.Helpers;
using ZenbeTro.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Threading;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Storage.Streams;
using static ZenbeTro.Helpers.LoggingHelper;
using Timer = System.Timers.Timer;

namespace ZenbeTro
{
    /// <summary>
    /// Raises PropertyChanged only with the name ConnectedSysanix, once per successful setup in
    /// PostConnectionSetup; every other change is reported through the typed events declared below.
    /// </summary>
    public class BluetoothEngine : System.ComponentModel.INotifyPropertyChanged
    {

        /// <summary>
        /// Raised from PostConnectionSetup after the new link is bound and IsConnected is already
        /// true, so a handler that calls SendString at once finds the link installed.
        /// </summary>
        public delegate void CharacteristicReceivedHandler(GattCharacteristic characteristic, BluetoothLEDevice device);
        public event CharacteristicReceivedHandler? OnCharacteristicReceived;

        /// <summary>
        /// Holds the OK+CAPA bitmask together with the generation it arrived under. The record is
        /// replaced whole, so a reader never pairs bits from one link with the generation of
        /// another, and LinkCapabilities hides it once the generation moves on.
        /// </summary>
        private volatile BluetoothEngine.CapabilityReport? linkCapabilityReport;

        private sealed record CapabilityReport(long Generation, long Bits);

        /// <summary>
        /// Same pattern as the capability report, for the firmware version parsed from an OK+FWVR
        /// reply; it is set to null when that reply cannot be parsed.
        /// </summary>
        private volatile BluetoothEngine.FirmwareReport? linkFirmwareReport;

        private sealed record FirmwareReport(long Generation, int Version);

        /// <summary>
        /// Snapshot of the four per-link resources taken under linkDetachGate by
        /// DetachLinkResources, so the fields can be cleared in one step and the objects released
        /// afterwards by ReleaseLinkAsync; any member may be null when the link was only partly
        /// built.
        /// </summary>
        private sealed record DetachedLink(
            BLEMessageSender? Sender,
            GattCharacteristic? Characteristic,
            GattDeviceService? Service,
            BluetoothLEDevice? Device);

        /// <summary>
        /// Asynchronous connection callback; PostConnectionNotification awaits it on the UI
        /// dispatcher, and only while the generation and state it was posted for still hold.
        /// </summary>
        public delegate Task DeviceConnectionHandler(bool connected);

        public event DeviceConnectionHandler? DeviceConnectionChanged;

        /// <summary>
        /// Sender of the current link, the same object as activeLink.Receiver once
        /// PostConnectionSetup has bound it; cleared by DetachLinkResources and
        /// DisposeBLEMessageSender.
        /// </summary>
        private BLEMessageSender? bleMessageSender;
        /// <summary>
        /// Registration of the installed link. Readers copy it into a local once and compare by
        /// reference later, so a link replaced in between is detected. It is set just before
        /// IsConnected becomes true and cleared when IsConnected becomes false.
        /// </summary>
        private volatile ZenbeTro.Engines.BleLinkRegistration<GattCharacteristic, BLEMessageSender>? activeLink;
        private bool isConnected = false;
        /// <summary>
        /// Rises by one on every real change of IsConnected. Example: a link bound at generation 5
        /// goes down and the generation becomes 6, so a reply stamped 5 no longer passes
        /// IsCurrentLink, and a reconnect then binds generation 7.
        /// </summary>
        private long connectionGeneration;

        public delegate void ChargedAmountReceivedHandler(double currentWh);
        public event ChargedAmountReceivedHandler? ChargedAmountReceived;

        public bool Disconnecting = false;
        /// <summary>
        /// ConnectionInProgress is set by ConnectCore for the span of one attempt and cleared in
        /// its finally block; Disconnect, DisconnectLinkAsync and HandleDiscMessage also clear it.
        /// Disconnect treats a set flag as something to tear down even before IsConnected is true.
        /// </summary>
        public bool ConnectionInProgress = false;
        /// <summary>
        /// Address of the bound link, written only after the link is installed and set to 0 by
        /// Disconnect and DisconnectLinkAsync; HandleDiscMessage, HandleLinkLossAsync and
        /// OnBLEErrorReceived leave it unchanged when they mark the link down.
        /// </summary>
        public ulong currentDeviceAddress = 0;

        /// <summary>
        /// Interval of the AT+STAT? watchdog poll, and also the window in which a power sample
        /// counts as fresh in GetFreshPowerReading.
        /// </summary>
        public int HeartbeatIntervalSeconds { get; private set; } = BleHeartbeatPolicy.DefaultSeconds;

        /// <summary>
        /// The three live objects of the current link. DiscoverServices and PostConnectionSetup
        /// read them from these fields, IsCurrentLink requires the characteristic to be the one
        /// bound in activeLink, and DetachLinkResources nulls all three together.
        /// </summary>
        private BluetoothLEDevice? selectedDevice;
        private GattCharacteristic? sysanixCharacteristic;
        private GattDeviceService? sysanixService;

        private VariablesSingleton vars = VariablesSingleton.Instance;
        private readonly ZenbeTro.Services.IDeviceScannerStatusHandler _deviceScannerStatusHandler;

        /// <summary>
        /// watchdogTimer repeats the AT+STAT? poll; statConfirmationTimer is one-shot and fires
        /// when a poll's reply deadline may have passed.
        /// </summary>
        private Timer? watchdogTimer;
        private Timer? statConfirmationTimer;
        /// <summary>
        /// Set by StartStatConfirmation: the arming value returned when the poll started and the
        /// generation of the link the poll was queued on, so the Elapsed handler judges the right
        /// poll and ignores a deadline left from an older link.
        /// </summary>
        private long statDeadlineArmedUnder;
        private long statDeadlineLink;
        /// <summary>
        /// Cancelled and dropped by SetWatchdogTimer(false); each watchdog tick sends its poll with
        /// this token.
        /// </summary>
        private CancellationTokenSource? watchdogTimerCancellationTokenSource;
        /// <summary>
        /// Shared by silent reconnect runs and reused until cancelled. CancelSilentReconnect
        /// cancels it, and the cancel paths in SilentReconnectCore dispose and null it so the next
        /// run creates a fresh one.
        /// </summary>
        private CancellationTokenSource? silentReconnectCancellationTokenSource;
        /// <summary>
        /// Tracks the outstanding AT+STAT? reply deadline, timed against UTC now; it is reset
        /// whenever IsConnected changes or the watchdog is stopped.
        /// </summary>
        private readonly StatResponseDeadline statResponseDeadline = new StatResponseDeadline(
            () => DateTime.UtcNow,
            BleHeartbeatPolicy.ResponseDeadline);

        private readonly CancellationTokenSource defaultCancellationTokenSource = new CancellationTokenSource();

        /// <summary>
        /// Backing list for SysanixDevices; Clear empties it.
        /// </summary>
        private ObservableCollection<MyScanResult> devices = new ObservableCollection<MyScanResult>();
        /// <summary>
        /// Power samples from STAT replies, each stamped with the address and generation of the
        /// link that sent it; GetCurrentPowerReading asks only for the current pair.
        /// </summary>
        private readonly ZenbeTro.Engines.BlePowerReadings powerReadings = new ZenbeTro.Engines.BlePowerReadings();
        /// <summary>
        /// Device-info replies (FWVR, HWVR, MAXV, SERI) recorded per address and generation;
        /// ReadFleetDeviceInfo reads them back only for the current link.
        /// </summary>
        private readonly ZenbeTro.Services.Fleet.FleetDeviceInfo fleetDeviceInfo = new ZenbeTro.Services.Fleet.FleetDeviceInfo();
        /// <summary>
        /// Tracks LED darkness requests by link generation; SendDarkModeCommand resolves each one
        /// as transmitted or failed.
        /// </summary>
        internal readonly ZenbeTro.Engines.CompleteDarkModeReadyGate DarkModeGate =
            new ZenbeTro.Engines.CompleteDarkModeReadyGate();

        /// <summary>
        /// Returns the latest sample only when the capability bits report a current sensor and the
        /// link is still current. The link is checked again after the lookup, so a sample fetched
        /// while the link was being replaced is not returned.
        /// </summary>
        internal ZenbeTro.Engines.BlePowerReadings.Sample? GetCurrentPowerReading()
        {
            var link = activeLink;
            if (link == null || !DeviceConnectionPolicy.HasCurrentSensor(LinkCapabilities) ||
                !IsCurrentLink(link.Address, link.Generation))
                return null;

            var sample = powerReadings.ForLink(link.Address, link.Generation);
            return !ReferenceEquals(link, activeLink) || !IsCurrentLink(link.Address, link.Generation)
                ? null
                : sample;
        }

        /// <summary>
        /// Narrows the current sample to one that IsFreshAt judges fresh for the heartbeat
        /// interval; a missing sample and a stale one both give null.
        /// </summary>
        internal ZenbeTro.Engines.BlePowerReadings.Sample? GetFreshPowerReading()
        {
            var sample = GetCurrentPowerReading();
            return sample?.IsFreshAt(DateTime.UtcNow, HeartbeatIntervalSeconds) == true
                ? sample
                : null;
        }

        /// <summary>
        /// Carries the command name, its argument and the arrival session for OK+POWE and OK+NAME
        /// replies, raised only when the reply comes from the current device and its generation may
        /// still transmit.
        /// </summary>
        internal event System.Action<string, string, ZenbeTro.Engines.ChargingProfileRecorder.BleSession>? ConnectionCommandReplyReceived;

        // Thread-safe semaphores to prevent multiple simultaneous connections/reconnections
        private readonly SemaphoreSlim connectionSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Plain lock around the synchronous detach step in Disconnect, DisconnectLinkAsync and
        /// HandleLinkLossAsync; nothing awaits inside it, and resources are released only after it
        /// is left.
        /// </summary>
        private readonly object linkDetachGate = new();
        /// <summary>
        /// Keeps silent reconnect runs one at a time, separate from connectionSemaphore, which each
        /// attempt still takes inside ConnectCore.
        /// </summary>
        private readonly SemaphoreSlim silentReconnectSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// True while a silent reconnect run owns the attempt loop; a new run that finds it set
        /// returns Cancelled.
        /// </summary>
        private SynchronizedValue<bool> isReconnectingSync = new SynchronizedValue<bool>();

        // The app keeps one BluetoothEngine for its whole run and nothing disposes it.
        public bool IsDisposed => false;

        // Track desktop/laptop service usage for telemetry
        public bool IsLaptopService => sysanixService != null && DesktopChargingPolicy.IsLaptopService(sysanixService.Uuid);
        /// <summary>
        /// Null when no service is held, for example after the link was detached.
        /// </summary>
        public Guid? ConnectedServiceUuid => sysanixService?.Uuid;

        /// <summary>
        /// Returns an empty dictionary unless the address and generation still name the current
        /// link, so a caller holding an older pair reads nothing.
        /// </summary>
        internal Dictionary<string, string> ReadFleetDeviceInfo(ulong address, long generation)
        {
            return IsCurrentLink(address, generation)
                ? fleetDeviceInfo.Read(address, generation)
                : new Dictionary<string, string>();
        }

        /// <summary>
        /// Hands the settings manager the checked reader rather than the data, so any read made
        /// through it passes IsCurrentLink at that moment; with no settings manager nothing is
        /// recorded.
        /// </summary>
        internal void PersistFleetDeviceInfo(ulong address, long generation)
        {
            App.JsonSettingsManager?.RecordFleetDeviceInfo(
                address,
                () => ReadFleetDeviceInfo(address, generation));
        }

    /// <summary>
    /// Exposes the counter that IsConnected advances; capability and firmware reports are visible
    /// only while it matches their stamp.
    /// </summary>
    public long ConnectionGeneration => connectionGeneration;
    // Capability bitmask reported by the device as OK+CAPA.
    public long? LinkCapabilities
    {
        get
        {
            // Example: CAPA arrives under generation 5 and is stamped 5; after a loss the
            // generation is 6, the stamps differ and this returns null until a new CAPA reply
            // arrives. The local copy keeps generation and bits from the same record.
            var report = linkCapabilityReport;
            return report != null && report.Generation == ConnectionGeneration
                ? report.Bits
                : null;
        }
    }
    // Firmware version decoded from OK+FWVR.
    public int? LinkFirmwareVersion
    {
        get
        {
            // Same stamp check as LinkCapabilities, so a version read on an earlier link does not
            // gate commands on a later one.
            var report = linkFirmwareReport;
            return report != null && report.Generation == ConnectionGeneration
                ? report.Version
                : null;
        }
    }
    /// <summary>
    /// True only while connected, while DeviceConnectionPolicy allows a charge deadline for the
    /// service and capability bits, and while the firmware accepts AT+LDLN0; SendString adds it to
    /// the transmit check of every AT+LDLN command.
    /// </summary>
    internal bool SupportsChargeDeadline =>
        IsConnected && DeviceConnectionPolicy.SupportsChargeDeadline(ConnectedServiceUuid, LinkCapabilities) &&
        FirmwareCommandSupport.IsSupported("AT+LDLN0", LinkFirmwareVersion);

    public bool IsConnected
    {
        get { return this.isConnected; }
        set
        {
            // Setting the same value returns early, so the generation moves only on a real change
            // and repeated false assignments from several loss paths count once.
            if (isConnected == value)
                return; // no change
            if (!value)
            {
                // The recorder is invalidated for the old address and generation before the
                // increment below, while they still name the link being dropped.
                vars.ChargingProfileRecorder.InvalidateLink(this.currentDeviceAddress, this.connectionGeneration);
                // Clearing the binding here means every path that sets IsConnected false also
                // stops IsCurrentLink and the SendString overloads for that link, even when its
                // resources are detached later or not at all.
                activeLink = null;
            }
            isConnected = value;
            // Both directions advance the generation: connecting from 6 makes 7, losing that link
            // makes 8.
            connectionGeneration++;
            // Reports and the stat deadline belong to the old generation, so they are dropped and
            // the confirmation timer stopped.
            linkCapabilityReport = null;
            linkFirmwareReport = null;
            this.statResponseDeadline.Reset();
            statConfirmationTimer?.Stop();
        }
    }

        public ObservableCollection<MyScanResult> SysanixDevices
        {
            get { return this.devices; }
        }

        // UI handlers
        public event SysanixConnectionChangedHandler? OnSysanixConnectionChanged;
        /// <summary>
        /// OnSysanixConnectionAttempt is raised with true at the start of a ConnectCore attempt and
        /// with false from its finally block.
        /// </summary>
        public event SysanixConnectionAttemptHandler? OnSysanixConnectionAttempt;
        public event SysanixDeviceFoundHandler? OnSysanixFound;


        /// <summary>
        /// The events from here down are raised from HandleReceivedMessageDataByCommandName, each
        /// from one OK+ command; only the STAT, CAPA and PDLK branches first check that the reply
        /// belongs to the current link.
        /// </summary>
        public event ISPDReceivedEventHandler? PdSupplyStatusReceived;
        public event PDMOStateReceivedEventHandler? PdmoStateReceived;
        public event Action<string>? ChargerStuckReported;
        public event StatMessageReceivedHandler? StatMessageReceived;
        public event HardwareModeDataReceivedEventHandler? HardwareModeDataReceived;
        public event Action<string>? HardwareVersionReceived;
        public event Action<string>? FirmmwareVersionReceived;
        /// <summary>
        /// CapabilitiesReceived carries the parsed bitmask after it has been stored as the link's
        /// capability report.
        /// </summary>
        public event Action<long>? CapabilitiesReceived;
        public event Action<int>? OutputStateReceived;
        public event Action<int>? TimerOnReceived;
        public event Action<int>? TimerModeReceived;

        /// <summary>
        /// Constructor
        /// </summary>
        public BluetoothEngine(ZenbeTro.Services.IDeviceScannerStatusHandler deviceScannerStatusHandler)
        {
            // Both timers are created but not started; the watchdog starts through
            // SetWatchdogTimer(true) and the confirmation timer through StartStatConfirmation.
            this._deviceScannerStatusHandler = deviceScannerStatusHandler;
            InitStatConfirmationTimer();
            InitWatchdogTimer();
        }

        /// <summary>
        /// allowSilentReconnect gates SilentReconnectCore and is checked again after its semaphore
        /// is taken; it is set after a successful connect and cleared when a disconnect was
        /// intended.
        /// </summary>
        private volatile bool allowSilentReconnect = false;
        /// <summary>
        /// reconnectGeneration is sampled when a silent reconnect starts;
        /// InvalidatePendingReconnects increments it, after which IsReconnectCurrent fails for
        /// every run sampled earlier.
        /// </summary>
        private long reconnectGeneration;
        /// <summary>
        /// explicitConnectTarget holds the address of the latest explicit Connect as a long;
        /// IsReconnectCurrent treats 0 as no target and otherwise refuses reconnects to any other
        /// address.
        /// </summary>
        private long explicitConnectTarget;

        // Public Methods


        public Task<bool> Connect(ulong bluetoothAddress, CancellationToken cancellationToken, string origin)
        {
            // Exchange returns the previous target, so pending reconnects are invalidated only
            // when the target changes. Example: reconnects aimed at device A are running and the
            // user connects to B; the generation rises and A's attempts stop at their next check.
            // Connecting to A again leaves them alone.
            var target = unchecked((long)bluetoothAddress);
            if (Interlocked.Exchange(ref explicitConnectTarget, target) != target)
                InvalidatePendingReconnects();
            // An explicit connect carries no expected generation, so ConnectCore skips the
            // supersede checks and may tear down an existing link.
            return ConnectCore(
                bluetoothAddress,
                cancellationToken,
                origin,
                expectedGeneration: null);
        }

        /// <summary>
        /// Runs one connection attempt under connectionSemaphore: refusal checks, teardown of any
        /// current link, release of an existing system connection, then device lookup, service
        /// discovery and link setup within a 30-second budget. Failures after the lookup go through
        /// Disconnect so partly built resources are detached, and false is returned.
        /// </summary>
        private async Task<bool> ConnectCore(
            ulong bluetoothAddress,
            CancellationToken cancellationToken,
            string origin,
            long? expectedGeneration)
        {
            // The wait itself takes no token, so a caller cancelled while queued still waits its
            // turn and is then rejected by the check below.
            await connectionSemaphore.WaitAsync();
            try
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    LoggingHelper.Log("Connection canceled before start");
                    return false;
                }

                // Supervised refusal: no connect, no bond touch, no pairing UI.
                if (BleRadioIsolation.Refuse("connect"))
                    return false;

                // A superseded silent-reconnect attempt must not tear down a live link that an
                // explicit selection or an automatic connection has since established. Explicit
                // connects carry no generation and keep their unconditional teardown.
                if (expectedGeneration != null && !IsReconnectCurrent(bluetoothAddress, expectedGeneration.Value))
                {
                    // IsReconnectCurrent is false whenever a link is connected, so a silent
                    // attempt is refused here before it can reach the teardown further down.
                    LoggingHelper.Log("Reconnect superseded before it could start; leaving the current link alone");
                    return false;
                }

                // A set flag ends the attempt here, before OnSysanixConnectionAttempt, so
                // listeners see neither a start nor an end event for it.
                if (ConnectionInProgress)
                {
                    // Connection already in progress
                    LoggingHelper.Log("Connection already in progress");
                    return false;
                }
                // Set flag to indicate connection is now in progress
                ConnectionInProgress = true;
                OnSysanixConnectionAttempt?.Invoke(this, bluetoothAddress, true);

                try
                {
                    LoggingHelper.Log($"Connecting to Sysanix " + MacToHex(bluetoothAddress));

                    // Disconnect does not take connectionSemaphore, so it can run while this
                    // attempt holds it; AT+DISC goes to the old link and its resources are
                    // detached before the new device is opened.
                    if (IsConnected && sysanixCharacteristic != null)
                        await Disconnect(true, "Reconnection attempt");

                    BluetoothLEDevice? freshDevice = await BluetoothLEDevice.FromBluetoothAddressAsync(bluetoothAddress);

                    // When Windows already reports the device connected, it is unpaired to drop
                    // that connection before a fresh one is opened; Unpaired and AlreadyUnpaired
                    // both count as done, and any other status ends the attempt.
                    if (freshDevice != null && freshDevice.ConnectionStatus == BluetoothConnectionStatus.Connected)
                    {
                        LoggingHelper.Log("Device " + MacToHex(bluetoothAddress) + " was already connected");
                        DeviceInformation? device = await DeviceInformation.CreateFromIdAsync(freshDevice.DeviceId);
                        if (device != null)
                        {
                            freshDevice.Dispose();

                            if (device.Pairing != null)
                            {
                                DeviceUnpairingResult? unpairResult = await device.Pairing.UnpairAsync();
                                if (unpairResult.Status == DeviceUnpairingResultStatus.Unpaired ||
                                    unpairResult.Status == DeviceUnpairingResultStatus.AlreadyUnpaired)
                                {
                                    LoggingHelper.Log("Device managed to disconnect successfully", "BluetoothEngine.Connect");
                                    // Device successfully disconnected
                                }
                                else
                                {
                                    LoggingHelper.Log("Device failed to disconnect from device", "BluetoothEngine.Connect");
                                    ConnectionInProgress = false;
                                    return false;
                                }
                            }
                        }
                        else
                        {
                            LoggingHelper.Log("Unable to get device information", "BluetoothEngine.Connect");
                        }
                    }

                    CancellationTokenSource? connectionTimeoutSource = null;
                    CancellationTokenSource? connectionCts = null;
                    try
                    {
                        // The 30-second timeout is linked with the caller's token, and the
                        // combined token covers lookup, discovery and setup; either source
                        // cancelling stops the remaining steps.
                        connectionTimeoutSource = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                        connectionCts = CancellationTokenSource.CreateLinkedTokenSource(
                            cancellationToken, 
                            connectionTimeoutSource.Token);
                        
                        CancellationToken connectionToken = connectionCts.Token;
                        // Stored straight into selectedDevice because DiscoverServices and
                        // PostConnectionSetup read the device from that field.
                        selectedDevice = await BluetoothLEDevice.FromBluetoothAddressAsync(bluetoothAddress).AsTask(connectionToken);

                        // A null device means nothing answered for that address; Disconnect then
                        // clears the flags and detaches whatever fields are still set.
                        if (selectedDevice == null)
                        {
                            LoggingHelper.Log($"Failed to connect to device with Bluetooth Address: {bluetoothAddress}");
                            await Disconnect();
                            return false;
                        }

                        // Discover services with timeout handling
                        if (await DiscoverServices(connectionToken))
                        {
                            // Passing expectedGeneration lets PostConnectionSetup drop a silent
                            // attempt that was superseded while discovery ran.
                            if (await PostConnectionSetup(connectionToken, bluetoothAddress, expectedGeneration))
                            {
                                AllowSilentReconnect();
                                return true;
                            }
                        }

                        // Disconnect if setup failed
                        await Disconnect();
                        return false;
                    }
                    finally
                    {
                        connectionTimeoutSource?.Dispose();
                        connectionCts?.Dispose();
                    }
                }
                catch (Exception e)
                {
                    // Exceptions, including a lookup cancelled by the timeout or the caller, end
                    // in the same Disconnect and a false result.
                    LoggingHelper.Log($"Exception during connection: {e.Message}");
                    await Disconnect();
                    return false;
                }
                finally
                {
                    // Always reset in-progress flag when done
                    ConnectionInProgress = false;
                    // The end event pairs with the start event raised before the try, on success
                    // as well as failure.
                    OnSysanixConnectionAttempt?.Invoke(this, bluetoothAddress, false);
                }
            }
            finally
            {
                connectionSemaphore.Release();
            }
        }

        /// <summary>
        /// Returns Reconnected, Failed or Cancelled.
        /// </summary>
        public Task<SilentReconnectResult> SilentReconnect(
            ulong deviceAddress,
            bool silent = false,
            int maxAttempts = 3,
            string origin = "",
            CancellationToken externalCancellationToken = default)
        {
            // The supersede token is sampled when the silent reconnect is initiated. It lets the
            // attempt loop exit, but cannot remove a foreground semaphore wait that already began.
            return SilentReconnectCore(
                deviceAddress,
                silent,
                maxAttempts,
                origin,
                externalCancellationToken,
                Interlocked.Read(ref reconnectGeneration));
        }

        /// <summary>
        /// Runs up to maxAttempts ConnectCore calls for one address, each tagged with the sampled
        /// generation. Before and between attempts it stops if the run was cancelled or superseded.
        /// After all attempts fail it reports Failed and, while still current, schedules one silent
        /// retry after a 30-second cooldown.
        /// </summary>
        private async Task<SilentReconnectResult> SilentReconnectCore(
            ulong deviceAddress,
            bool silent,
            int maxAttempts,
            string origin,
            CancellationToken externalCancellationToken,
            long generation)
        {
            // A firmware update or a cleared allowSilentReconnect ends the call before the
            // semaphore is touched.
            if (ZenbeTro.Services.Firmware.FirmwareUpdateGate.IsUpdating)
            {
                LoggingHelper.Log("Silent reconnect skipped: firmware update in progress");
                return SilentReconnectResult.Cancelled;
            }
            if (!allowSilentReconnect)
            {
                LoggingHelper.Log("Silent reconnect is not allowed", "BluetoothEngine.SilentReconnect");
                return SilentReconnectResult.Cancelled;
            }

            try
            {
                // A cancelled wait reports Cancelled without holding the semaphore; it returns
                // before the try whose finally releases it.
                await silentReconnectSemaphore.WaitAsync(externalCancellationToken);
            }
            catch (OperationCanceledException)
            {
                return SilentReconnectResult.Cancelled;
            }

            try
            {
                // Re-check after acquiring the lock in case allowSilentReconnect was cleared
                // while we were waiting (e.g., user pressed DISC)
                if (!allowSilentReconnect)
                {
                    LoggingHelper.Log("Silent reconnect is not allowed", "BluetoothEngine.SilentReconnect");
                    return SilentReconnectResult.Cancelled;
                }

                if (isReconnectingSync == null)
                {
                    return SilentReconnectResult.Cancelled;
                }

                // A run already in progress or a live link both end the call with Cancelled.
                if (await isReconnectingSync.GetAsync() || IsConnected)
                {
                    return SilentReconnectResult.Cancelled;
                }

                // Checked again after the semaphore, since a newer Connect or
                // CancelSilentReconnect may have raised the generation while this call waited.
                if (!IsReconnectCurrent(deviceAddress, generation))
                {
                    LoggingHelper.Log("Silent reconnect superseded before it started " + origin);
                    return SilentReconnectResult.Cancelled;
                }

                // From here, each path that leaves through the exhausted, superseded, cancelled or
                // success branches sets the flag back to false.
                await isReconnectingSync.SetAsync(true);
                origin = "SilentReconnect: " + origin;

                LoggingHelper.Log("Silent reconnect started " + origin);
                // Only a non-silent run updates the scanner status message.
                if (!silent)
                {
                    _deviceScannerStatusHandler.SetChargingStatusMessage("Connection lost. Reconnecting...");
                }

                // Ensure cancellation token is available and not cancelled
                if (silentReconnectCancellationTokenSource == null || silentReconnectCancellationTokenSource.IsCancellationRequested)
                {
                    // A cancelled source is replaced, so one CancelSilentReconnect stops the runs
                    // alive at that moment but not later ones.
                    silentReconnectCancellationTokenSource = new CancellationTokenSource();
                }

                // Either CancelSilentReconnect or the caller's token cancels this run.
                using var runCts = CancellationTokenSource.CreateLinkedTokenSource(
                    silentReconnectCancellationTokenSource.Token, externalCancellationToken);
                var ct = runCts.Token;

                // A cancellation during this first wait lands in the TaskCanceledException handler
                // at the end, which reports Cancelled.
                await Task.Delay(2000, ct);

                // Delays grow with the attempt number and also follow the last attempt. Example
                // with maxAttempts 3: wait 2 s, attempt 1, wait 2 s, attempt 2, wait 4 s, attempt
                // 3, wait 6 s, then the exhausted path.
                for (int reconnectAttempt = 1; reconnectAttempt <= maxAttempts ; reconnectAttempt++)
                {
                    // A disconnect, firmware update, or newer selection may occur during the
                    // inter-attempt delay. Do not continue retrying a superseded target.
                    if (ct.IsCancellationRequested || !IsReconnectCurrent(deviceAddress, generation))
                    {
                        LoggingHelper.Log("Silent reconnect canceled or superseded " + origin);
                        break;
                    }

                    try
                    {
                        LoggingHelper.Log($"Silent reconnect attempt {reconnectAttempt}/{maxAttempts} {origin}");

                        // The generation is passed so ConnectCore itself refuses when this run is
                        // superseded and never tears down a link that came up meanwhile.
                        if (await ConnectCore(deviceAddress, ct, origin, generation))
                        {
                            LoggingHelper.Log("Silent reconnect succeeded " + origin);
                            await isReconnectingSync.SetAsync(false);
                            return SilentReconnectResult.Reconnected;
                        }

                        LoggingHelper.Log($"Silent reconnect attempt {reconnectAttempt}/{maxAttempts} failed {origin}, retrying");

                        // Track reconnection attempts
                        ZenbeTro.Services.Analytics.AnalyticsService.Instance.TrackBleReconnectFailed(
                            selectedDevice?.Name ?? $"Device_{deviceAddress:X}",
                            reconnectAttempt,
                            "connection_failed"
                        );

                        // Add a small delay between attempts to allow the device to settle
                        await Task.Delay(2000 * reconnectAttempt, ct);
                    }
                    catch (Exception ex)
                    {
                        // Cancellation during the inter-attempt delay lands here too and breaks
                        // out of the loop; the check after the loop then returns Cancelled.
                        LoggingHelper.Log($"BluetoothEngine.SilentReconnect: Exception - {ex.Message}");
                        break;
                    }
                }

                // All silent attempts exhausted WITHOUT a confirmed connection. 
                // First, clear reconnecting state so the engine is back to a known-good baseline.
                await isReconnectingSync.SetAsync(false);

                // Only talk to the connection semaphore if we were not asked to stop. A supersede
                // or a firmware update must not queue a fresh cooldown retry behind this restore.
                if (ct.IsCancellationRequested || !IsReconnectCurrent(deviceAddress, generation))
                {
                    // Disposing and nulling the shared source lets the next run start with a fresh
                    // one.
                    silentReconnectCancellationTokenSource?.Dispose();
                    silentReconnectCancellationTokenSource = null;
                    await isReconnectingSync.SetAsync(false);
                    return SilentReconnectResult.Cancelled;
                }

                LoggingHelper.Log($"Silent reconnect failed after {maxAttempts} attempts " + origin + " - will retry after cooldown");

                // Track that reconnection exhausted all attempts
                ZenbeTro.Services.Analytics.AnalyticsService.Instance.TrackBleReconnectExhausted(
                    selectedDevice?.Name ?? $"Device_{deviceAddress:X}",
                    maxAttempts
                );

                await isReconnectingSync.SetAsync(false);

                // Schedule one deferred silent retry after a cooldown.
                // Firmware update may reject connection for 10-60+ seconds after OAD completes,
                // during device reboot and Android reconnection window.
                // User is still told connection was lost, but reconnect will happen automatically.
                if (!externalCancellationToken.IsCancellationRequested && IsReconnectCurrent(deviceAddress, generation))
                {
                    // The cooldown runs on a worker and waits only on the caller's token;
                    // CancelSilentReconnect does not cut this wait short, but its generation bump
                    // makes the check after it drop the retry.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await Task.Delay(30000, externalCancellationToken);
                        }
                        catch (OperationCanceledException)
                        {
                            LoggingHelper.Log("Cooldown retry cancelled by its owner " + origin);
                            return;
                        }

                        if (allowSilentReconnect && !IsConnected && IsReconnectCurrent(deviceAddress, generation))
                        {
                            LoggingHelper.Log("Retrying silent reconnect after cooldown " + origin);
                            // The retry reuses the sampled generation and runs silently; if it
                            // also fails it schedules another cooldown the same way, so retries
                            // continue round after round while the target stays current.
                            _ = SilentReconnectCore(deviceAddress, true, maxAttempts, origin + ":Retry", externalCancellationToken, generation);
                        }
                        else
                        {
                            LoggingHelper.Log("Cooldown retry superseded, dropped " + origin);
                        }
                    });
                }

                return SilentReconnectResult.Failed;
            }
            catch (TaskCanceledException )
            {
                // Operation done, cancellation token not needed anymore, can be disposed;
                silentReconnectCancellationTokenSource?.Dispose();
                silentReconnectCancellationTokenSource = null;

                // Reached when the first 2-second wait is cancelled; the flag is cleared and
                // Cancelled reported.
                await isReconnectingSync.SetAsync(false);
                return SilentReconnectResult.Cancelled;
            }
            finally
            {
                // Released on every path that acquired the semaphore, including the early
                // Cancelled returns inside the try.
                silentReconnectSemaphore.Release();
            }
        }

        /// <summary>
        /// Queries GATT services uncached up to five times and stops at the first service that
        /// yields the Sysanix characteristic with notifications enabled. An Unreachable status ends
        /// the search from the second attempt on, and a cancelled token returns false at the start
        /// of the next iteration.
        /// </summary>
        private async Task<bool> DiscoverServices(CancellationToken cancellationToken)
        {
            int maxAttempts = 5;

            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                if (cancellationToken.IsCancellationRequested)
                    return false;

                try
                {
                    if (attempt > 1)
                    {
                        // Progressive delay: 500ms, 1s, 2s, 4s
                        int delayMs = Math.Min(500 * (int)Math.Pow(2, attempt - 2), 4000);
                        // Example: attempt 5 computes 500 * 2^3 = 4000, which the Math.Min cap
                        // keeps at 4000.
                        LoggingHelper.Log($"Service discovery attempt {attempt}/{maxAttempts} - waiting {delayMs}ms before retry");
                        await Task.Delay(delayMs, cancellationToken);
                    }

                    LoggingHelper.Log($"Starting service discovery attempt {attempt}/{maxAttempts}");

                    // selectedDevice is non-null here because ConnectCore returns before discovery
                    // when the lookup gave null.
                    GattDeviceServicesResult? servicesResult = await selectedDevice.GetGattServicesAsync(BluetoothCacheMode.Uncached)
                        .AsTask(cancellationToken);

                    if (servicesResult.Status == GattCommunicationStatus.Success)
                    {
                        // The helper also stores the owning service in sysanixService; both fields
                        // stay set for PostConnectionSetup.
                        sysanixCharacteristic = await GetSysanixGattCharacteristicAsync(servicesResult, cancellationToken);
                        if (sysanixCharacteristic != null)
                        {
                            return true; // Success
                        }
                        else
                        {
                            LoggingHelper.Log("Unable to get Gatt characteristic");
                        }
                    }
                    else
                    {
                        LoggingHelper.Log($"Service discovery failed on attempt {attempt}/{maxAttempts} with status: {servicesResult?.Status.ToString() ?? "null result"}");

                        // If device is reported as unreachable, it might need more time
                        if (servicesResult?.Status == GattCommunicationStatus.Unreachable && attempt >= 2)
                        {
                            LoggingHelper.Log($"Device unreachable after {attempt} attempts, aborting service discovery");
                            return false;
                        }
                    }
                }
                catch (TaskCanceledException)
                {
                    // Cancellation from the delay or the query lands here and is logged as a
                    // timeout; the token check at the top of the next iteration then returns
                    // false.
                    LoggingHelper.Log($"Service discovery timed out on attempt {attempt}/{maxAttempts}");
                }
                catch (COMException comEx)
                {
                    LoggingHelper.Log($"COM exception during service discovery attempt {attempt}/{maxAttempts}: {comEx.Message} (HRESULT: 0x{comEx.HResult:X8})");

                    // Check for specific COM exception codes that indicate device busy
                    if (comEx.HResult == unchecked((int)0x80070490) ||  // ERROR_NOT_FOUND
                        comEx.HResult == unchecked((int)0x800710DF) ||  // ERROR_DEVICE_NOT_AVAILABLE
                        comEx.HResult == unchecked((int)0x80072746))    // WSAECONNRESET
                    {
                        LoggingHelper.Log("Device not ready, extending retry delay");

                        // For these specific errors, wait longer before next attempt
                        if (attempt < maxAttempts && !cancellationToken.IsCancellationRequested)
                        {
                            // This 1500 ms wait comes on top of the progressive delay taken at the
                            // start of the next attempt.
                            await Task.Delay(1500, cancellationToken);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LoggingHelper.Log($"Unexpected exception during service discovery attempt {attempt}/{maxAttempts}: {ex.Message}");
                }
            }

            LoggingHelper.Log($"Service discovery failed after {maxAttempts} attempts");
            return false;
        }

        /// <summary>
        /// Binds the discovered characteristic as the new link: a leftover sender is destroyed, a
        /// superseded silent attempt is dropped after that await, a fresh BLEMessageSender is wired
        /// up, the status handler attached and the link installed with the next generation.
        /// Listeners are told afterwards, and the PIN is sent when one is configured.
        /// </summary>
        private async Task<bool> PostConnectionSetup(
            CancellationToken cancellationToken,
            ulong address,
            long? expectedGeneration)
        {
            if (sysanixCharacteristic == null)
                return false;

            // Dispose any existing message sender
            if (bleMessageSender != null)
            {
                await DisposeBLEMessageSender(false);
            }

            // Rechecked after the await above, since a newer selection may have arrived while the
            // old sender was being destroyed.
            if (expectedGeneration is long expected &&
                !IsReconnectCurrent(address, expected))
            {
                return false;
            }

            bleMessageSender = new BLEMessageSender(this, sysanixCharacteristic);
            bleMessageSender.BLEErrorHandler += OnBLEErrorReceived;
            bleMessageSender.MessageReceived += BleMessageSender_MessageReceived;

            // The handler compares the sender against selectedDevice, so events from a device
            // replaced later are ignored.
            selectedDevice.ConnectionStatusChanged += SelectedDevice_ConnectionStatusChanged;

            NotifyPropertyChanged("ConnectedSysanix");

            // A true value here would make the assignment below a no-op with no increment, so the
            // flag is first driven false, which itself advances the generation once.
            if (this.IsConnected)
            {
                this.IsConnected = false;
            }

            // Increment the real generation before binding the link. IsConnected knows only
            // whether this increment is required; every connected path receives exactly one.
            var link = new ZenbeTro.Engines.BleLinkRegistration<GattCharacteristic, BLEMessageSender>(
                sysanixCharacteristic,
                bleMessageSender,
                selectedDevice.BluetoothAddress,
                connectionGeneration + 1);
            // The binding is published before the flag flips, so a reader that sees IsConnected
            // true also finds a link.
            activeLink = link;
            IsConnected = true;
            // The setter adds exactly one, so the generation must now equal the binding's.
            // Example: generation 6, binding made with 7, the setter raises 6 to 7 and the check
            // passes; a mismatch throws into ConnectCore's catch, which disconnects.
            if (connectionGeneration != link.Generation)
                throw new InvalidOperationException(
                    $"Link generation {connectionGeneration} does not match the binding {link.Generation}");

            // A new link starts without an intended disconnect, so a later Disconnect leaves
            // silent reconnects allowed unless the flag is set again.
            vars.intendedDisconnect = false;
            this.currentDeviceAddress = selectedDevice.BluetoothAddress;

            // Notify listeners that BLE characteristic is received
            OnCharacteristicReceived?.Invoke(sysanixCharacteristic, selectedDevice);
            OnSysanixConnectionChanged?.Invoke(this, "Connected", true);

            // The PIN goes out through the link just bound; the setup result does not depend on
            // how that send ends.
            string pin = vars.settings.PINCode;
            if (!string.IsNullOrEmpty(pin))
            {
                // This is going to take them to the login screen of the device.
                await SendString("AT+PINC" + pin, cancellationToken);
            }

            // Allow silent reconnect after successful connection
            allowSilentReconnect = true;
            return true;
        }

        // A link is installed only after its socket, callback, service, and connection identity
        // have all been assigned. Every BLE completion path must pass through this gate.
        internal bool IsCurrentLink(ulong address, long generation)
        {
            // Every clause must hold: a binding exists, the flag is up, the engine address and
            // generation match the caller's, the binding carries the same pair, its characteristic
            // is still the held one, and the field still holds that binding after all reads.
            // Example: a reply from generation 5 after a reconnect to generation 7 fails the
            // generation comparison.
            var link = activeLink;
            return link != null && IsConnected &&
                currentDeviceAddress == address && connectionGeneration == generation &&
                link.Address == address && link.Generation == generation &&
                ReferenceEquals(link.Source, sysanixCharacteristic) && ReferenceEquals(link, activeLink);
        }

        /// <summary>
        /// The caller's ownerCurrent and IsCurrentLink are combined into one mayTransmit check
        /// handed to the link's sender, with origin guardedDisconnect and no outcome callback.
        /// </summary>
        internal Task SendOnLinkAsync(
            string command,
            ulong address,
            long generation,
            Func<bool> ownerCurrent)
        {
            return SendString(
                command,
                CancellationToken.None,
                "guardedDisconnect",
                () => ownerCurrent() && IsCurrentLink(address, generation),
                null);
        }

        /// <summary>
        /// Sends AT+DISC on the named link, waits 150 ms, then detaches it under
        /// connectionSemaphore and linkDetachGate. Returns true when it detached, false when the
        /// owner or the link was no longer current at either check.
        /// </summary>
        internal async Task<bool> DisconnectLinkAsync(ulong address, long generation, Func<bool> ownerCurrent)
        {
            if (!ownerCurrent() || !IsCurrentLink(address, generation))
                return false;
            try
            {
                // No fixed pre-delay: a veto must never wait longer than the command already
                // registered for this exact link. AT+DISC still gets its courtesy slot under it.
                await SendOnLinkAsync("AT+DISC", address, generation, ownerCurrent);
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"AT+DISC send failed: {ex.Message}");
            }
            await Task.Delay(150);

            await connectionSemaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                DetachedLink? releasedNow = null;
                lock (linkDetachGate)
                {
                    // Also accepted: the link went down exactly one generation later with its
                    // address still recorded and no connect running, as after HandleLinkLossAsync
                    // or HandleDiscMessage, so that link's leftovers are still detached. Example:
                    // called for generation 7, found at 8, disconnected, same address.
                    bool explicitDisconnectSettled = !IsConnected && !ConnectionInProgress &&
                        currentDeviceAddress == address && connectionGeneration == generation + 1;
                    if (!ownerCurrent() || !IsCurrentLink(address, generation) && !explicitDisconnectSettled)
                        return false;
                    if (vars.intendedDisconnect)
                        allowSilentReconnect = false;

                    ConnectionInProgress = false;
                    IsConnected = false;
                    currentDeviceAddress = 0;
                    releasedNow = DetachLinkResources();
                }
                if (releasedNow != null)
                    QueueLinkRelease(releasedNow);
                return true;
            }
            finally
            {
                connectionSemaphore.Release();
            }
        }

        /// <summary>
        /// Sends AT+DISC when connected, waits 150 ms and then, under linkDetachGate, marks the
        /// link down and detaches it unless the state changed during the awaits. It does not take
        /// connectionSemaphore, which lets ConnectCore call it while holding that semaphore.
        /// </summary>
        public async Task Disconnect(bool cleanUp = true, string origin = "")
        {
            // If user explicitly requested disconnect, prevent silent reconnect
            if (vars.intendedDisconnect)
            {
                allowSilentReconnect = false;
            }

            // With neither a link nor an attempt there is nothing to do, and no log line is
            // written.
            if (IsConnected || ConnectionInProgress)
            {
                // Device, generation and flag are captured before the awaits so the check under
                // the lock can tell whether the state still belongs to this call.
                var deviceAtStart = selectedDevice;
                var generationAtStart = connectionGeneration;
                var connectedAtStart = IsConnected;
                if (IsConnected)
                {
                    try { await SendString("AT+DISC"); } catch (Exception ex) { LoggingHelper.Log($"AT+DISC send failed: {ex.Message}"); }
                    try
                    {
                        await Task.Delay(150); // Give firmware a moment to process AT+DISC before we drop the connection
                    }
                    catch
                    {
                    }
                }

                DetachedLink? releasedNow = null;
                lock (linkDetachGate)
                {
                    // Acknowledgements and explicit reconnect attempts may complete before this
                    // pass acquires Bluetooth exclusion. Never detach a newer connection from
                    // that older user action.
                    if (!ReferenceEquals(selectedDevice, deviceAtStart) ||
                        connectionGeneration != generationAtStart &&
                        !(connectedAtStart && !IsConnected && connectionGeneration == generationAtStart + 1))
                        return;
                    // Reaching here means the state still belongs to this call. Example: connected
                    // at generation 7, the AT+DISC reply drops the flag and the generation becomes
                    // 8; the device is the same and 8 is 7 plus one, so teardown goes on. A new
                    // device, or generation 9 from a reconnect, returned above untouched.
                    ConnectionInProgress = false;

                // Update status

                    IsConnected = false;
                    currentDeviceAddress = 0;

                    // With cleanUp false only the flags and address change; the device,
                    // characteristic, service and sender stay in their fields.
                    if (cleanUp)
                        releasedNow = DetachLinkResources();
                }
                if (releasedNow != null)
                    QueueLinkRelease(releasedNow);
                LoggingHelper.Log("Disconnected from device: " + origin);
            }
        }


        /// <summary>
        /// Allows silent reconnect - should be called after user manually connects
        /// </summary>
        public void AllowSilentReconnect()
        {
            // Sets the flag SilentReconnectCore requires; ConnectCore and PostConnectionSetup set
            // it after each successful connect.
            allowSilentReconnect = true;
        }

        /// <summary>
        /// Raises the reconnect generation first, so loop checks, cooldown retries and
        /// ConnectCore's supersede check all fail, then cancels the shared token to cut short any
        /// delay in progress. The source is left cancelled; the next run replaces it.
        /// </summary>
        public void CancelSilentReconnect(bool disconnecting = false)
        {
            InvalidatePendingReconnects();

            // Cancel the silent reconnect operation
            if (silentReconnectCancellationTokenSource != null)
            {
                silentReconnectCancellationTokenSource.Cancel();
            }
            else
            {
                // Should always be non-null, but log it when not disconnecting
                if (!disconnecting)
                {
                    LoggingHelper.Log("silent reconnect's cancellation token was null", "BluetoothEngine.CancelSilentReconnect");
                }
            }
        }

        private void InvalidatePendingReconnects()
        {
            Interlocked.Increment(ref reconnectGeneration);
        }

        /// <summary>
        /// A reconnect stays current only while its sampled generation is unchanged, the settings
        /// manager does not forbid the address, no explicit target names another address, and no
        /// link is connected. A null settings manager skips the second check.
        /// </summary>
        private bool IsReconnectCurrent(ulong deviceAddress, long generation)
        {
            if (Interlocked.Read(ref reconnectGeneration) != generation)
                return false;
            if (App.JsonSettingsManager?.CanUseKnownDevicePreference(deviceAddress) == false)
                return false;
            var explicitTarget = Interlocked.Read(ref explicitConnectTarget);
            if (explicitTarget != 0 && explicitTarget != unchecked((long)deviceAddress))
                return false;
            return !IsConnected;
        }

        /// <summary>
        /// Events from any device other than selectedDevice, or arriving with no binding installed,
        /// are ignored.
        /// </summary>
        private void SelectedDevice_ConnectionStatusChanged(BluetoothLEDevice sender, object args)
        {
            var link = activeLink;
            if (sender == null || link == null || !ReferenceEquals(sender, selectedDevice))
                return;

            // Native notifications arrive on an undefined provider thread. Keep that callback
            // minimal: post exactly one asynchronous handler and leave immediately.
            _ = Task.Run(() => HandleNativeConnectionStatusAsync(sender, link));
        }

        /// <summary>
        /// Rechecks on the worker that device and binding are still the installed ones; a Connected
        /// status posts a connected notification for the binding's generation, and any other status
        /// is handled as link loss.
        /// </summary>
        private async Task HandleNativeConnectionStatusAsync(
            BluetoothLEDevice device,
            ZenbeTro.Engines.BleLinkRegistration<GattCharacteristic, BLEMessageSender> link)
        {
            try
            {
                if (!ReferenceEquals(device, selectedDevice) || !ReferenceEquals(link, activeLink))
                    return;
                if (device.ConnectionStatus == BluetoothConnectionStatus.Connected)
                {
                    PostConnectionNotification(true, link.Generation, null);
                    return;
                }

                await HandleLinkLossAsync(device, link, "Connection lost - hardware event").ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"Connection status notification failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Takes connectionSemaphore so loss handling does not interleave with a connect, rechecks
        /// that device and binding are current, marks the link down and detaches it under
        /// linkDetachGate, and stops the watchdog. Release, the UI notification and analytics
        /// happen after the semaphore is let go.
        /// </summary>
        private async Task HandleLinkLossAsync(
            BluetoothLEDevice device,
            ZenbeTro.Engines.BleLinkRegistration<GattCharacteristic, BLEMessageSender> link,
            string description)
        {
            await connectionSemaphore.WaitAsync().ConfigureAwait(false);
            DetachedLink detached;
            long generation;
            try
            {
                lock (linkDetachGate)
                {
                    if (!ReferenceEquals(device, selectedDevice) || !ReferenceEquals(link, activeLink) ||
                        !IsCurrentLink(link.Address, link.Generation))
                        return;
                    IsConnected = false;
                    // Read after the setter has advanced the generation, so the notification is
                    // delivered only if no newer change happens before the dispatcher runs it.
                    generation = connectionGeneration;
                    detached = DetachLinkResources();
                }
                SetWatchdogTimer(false);
            }
            finally { connectionSemaphore.Release(); }

            QueueLinkRelease(detached);
            PostConnectionNotification(false, generation, description);
            ZenbeTro.Services.Analytics.AnalyticsService.Instance.TrackBleConnectionLost(
                $"Device_{link.Address:X}", TimeSpan.Zero, description);
        }

        /// <summary>
        /// Runs the listeners on the UI dispatcher and drops the call when there is no dispatcher
        /// or it is shutting down. Example: a loss is posted with generation 8; if a reconnect
        /// reaches 9 before the dispatcher runs it, the first check drops it and listeners never
        /// see that stale disconnect.
        /// </summary>
        private void PostConnectionNotification(bool connected, long generation, string? description)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.HasShutdownStarted)
                return;
            _ = dispatcher.InvokeAsync(async () =>
            {
                if (generation != connectionGeneration || IsConnected != connected)
                    return;
                try
                {
                    if (description != null)
                        OnSysanixConnectionChanged?.Invoke(this, description, connected);
                    // Rechecked because OnSysanixConnectionChanged above may itself change the
                    // connection.
                    if (generation == connectionGeneration && IsConnected == connected &&
                        DeviceConnectionChanged != null)
                        await DeviceConnectionChanged(connected);
                }
                catch (Exception ex)
                {
                    LoggingHelper.Log($"Connection change notification failed: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Only the scan results are emptied; the link is not touched.
        /// </summary>
        public void Clear()
        {
            devices.Clear();
        }

        // Private Methods        
        private async Task<GattCharacteristic?> GetSysanixGattCharacteristicAsync(GattDeviceServicesResult servicesResult, CancellationToken cancellationToken)
        {
            // Walks the services in order, asks each for its characteristics uncached and returns
            // the first match whose notify subscription succeeds, keeping that service in
            // sysanixService. Services passed over are disposed in the normal and the COM or cast
            // error paths; cancellation is checked after each characteristic query and returns
            // null.
            try
            {
                LoggingHelper.Log($"Getting characteristics from {servicesResult.Services.Count} services");

                foreach (GattDeviceService service in servicesResult.Services)
                {
                    try
                    {
                        LoggingHelper.Log($"Checking service {service.Uuid} for Sysanix characteristic");

                        GattCharacteristicsResult characteristicResult = await service.GetCharacteristicsAsync(BluetoothCacheMode.Uncached);
                        
                        if (cancellationToken.IsCancellationRequested)
                            return null;
                            
                        if (characteristicResult.Status == GattCommunicationStatus.Success)
                        {
                            var characteristics = characteristicResult.Characteristics;
                            // The characteristic is matched by its own UUID against
                            // SysanixServiceUuid. The service holding it is kept in
                            // sysanixService and returned undisposed.
                            GattCharacteristic? sysanixCharacteristic = characteristics.FirstOrDefault(c => c.Uuid == Constants.SysanixServiceUuid);
                            
                            if (sysanixCharacteristic != null)
                            {
                                LoggingHelper.Log($"Found Sysanix characteristic in service {service.Uuid}, subscribing to notifications");
                                
                                if (await SubscribeToNotifications(sysanixCharacteristic))
                                {
                                    // The handler is attached only after the descriptor write
                                    // succeeded, so a characteristic that cannot notify never
                                    // feeds replies.
                                    sysanixCharacteristic.ValueChanged += Characteristic_ValueChanged;
                                    sysanixService = service; // Store service reference for disposal
                                    LoggingHelper.Log("Successfully subscribed to notifications");
                                    return sysanixCharacteristic;
                                }
                                else
                                {
                                    LoggingHelper.Log("Failed to subscribe to notifications");
                                }
                            }
                        }
                        else
                        {
                            LoggingHelper.Log($"Failed to get characteristics from service {service.Uuid}: {characteristicResult.Status}");
                        }
                        
                        service.Dispose();
                    }
                    catch (COMException ex)
                    {
                        LoggingHelper.Log("COMException while trying to get the GATT characteristic - " + ex.Message, "BluetoothEngine.GetSysanixGattCharacteristicAsync");
                        service?.Dispose();
                    }
                    catch (InvalidCastException ex)
                    {
                        LoggingHelper.Log("Invalid cast exception while trying to get the GATT characteristic - " + ex.Message, "BluetoothEngine.GetSysanixGattCharacteristicAsync");
                        service?.Dispose();
                    }
                    catch (ObjectDisposedException)
                    {
                        LoggingHelper.Log("Object disposed", "BluetoothEngine.GetSysanixGattCharacteristicAsync");
                    }
                }
            }
            catch (Exception ex)
            {
                LoggingHelper.Log("Exception - " + ex.Message, "BluetoothEngine.GetSysanixGattCharacteristicAsync");
            }
            return null;
        }

        /// <summary>
        /// true starts the poll timer when it is not running, creating a fresh token source if the
        /// old one was cancelled; false cancels and drops that source, stops the timer, and clears
        /// any pending stat deadline along with its timer.
        /// </summary>
        public void SetWatchdogTimer(bool state)
        {
            if (watchdogTimer == null)
            {
                LoggingHelper.Log("Watchdog timer is null, cannot start/stop.");
                return;
            }

            if (state)
            {
                // Only start if not already running
                if (!watchdogTimer.Enabled)
                {
                    // Ensure cancellation token is available
                    if (watchdogTimerCancellationTokenSource == null || watchdogTimerCancellationTokenSource.Token.IsCancellationRequested)
                    {
                        watchdogTimerCancellationTokenSource = new CancellationTokenSource();
                    }

                    LoggingHelper.Log("Starting watchdog timer");
                    watchdogTimer.Start();
                }
            }
            else
            {
                try
                {
                    // Cancel the watchdog token before disposing to prevent in-flight async from accessing disposed timer.
                    // Null after dispose so the "!null" check above it works correctly and doesn't dereference null.
                    if (watchdogTimerCancellationTokenSource != null)
                    {
                        lock (watchdogTimerCancellationTokenSource)
                        {
                            watchdogTimerCancellationTokenSource.Cancel();
                            watchdogTimerCancellationTokenSource.Dispose();
                            watchdogTimerCancellationTokenSource = null;
                        }
                    }
                }
                catch (Exception ex)
                {
                    LoggingHelper.Log($"Exception stopping watchdog timer: {ex.Message}");
                }

                // Only stop if currently running
                if (watchdogTimer != null)
                {
                    LoggingHelper.Log("Stopping watchdog timer");
                    watchdogTimer?.Stop();
                }

                statResponseDeadline.Reset();
                statConfirmationTimer?.Stop();
            }
        }


        public void SetHeartbeatIntervalSeconds(int seconds)
        {
            // The resolved value is applied to the timer in milliseconds; for a resolved 15 the
            // interval becomes 15000.
            HeartbeatIntervalSeconds = BleHeartbeatPolicy.Resolve(seconds);
            if (watchdogTimer != null)
                watchdogTimer.Interval = HeartbeatIntervalSeconds * 1000.0;
        }

        private void InitWatchdogTimer()
        {
            // Created disabled with the default AutoReset, so once started it fires repeatedly on
            // a thread-pool thread.
            watchdogTimer = new Timer(HeartbeatIntervalSeconds * 1000);
            watchdogTimer.Elapsed += WatchdogTimer_Tick;
        }
        /// <summary>
        /// Sends AT+STAT? with the watchdog token only while connected; the poll path in SendString
        /// then arms the reply deadline. Exceptions are caught because an async void handler has no
        /// caller to receive them.
        /// </summary>
        private async void WatchdogTimer_Tick(object? sender, EventArgs e)
        {
            try
            {
                // Check if we're still connected before sending
                if (IsConnected && watchdogTimerCancellationTokenSource != null)
                {
                    try
                    {
                        // Capture token locally to prevent race condition
                        CancellationToken token = watchdogTimerCancellationTokenSource.Token;
                        await SendString("AT+STAT?", token);
                    }
                    catch (TaskCanceledException)
                    {
                        LoggingHelper.Log("Task was cancelled", "BluetoothEngine.WatchdogTimer_Tick");
                    }
                }
            }
            catch (Exception ex)
            {
                try
                {
                    LoggingHelper.Log($"WatchdogTimer_Tick failed: {ex.Message}");
                }
                catch
                {
                }
            }
        }

        private void InitStatConfirmationTimer()
        {
            // AutoReset is false: each arming fires once, and the Elapsed handler restarts the
            // timer itself when the deadline has not yet passed.
            statConfirmationTimer = new Timer(BleHeartbeatPolicy.ResponseDeadline.TotalMilliseconds);
            statConfirmationTimer.AutoReset = false;
            statConfirmationTimer.Elapsed += StatConfirmationTimer_Elapsed;
        }

        /// <summary>
        /// Checks the deadline armed by the latest poll. Time left means the timer fired early, so
        /// it is restarted for the remainder; no value ends the handler. Once the deadline has
        /// passed for the link the poll went out on, three guarded commands are sent and the link
        /// is handled as lost.
        /// </summary>
        private async void StatConfirmationTimer_Elapsed(object? sender, ElapsedEventArgs e)
        {
            try
            {
                if (!IsConnected)
                    return;

                var remaining = statResponseDeadline.Remaining(statDeadlineArmedUnder);
                if (!remaining.HasValue)
                    return;
                if (remaining.Value > TimeSpan.Zero)
                {
                    // Example: 400 ms left gives an Interval of 400; Math.Max keeps it at least 1
                    // ms so the restart always uses a positive interval.
                    statConfirmationTimer!.Interval = Math.Max(1, remaining.Value.TotalMilliseconds);
                    statConfirmationTimer.Start();
                    return;
                }

                LoggingHelper.Log("Stat confirmation timer is up. Connection was lost.", "BluetoothEngine.StatConfirmationTimer_Elapsed");

                var link = activeLink;
                var device = selectedDevice;
                // The timer may belong to an earlier link. Only the link the poll went out on is
                // treated as lost.
                if (link == null || device == null || link.Generation != statDeadlineLink)
                    return;

                try
                {
                    // The statistics heartbeat is only armed after a link-supervision proof.
                    await SendOnLinkAsync("AT+BEFC1", link.Address, link.Generation, () => ReferenceEquals(link, activeLink) && ReferenceEquals(device, selectedDevice));
                    await SendOnLinkAsync("AT+AFTC1", link.Address, link.Generation, () => ReferenceEquals(link, activeLink) && ReferenceEquals(device, selectedDevice));
                    await SendOnLinkAsync("AT+DISC", link.Address, link.Generation, () => ReferenceEquals(link, activeLink) && ReferenceEquals(device, selectedDevice));
                    // Same 150 ms pause after AT+DISC as the disconnect paths; send failures are
                    // ignored so loss handling still runs.
                    await Task.Delay(150);
                }
                catch
                {
                }

                // HandleLinkLossAsync rechecks device and binding itself, so a link replaced
                // during the sends is left alone.
                await HandleLinkLossAsync(device, link, "Connection lost - stat timeout");
            }
            catch (Exception ex)
            {
                try
                {
                    LoggingHelper.Log($"StatConfirmationTimer_Elapsed failed: {ex.Message}");
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Called from inside the poll's mayTransmit check once TryStartPoll has armed a deadline.
        /// </summary>
        private void StartStatConfirmation(long armedUnder, long link)
        {
            // The generations are stored before Start so Elapsed compares against the poll that
            // armed it and the link it went out on. Stop and reset give every poll the full deadline.
            statDeadlineArmedUnder = armedUnder;
            statDeadlineLink = link;
            statConfirmationTimer!.Stop();
            statConfirmationTimer.Interval = BleHeartbeatPolicy.ResponseDeadline.TotalMilliseconds;
            statConfirmationTimer.Start();
        }

        // Event handler for when the value of a characteristic changes.
        private void Characteristic_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            // Reads the notification bytes on the native callback thread and decodes them as
            // UTF-8; a read failure yields an empty message that still goes on. Only notifications
            // from the installed characteristic, while connected under the current generation, are
            // passed to a worker, with the arrival time captured first.
            byte[] data;
            try
            {
                using (DataReader dataReader = DataReader.FromBuffer(args.CharacteristicValue))
                {
                    data = new byte[dataReader.UnconsumedBufferLength];
                    dataReader.ReadBytes(data);
                }
            }
            catch (Exception ex)
            {
                LoggingHelper.Log("exception found in Characteristic_ValueChanged - " + ex.Message, "BluetoothEngine");
                data = Array.Empty<byte>();
            }

            string receivedMessage = Encoding.UTF8.GetString(data);

            // Record the arrival time exactly once, immediately, and only from BLE.
            var arrivedUtc = DateTime.UtcNow;
            var installed = activeLink;
            if (!BleLinkRegistrationRules.IsCurrent(installed, installed, sender, IsConnected, connectionGeneration))
                return;
            _ = Task.Run(() => DeliverNotification(installed!, sender, receivedMessage, arrivedUtc));
        }

        private void DeliverNotification(
            ZenbeTro.Engines.BleLinkRegistration<GattCharacteristic, BLEMessageSender> link,
            GattCharacteristic sender,
            string message,
            DateTime arrivedUtc)
        {
            // Messages already awaiting dispatcher work are rejected independently of whether
            // this native event inherited its worker task's context.
            if (!BleLinkRegistrationRules.IsCurrent(link, activeLink, sender, IsConnected, connectionGeneration))
                return;

            // The session passed on carries the binding's address and generation, not the engine's
            // values at this moment, together with the native arrival time.
            link.Receiver.OKmessageHandler(
                message,
                new ZenbeTro.Engines.ChargingProfileRecorder.BleSession(link.Address, link.Generation, arrivedUtc));
        }

        /// <summary>
        /// Returns false under radio isolation, when the characteristic lacks Notify, or when the
        /// descriptor write reports anything but Success.
        /// </summary>
        public async Task<bool> SubscribeToNotifications(GattCharacteristic characteristic)
        {
            if (BleRadioIsolation.Refuse("subscribe"))
                return false;
            if (characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify))
            {
                var status = await characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(
                    GattClientCharacteristicConfigurationDescriptorValue.Notify);

                return status == GattCommunicationStatus.Success;
            }

            return false;
        }

        /// <summary>
        /// Skipped while the system sleeps; the token created here is never cancelled and only
        /// fills the two-argument overload.
        /// </summary>
        public async Task SendString(string command)
        {
            if (vars.SystemIsSleeping)
            {
                return;
            }

            // Create a new CancellationTokenSource for this send operation
            using var cancellationTokenSource = new CancellationTokenSource();

            await SendString(command, cancellationTokenSource.Token);
        }

        // Reply and write outcomes for the settings LED screen; link-bound and drop-silent.
        public async Task SendDarkModeCommand(string command, long link)
        {
            // Resolves the dark-mode request for the given generation: Failed while sleeping or on
            // an exception, otherwise through the outcome callback, which marks it Transmitted
            // only when the write happened. MayTransmit ties the send to that generation and the
            // connected state.
            var gate = DarkModeGate;
            try
            {
                if (vars.SystemIsSleeping)
                {
                    gate.Failed(link);
                    return;
                }
                await SendString(command, CancellationToken.None, "darkMode",
                    () => DeviceConnectionPolicy.MayTransmit(link, connectionGeneration, IsConnected),
                    written =>
                    {
                        if (written) gate.Transmitted(link);
                        else gate.Failed(link);
                    });
            }
            catch (Exception ex)
            {
                // Any throw path resolves the request as failed, never able to change.
                gate.Failed(link);
                LoggingHelper.Log("Complete LED Darkness send failed: " + ex.Message, "BluetoothEngine");
            }
        }

        /// <summary>
        /// Outcome-reporting send on the installed link. Early refusals report false and return a
        /// completed task, AT+LDLN commands get an extra transmit check, and the rest is handed to
        /// the binding's sender with the caller's check and callback.
        /// </summary>
        public Task SendString(string command, CancellationToken cancellationToken, string? origin,
            Func<bool>? mayTransmit, Action<bool>? onOutcome)
        {
            // The caller's check is copied first because the lambda below replaces mayTransmit;
            // capturing the parameter itself would make the new check call itself.
            var callerMayTransmit = mayTransmit;
            var link = activeLink;
            if (vars.SystemIsSleeping || cancellationToken.IsCancellationRequested || !IsConnected ||
                sysanixCharacteristic == null || link == null)
            {
                onOutcome?.Invoke(false);
                return Task.CompletedTask;
            }
            if (!FirmwareCommandSupport.IsSupported(command, LinkFirmwareVersion))
            {
                LoggingHelper.Log($"Not sent, firmware {LinkFirmwareVersion?.ToString() ?? "unknown"} does not support: {command}", "BluetoothEngine");
                onOutcome?.Invoke(false);
                return Task.CompletedTask;
            }
            if (command?.StartsWith("AT+LDLN", StringComparison.Ordinal) == true)
            {
                // For AT+LDLN the send proceeds only if the binding captured here is still
                // installed, the charge deadline is supported, and the caller's check, when given,
                // agrees.
                mayTransmit = () => ReferenceEquals(activeLink, link) && SupportsChargeDeadline &&
                    (callerMayTransmit?.Invoke() ?? true);
            }
            return link.Receiver.SendString(command, cancellationToken, origin, mayTransmit, onOutcome);
        }

        /// <summary>
        /// Send without an outcome. When not connected the UI is told Disconnected unless the
        /// disconnect was intended; AT+STAT? gets the reply-deadline handling, AT+LDLN is routed
        /// through the outcome overload for its extra check, and other commands go straight to the
        /// sender.
        /// </summary>
        public Task SendString(string command, CancellationToken cancellationToken)
        {
            if (vars.SystemIsSleeping || cancellationToken.IsCancellationRequested)
            {
                return Task.CompletedTask;
            }

            var link = activeLink;
            if (!IsConnected || sysanixCharacteristic == null || link == null)
            {
                LoggingHelper.Log("SendString: Not connected");
                if (!vars.intendedDisconnect)
                {
                    Application.Current?.Dispatcher.SafeInvoke(() =>
                    {
                        if (cancellationToken.IsCancellationRequested)
                            return;
                        OnSysanixConnectionChanged?.Invoke(this, "Disconnected", false);
                    });
                }
                return Task.CompletedTask;
            }
            if (!FirmwareCommandSupport.IsSupported(command, LinkFirmwareVersion))
            {
                LoggingHelper.Log($"Not sent, firmware {LinkFirmwareVersion?.ToString() ?? "unknown"} does not support: {command}", "BluetoothEngine");
                return Task.CompletedTask;
            }
            // Trim is used only for this comparison; the command goes out as given.
            if (command?.Trim() == "AT+STAT?")
            {
                long? armedUnder = null;
                // queuedOnLink is the generation at queue time; TryStartPoll compares it with the
                // generation when the check runs, so a poll that outlives its link is not sent and
                // arms nothing.
                long queuedOnLink = link.Generation;
                return link.Receiver.SendString(command, cancellationToken, "bleManager",
                    () =>
                    {
                        if (!BleHeartbeatPolicy.TryStartPoll(
                            statResponseDeadline, queuedOnLink, connectionGeneration, IsConnected,
                            out var pollArmedUnder))
                            return false;
                        // armedUnder is kept only when a deadline was armed; a failed write
                        // withdraws that arming and stops the confirmation timer, while a
                        // successful write leaves the deadline running until a STAT reply or the
                        // timer's Elapsed.
                        if (pollArmedUnder.HasValue)
                        {
                            armedUnder = pollArmedUnder;
                            StartStatConfirmation(pollArmedUnder.Value, queuedOnLink);
                        }
                        return true;
                    },
                    written =>
                    {
                        if (written || armedUnder == null)
                            return;
                        statResponseDeadline.Withdraw(armedUnder.Value);
                        statConfirmationTimer?.Stop();
                    });
            }
            else if (command?.StartsWith("AT+LDLN", StringComparison.Ordinal) == true)
            {
                // AT+LDLN goes through the outcome overload so it picks up the charge-deadline
                // check there.
                return SendString(command, cancellationToken, "bleManager", null, null);
            }

            return link.Receiver.SendString(command, cancellationToken, "bleManager", null, null);
        }

        public Task<bool> IsSilentReconnectRunning()
        {
            return isReconnectingSync.GetAsync();
        }

        /// <summary>
        /// Same double check as GetCurrentPowerReading: null when there is no current link or when
        /// the binding changed while the history was read.
        /// </summary>
        internal ZenbeTro.Engines.DiagnosticCommandHistory.Snapshot? GetDiagnosticCommands()
        {
            var link = activeLink;
            if (link == null || !IsCurrentLink(link.Address, link.Generation))
                return null;

            var commands = link.Receiver.DiagnosticCommands;
            return !ReferenceEquals(link, activeLink) || !IsCurrentLink(link.Address, link.Generation)
                ? null
                : commands;
        }

        /// <summary>
        /// Handles incoming messages from the BLE message sender.
        /// </summary>
        private void BleMessageSender_MessageReceived(string messageContent, ZenbeTro.Engines.ChargingProfileRecorder.BleSession arrival)
        {
            // OAD info replies go to the firmware update checker.
            if (ZenbeTro.Services.Firmware.OadInfo.IsReply(messageContent) ||
                ZenbeTro.Services.Firmware.OadInfo.Clean(messageContent) == "OK+OADI:ERR")
            {
                // These replies stop here and reach the checker with the address of the link they
                // arrived on.
                ZenbeTro.Services.Firmware.FirmwareUpdateChecker.Instance.OnOadiReply(
                    messageContent, arrival.Address, selectedDevice?.Name);
                return;
            }

            // Remaining replies are routed in turn: device-info replies are recorded for the
            // current link, OK+POWE and OK+NAME go to ConnectionCommandReplyReceived, and anything
            // else containing OK+ is split into command and data for the switch. Trailing NUL, CR
            // and LF are trimmed for the first two checks only.
            var reply = messageContent?.TrimEnd('\0', '\r', '\n');
            // Device-info replies are recorded for the current link; MAXV and SERI replies stop here.
            if (reply != null && reply.Length >= 8 && reply.StartsWith("OK+", StringComparison.Ordinal) && reply[7] == ':')
            {
                // A device-info reply has a four-character code between OK+ and a colon at index
                // 7. Example: OK+HWVR:x gives code HWVR and value x. MAXV and SERI end below; FWVR
                // and HWVR go on to the generic handling.
                var code = reply.Substring(3, 4);
                if ((code == "FWVR" || code == "HWVR" || code == "MAXV" || code == "SERI") &&
                    IsCurrentLink(arrival.Address, arrival.Generation))
                {
                    fleetDeviceInfo.Record(arrival.Address, arrival.Generation, code, reply.Substring(8));
                    PersistFleetDeviceInfo(arrival.Address, arrival.Generation);
                }
                if (code == "FWVR" && IsCurrentLink(arrival.Address, arrival.Generation))
                {
                    // A version that does not parse clears the report, so firmware-gated commands
                    // see an unknown version.
                    this.linkFirmwareReport = FirmwareCommandSupport.ParseVersion(reply.Substring(8)) is int v
                        ? new FirmwareReport(arrival.Generation, v)
                        : null;
                }
                if (code == "MAXV" || code == "SERI")
        {
            return;
        }
            }

            // Replies to connection commands go to their own listeners
            if (reply != null &&
                (reply.StartsWith("OK+POWE:", StringComparison.Ordinal) ||
                 reply.StartsWith("OK+NAME:", StringComparison.Ordinal)))
            {
                // Example: OK+NAME:abc gives cmd NAME and arg abc.
                var idx = reply.IndexOf(':');
                var cmd = reply.Substring("OK+".Length, idx - "OK+".Length);
                var arg = reply.Substring(idx + 1);
                // Passed on only when the reply came from the current device and its generation
                // may still transmit; either way it returns before the generic handling.
                if (ZenbeTro.Engines.ActiveDeviceAddress.IsSameDevice(arrival.Address, currentDeviceAddress) &&
                    DeviceConnectionPolicy.MayTransmit(arrival.Generation, connectionGeneration, IsConnected))
        ConnectionCommandReplyReceived?.Invoke(cmd, arg, arrival);
                return;
            }

            // Split('+')[1] keeps the text after the first plus up to any second plus, taken from
            // the untrimmed message. Example: OK+PIO2:1 yields PIO2:1.
            if (messageContent.LastIndexOf("OK+") != -1)
            {
                string receivedMessageContent = messageContent.Split('+')[1];
                HandleReceivedMessageContent(receivedMessageContent, arrival);
            }
        }


        /// <summary>
        /// Only the first two colon-separated parts are used, and a message without a colon is
        /// ignored. Example: PIO2:1 gives command PIO2 and data 1.
        /// </summary>
        private void HandleReceivedMessageContent(string content, ZenbeTro.Engines.ChargingProfileRecorder.BleSession arrival)
        {
            string[] parts = content.Split(':');
            if (parts.Length < 2) return;

            string command = parts[0];
            string data = parts[1];
            HandleReceivedMessageDataByCommandName(command, data, arrival);
        }

        /// <summary>
        /// Unknown command names match no case and are ignored.
        /// </summary>
        private void HandleReceivedMessageDataByCommandName(string commandName, string data, ZenbeTro.Engines.ChargingProfileRecorder.BleSession arrival)
        {
            switch (commandName)
            {
                case "STAT":
                    if (!IsCurrentLink(arrival.Address, arrival.Generation))
                        break;
                    // The deadline is cleared and its timer stopped for any STAT reply on the
                    // current link, even when TryReadStat cannot parse the values.
                    statResponseDeadline.OnReply();
                    statConfirmationTimer?.Stop();
                    if (DesktopChargingPolicy.TryReadStat(data, out var amps, out var volts))
                    {
                        powerReadings.Record(new ZenbeTro.Engines.BlePowerReadings.Sample(
                            arrival.Address, arrival.Generation, arrival.ArrivedUtc, amps, volts));
                        StatMessageReceived?.Invoke((amps, volts), arrival);
                    }
                    break;
                case "PIO2":
                    // Only 0 or 1 is passed on.
                    if (int.TryParse(data, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int state)
                        && (state == 0 || state == 1))
                        OutputStateReceived?.Invoke(state);
                    break;
                case "TMON":
                    if (int.TryParse(data, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int remaining))
                        TimerOnReceived?.Invoke(remaining);
                    break;
                case "PWMT":
                    if (int.TryParse(data, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int mode))
                        TimerModeReceived?.Invoke(mode);
                    break;
                case "HWVR":
                    HardwareVersionReceived?.Invoke(data);
                    HardwareModeDataReceived?.Invoke(commandName, data);
                    break;
                case "FWVR":
                    FirmmwareVersionReceived?.Invoke(data);
                    HardwareModeDataReceived?.Invoke(commandName, data);
                    break;
                case "PWGA":
                    // An unparseable value is still reported, as 0.0.
                    double currentWh = FormatPWGAMessageContent(data);
                    ChargedAmountReceived?.Invoke(currentWh);
                    break;
                case "CAPA":
                    if (!IsCurrentLink(arrival.Address, arrival.Generation))
                        break;
                    if (long.TryParse(data, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out long caps))
                    {
                        linkCapabilityReport = new CapabilityReport(arrival.Generation, caps);
                        CapabilitiesReceived?.Invoke(caps);
                    }
                    else
                    {
                        // An unparseable bitmask clears the report, so LinkCapabilities returns
                        // null for this generation.
                        linkCapabilityReport = null;
                    }
                    break;
                case "ISPD":
                    // Only 1 maps to true; every other integer reports false, and a non-integer
                    // raises nothing.
                    if (int.TryParse(data, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int pdState))
                        PdSupplyStatusReceived?.Invoke(pdState == 1);
                    break;
                case "PDMO":
                    if (int.TryParse(data, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int pdmo))
                        PdmoStateReceived?.Invoke(pdmo);
                    break;
                case "PDLK":
                    if (!IsCurrentLink(arrival.Address, arrival.Generation))
                        break;
                    ChargerStuckReported?.Invoke(data);
                    break;
                case "DISC":
                    LoggingHelper.Log("Received OK+DISC - device disconnected, attempting immediate reconnection");
                    HandleDiscMessage();
                    break;
                case "HPWR":
                case "HLEN":
                case "HWSM":
                case "INJP":
                case "LPWR":
                case "RETR":
                case "AUTO":
                    HardwareModeDataReceived?.Invoke(commandName, data);
                    break;
            }
        }

        /// <summary>
        /// Parses with the invariant culture so a decimal point works under any system locale;
        /// anything unparseable gives 0.0.
        /// </summary>
        private double FormatPWGAMessageContent(string data)
        {
            // Expects data in the format currentWh Ex ""0.595""
            if (double.TryParse(data, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double returnCurrentWh))
            {
                return returnCurrentWh;
            }
            return 0.0;
        }

        /// <summary>
        /// Handles OK+DISC by marking the link down, which advances the generation and clears the
        /// binding while the resources stay in their fields. It then takes the last address from
        /// the device checker or saved settings and, unless the settings forbid it, starts a silent
        /// reconnect after 500 ms; with no address it reports Disconnected to the UI.
        /// </summary>
        private async void HandleDiscMessage()
        {
            try
            {
                // Mark as not connected but preserve the last known address for reconnection
                IsConnected = false;
                ConnectionInProgress = false;

                // Try to get the last connected device address
                ulong lastAddress = App.DeviceChecker?.LastSuccessfulConnectedAddress ?? 0;

                // Fallback to stored MAC address from settings if available
                if (lastAddress == 0)
                {
                    lastAddress = VariablesSingleton.Instance.GeneralSettings.LastConnectedDeviceAddress;
                    LoggingHelper.Log($"Using stored MAC address from settings: {lastAddress:X12}");
                }

                // A null settings manager counts as allowed here; the check is repeated on the
                // worker after the delay.
                if (lastAddress != 0 && (App.JsonSettingsManager?.CanUseKnownDevicePreference(lastAddress) ?? true))
                {
                    LoggingHelper.Log($"Attempting immediate reconnection to {MacToHex(lastAddress)}");
                    _ = Task.Run(async () =>
                    {
                        await Task.Delay(500); // Small delay to ensure device is ready
                        try
                        {
                            if (App.JsonSettingsManager?.CanUseKnownDevicePreference(lastAddress) == false)
                                return;
                            // SilentReconnect still requires allowSilentReconnect and a free
                            // reconnect run, so this may end as Cancelled.
                            var r = await SilentReconnect(lastAddress, silent: true, maxAttempts: 3, origin: "HandleDiscMessage");
                            switch (r)
                            {
                                case SilentReconnectResult.Reconnected: LoggingHelper.Log("Immediate reconnection after OK+DISC successful"); break;
                                case SilentReconnectResult.Failed: LoggingHelper.Log("Immediate reconnection after OK+DISC failed"); break;
                                case SilentReconnectResult.Cancelled: LoggingHelper.Log("Immediate reconnection after OK+DISC cancelled"); break;
                            }
                        }
                        catch (Exception ex)
                        {
                            LoggingHelper.Log($"Exception during immediate reconnection: {ex.Message}");
                        }
                    });
                }
                else
                {
                    LoggingHelper.Log("No last connected device address available for immediate reconnection");
                    Application.Current?.Dispatcher.SafeInvoke(() =>
                    {
                        OnSysanixConnectionChanged?.Invoke(this, "Disconnected", false);
                    });
                }
            }
            catch (Exception ex)
            {
                LoggingHelper.Log($"Exception in HandleDiscMessage: {ex.Message}");
            }
        }

        /// <summary>
        /// On a sender error the link is marked down and the watchdog stopped, then the UI is told
        /// on the dispatcher; the resources are not detached here.
        /// </summary>
        private async void OnBLEErrorReceived(string error, string address)
        {
            try
            {
                LoggingHelper.Log($"BLEErrorHandler: {error}");
                IsConnected = false;
                SetWatchdogTimer(false);

                // Notify the UI immediately
                Application.Current?.Dispatcher.SafeInvoke(() =>
                {
                    LoggingHelper.Log("Firing OnSysanixConnectionChanged event due to BLE error", "BluetoothEngine.OnBLEErrorReceived");
                    OnSysanixConnectionChanged?.Invoke(this, "Connection error: " + error, false);
                });

                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
                try
                {
                    LoggingHelper.Log($"OnBLEErrorReceived failed: {ex.Message}");
                }
                catch
                {
                }
            }
        }

        // Detached rather than torn down inline: the resources are released later on a worker
        // so the caller never waits for the send loop while holding the detach lock.
        private DetachedLink DetachLinkResources()
        {
            // Callers hold linkDetachGate.
            var detached = new DetachedLink(
                bleMessageSender, sysanixCharacteristic, sysanixService, selectedDevice);
            bleMessageSender = null;
            sysanixCharacteristic = null;
            sysanixService = null;
            selectedDevice = null;
            // The sender is prepared for disposal and its events unhooked here, under the lock, so
            // no further error or reply reaches the engine; its Destroy waits for
            // ReleaseLinkAsync.
            if (detached.Sender != null)
            {
                detached.Sender.PrepareDisposal();
                detached.Sender.BLEErrorHandler -= OnBLEErrorReceived;
                detached.Sender.MessageReceived -= BleMessageSender_MessageReceived;
            }
            return detached;
        }

        // Completion and descriptor release wait for the send loop; never on the lock holder.
        private void QueueLinkRelease(DetachedLink detached)
        {
            _ = Task.Run(() => ReleaseLinkAsync(detached));
        }

        /// <summary>
        /// Releases in order: the sender first, since Destroy waits for its send loop, then the
        /// device and characteristic handlers, then the service and the device. Each step has its
        /// own catch so one failure does not skip the rest.
        /// </summary>
        private async Task ReleaseLinkAsync(DetachedLink detached)
        {
            try
            {
                if (detached.Sender != null)
                {
                    try { await detached.Sender.Destroy(false).ConfigureAwait(false); }
                    catch (Exception ex) { LoggingHelper.Log("Error releasing message sender: " + ex.Message); }
                }
                try
                {
                    if (detached.Device != null)
                        detached.Device.ConnectionStatusChanged -= SelectedDevice_ConnectionStatusChanged;
                }
                catch (Exception ex) { LoggingHelper.Log("Error detaching Bluetooth device: " + ex.Message); }
                try
                {
                    if (detached.Characteristic != null)
                        detached.Characteristic.ValueChanged -= Characteristic_ValueChanged;
                }
                catch (Exception ex) { LoggingHelper.Log("Error detaching BLE characteristic: " + ex.Message); }
                try { detached.Service?.Dispose(); }
                catch (Exception ex) { LoggingHelper.Log("Error releasing GATT service: " + ex.Message); }
                try { detached.Device?.Dispose(); }
                catch (Exception ex) { LoggingHelper.Log("Error releasing Bluetooth device: " + ex.Message); }
            }
            catch (Exception ex)
            {
                LoggingHelper.Log("Error releasing BLE connection resources: " + ex.Message);
            }
        }

        /// <summary>
        /// Used by PostConnectionSetup for a sender left from an earlier attempt; the binding is
        /// dropped first if it still points at that sender, so new sends find no link while Destroy
        /// runs.
        /// </summary>
        private async Task DisposeBLEMessageSender(bool expectedDisconnect)
        {
            if (bleMessageSender != null)
            {
                // Clear the active binding before the sender is destroyed.
                if (ReferenceEquals(activeLink?.Receiver, bleMessageSender))
                    activeLink = null;
                bleMessageSender.BLEErrorHandler -= OnBLEErrorReceived;
                bleMessageSender.MessageReceived -= BleMessageSender_MessageReceived;
                await bleMessageSender.Destroy(expectedDisconnect);
                bleMessageSender = null;
            }
        }

        /// <summary>
        /// Takes the low six bytes of the address in BitConverter order, low byte first on
        /// little-endian machines. Example: 0x112233445566 prints as 66:55:44:33:22:11; null prints
        /// as six zero bytes.
        /// </summary>
        public static string MacToHex(ulong? addr)
        {
            return BitConverter.ToString(
                BitConverter.GetBytes((long)(addr ?? 0))
                 .Take(6)
                 .ToArray()
            ).Replace('-', ':');
        }

        /// <summary>Reads back an address that <see cref="MacToHex"/> printed, its bytes low first.</summary>
        public static bool TryParseMac(string text, out ulong address) =>
            ulong.TryParse(string.Concat(text.Split(':', '-').Reverse()), System.Globalization.NumberStyles.HexNumber, null, out address);

        /** NotifyPropertyChanged(propName) */
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// The handler is copied to a local so a listener removed between the null check and the
        /// call cannot lead to a null call.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
        {
            System.ComponentModel.PropertyChangedEventHandler? handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// sysanixDescription is a text such as Connected, Disconnected, or a loss or error
        /// description.
        /// </summary>
        public delegate void SysanixConnectionChangedHandler(object sender, string sysanixDescription, bool isConnected);
        /// <summary>
        /// attempting is true when a ConnectCore attempt starts and false when it ends.
        /// </summary>
        public delegate void SysanixConnectionAttemptHandler(object sender, ulong bluetoothAddress, bool attempting);
        public delegate void SysanixDeviceFoundHandler(object sender, ulong bluetoothAddress);

        public delegate void ISPDReceivedEventHandler(bool isPdSupply);
        public delegate void PDMOStateReceivedEventHandler(int state);
        /// <summary>
        /// Amps and volts parsed from a STAT reply, with the session of the link it arrived on.
        /// </summary>
        public delegate void StatMessageReceivedHandler((double amps, double volts) data, ZenbeTro.Engines.ChargingProfileRecorder.BleSession session);
        public delegate void HardwareModeDataReceivedEventHandler(string command, string data);
        public delegate void HardwareVersionReceivedHandler(string data);
    }
}
