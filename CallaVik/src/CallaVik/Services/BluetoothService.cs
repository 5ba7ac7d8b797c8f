/*
 * Drives a Bluetooth LE device over one GATT characteristic. It scans for peripherals with one
 * fixed advertised name and groups them for display, connects to a chosen or remembered one, and
 * then pulls the device's mode list through ASCII commands whose replies arrive as notifications.
 * A connection runs from ConnectDevice through the WhenConnected wait and characteristic discovery
 * into LoadDataFromDevice, which polls with SendCommand while NotifyFromDevice and SplitModeInfo
 * fill ModeInfoModels, ModeReserveModels and CurrentModeFind from the replies. The polling loop
 * and the parser also share CurrentSendCommand, which tells the parser whether a reply answers the
 * current-mode request. A successful load is stored as the last device in AppSettingsService, a
 * disconnect clears both memory and the stored entry, and progress and errors leave only through
 * the events, including the static ShowMessageOnTop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Text;
using System.Threading.Tasks;
using Shiny;
using Shiny.BluetoothLE;
using ZalteVo.Model;
using CallaVik.Model;
using Shiny.Locations;
using Xamarin.Essentials;
using Xamarin.Forms;
using ZalteVo;
using ZalteVo.RESX;
using ZalteVo.Services;

namespace CallaVik.Services
{
    public class BluetoothService : IBluetoothService
    {
        /// <summary>
        /// Seconds without a new scan result before the Timeout in GetDeviceList ends the scan.
        /// </summary>
        public const int ScanTimeOut = 20;

        // devicename to see in the scan
        public const string ShowDeviceName = "CALNORA";

        // devicename to connect to device
        public const string ConnectDeviceName = "U8431BEF";

        // Command Prefix
        public const string CommandPrefix = "#1231*";

        // Command For Request all infos
        public const string GetAllInfo = "910";

        // Command For Request Current Mode
        public const string GetCurrentMode = "911";

        // Default Pin
        public const string DefaultDevicePIN = "183756";

        /// <summary>
        /// Subscription to the list of already connected peripherals taken by GetConnectedDevices;
        /// StopScanDevice also disposes it.
        /// </summary>
        private IDisposable _connectedDisposable;
        private IDisposable _deviceConnectedDisposable;
        private IDisposable _scanDisposable;
        /// <summary>
        /// Characteristic discovery started once the peripheral reports connected;
        /// ResetCharacteristic disposes and clears it.
        /// </summary>
        private IDisposable _perifDisposable;
        /// <summary>
        /// One-shot lookup of a remembered peripheral in ScanAndConnect; it disposes itself on the
        /// first result.
        /// </summary>
        private IDisposable _peripheralFoundDisposable;
        /// <summary>
        /// Status stream of the current device, replaced on every SetCurrentDevice call and not set
        /// again after a removal.
        /// </summary>
        private IDisposable _peripheralStatusDisposable;

        /// <summary>
        /// Scan results grouped by connection status; StartScanDevice replaces it with a new empty
        /// list, and AddScanResult rebuilds groups inside it.
        /// </summary>
        private List<ScanResultGroup> PeripheralsList;

        // event for indicate if a bluetooth scan is active
        public event EventHandler<bool> ScanStateHasChanged;
        /// <summary>
        /// Notification stream of the active characteristic; each LoadDataFromDevice disposes the
        /// previous one before subscribing again.
        /// </summary>
        private IDisposable _notifyDisposable;

        // event if scanned device list is newly
        public event EventHandler<IEnumerable<ScanResultGroup>> DeviceListHasChanged;

        // event if connection status changed
        public event EventHandler<ConnectionState> PeripheralConnectionStateHasChanged;
        
        // event if modes are load from device
        public event EventHandler<List<ModeInfoModel>> ModeInfoLoadComplete;
        
        // event if an mode info is changed
        public event EventHandler<ModeInfoModel> ModeInfoHasBinChanged;

        // event to indicate that there are information for user, show alert on top
        public static event EventHandler<string[]> ShowMessageOnTop;
       
        public bool IsScanning { get; set; }
        public IBleManager BleManager { get; }
        public IPermissionService PermissionService { get; }
        public string OldDeviceId { get; private set; }
        public IPeripheral CurrentDevice { get; set; }
        public string CurrentDeviceName { get; private set; }

        /// <summary>
        /// Only LoadDataFromDevice sets this, to true, so after the first load the guard in
        /// SendCommand depends on the device status alone.
        /// </summary>
        private bool IsReadyToSendCommand { get; set; }
        public bool ConnectionRunning { get; private set; }
        private IGattCharacteristic Characteristic { get; set; }

        /// <summary>
        /// Modes parsed from four-field replies, seeded from settings at start; LoadDataFromDevice
        /// sends the all-info request only while this is empty.
        /// </summary>
        public List<ModeInfoModel> ModeInfoModels { get; set; } = new List<ModeInfoModel>();
        /// <summary>
        /// Entries from replies that did not split into four fields, kept unique by CommandIndex;
        /// its count feeds ReserveModisIndex.
        /// </summary>
        public List<ModeInfoModel> ModeReserveModels { get; set; } = new List<ModeInfoModel>();
        private List<string> NotifyDeviceInfo = new List<string>();

        private AccessState CurrentAdapterStatus { get; set; }
        private ConnectionState CurrentConnectedStatus { get; set; }

        public bool FullConnect { get; set; } = false;

        /// <summary>
        /// Count of reserve entries; LoadDataFromDevice waits until it plus ModeInfoModels.Count
        /// reaches 10.
        /// </summary>
        public int ReserveModisIndex { get; set; }
        /// <summary>
        /// Last command passed to SendCommand; SplitModeInfo sets it to "999" once a current-mode
        /// reply is matched, so later replies are not taken as that answer.
        /// </summary>
        private string CurrentSendCommand { get; set; }
        /// <summary>
        /// Set from outside to abort the waits in LoadDataFromDevice; the load treats it as a
        /// failure and resets it to false.
        /// </summary>
        public bool StopWaitForData { get; set; }
        private bool ConnectionError { get; set; }
        /// <summary>
        /// Set by SplitModeInfo when a reply answering the current-mode request is identified; it
        /// ends the third wait in LoadDataFromDevice.
        /// </summary>
        public bool CurrentModeFind { get; private set; }
        /// <summary>
        /// True after settings are loaded and after a device is removed, false once a load
        /// completes and SetCurrentDevice stores the device.
        /// </summary>
        public bool NewDevice { get; private set; }

        public BluetoothService(IBleManager bleManager, IPermissionService permissionService)
        {
            BleManager = bleManager;
            PermissionService = permissionService;

            // LoadDeviceInfo is async void, so the constructor returns before settings are read,
            // and ModeInfoModels may still be replaced after construction.
            LoadDeviceInfo();
        }

        // on start load known devices from settings
        private async void LoadDeviceInfo()
        {
            try
            {
                // Settings must be loaded before the stored current device can be looked up; any
                // exception here is swallowed, leaving whatever was set before it and NewDevice at
                // its default false.
                await AppSettingsService.LoadSettings();
                var device = AppSettingsService.GetCurrentDevice();
                if (device != null)
                {
                    ModeInfoModels = device.ModeInfoModels;
                    ReserveModisIndex = device.ReserveModisIndex;
                }
                // A stored device whose mode list is null would otherwise leave a null list for
                // the later Count and ForEach calls.
                if (ModeInfoModels == null)
                {
                    ModeInfoModels = new List<ModeInfoModel>();
                }
                NewDevice = true;
            }
            catch (Exception) { }
        }




        //***************************************************//
        //     PUBLIC METHODS

        // stop bluetooth scan
        public void StopScanDevice()
        {
            // Disposing the connected-device listing as well means a pending
            // GetConnectedPeripherals result cannot start a new scan after the stop.
            BleManager.StopScan();
            _scanDisposable?.Dispose();
            _connectedDisposable?.Dispose();
            ScanStateHasChanged?.Invoke(this, false);
            IsScanning = false;
        }

        // start bluetooth scan
        public void StartScanDevice(bool allScan = false)
        {
            {
                // Any running scan and its subscriptions end first, so results from an earlier
                // scan do not land in the new list.
                StopScanDevice();
                PeripheralsList = new List<ScanResultGroup>();
                // wait for user answer from permission request
                Task.Run(() =>
                {
                    GetConnectedDevices(allScan);
                });
                // Set here, before the background task has begun the scan; in this class it
                // returns to false only through StopScanDevice.
                IsScanning = true;
            }
        }

        // connect event after peripheral connection to a bluetooth device is select
        public async void ConnectDevice(IPeripheral peripheral, string deviceName, bool fullConnect = false, bool tryPairingRequest = false)
        {
            // Here FullConnect only decides whether the connecting message carrying "60" is
            // raised.
            FullConnect = fullConnect;
            if (FullConnect)
            {
                ShowMessageOnTop?.Invoke(this, new string[] { AppResources.StateBluetoothConnecting, "" , "Count", "60" });
            }
            // An empty name falls back to the scan display name, which SetCurrentDevice later
            // replaces with the stored name if the device is known.
            if (string.IsNullOrEmpty(deviceName))
            {
                deviceName = ShowDeviceName;
            }
            // Scanning is stopped before connecting, and listeners get ScanStateHasChanged with
            // false.
            StopScanDevice();
            CurrentDevice = peripheral;
            CurrentDeviceName = deviceName;

            // Pairing with the fixed PIN is tried only when asked for and not yet connected; it is
            // awaited, so Connect follows the pairing attempt.
            if (!CurrentDevice.IsConnected() && tryPairingRequest)
            {
                await CurrentDevice?.TryPairingRequest(DefaultDevicePIN);
            }

            if (!CurrentDevice.IsConnected())
            {
                // Connect is started only when the peripheral is not already connected; on Android
                // the low-power connection priority is requested.
                CurrentDevice.Connect(new ConnectionConfig
                {
                    AutoConnect = true,
                    AndroidConnectionPriority = ConnectionPriority.LowPower
                });
            }

            // wait for connection is ready; a connect called again replaces the wait, so one
            // connection starts one load
            _deviceConnectedDisposable?.Dispose();
            _deviceConnectedDisposable = CurrentDevice
                .WhenConnected()
                .Subscribe(connectedPeripheral =>
                {
                    // Each connect runs a full discovery: every characteristic that can write
                    // without response, read and notify starts its own LoadDataFromDevice, and the
                    // last one started holds Characteristic and the notify subscription.
                    _perifDisposable = CurrentDevice.GetAllCharacteristics()
                        .Subscribe(characteristics =>
                        {
                            foreach (var ch in characteristics)
                            {
                                // find a write and read and notification characteristic fore communication
                                if (ch.CanWriteWithoutResponse() && ch.CanRead() && ch.CanNotify())
                                    LoadDataFromDevice(ch, connectedPeripheral);
                            }
                        });
                });
        }

        private async void LoadDataFromDevice(IGattCharacteristic characteristic, IPeripheral peripheral)
        {
            NotifyDeviceInfo = new List<string>();
            // Marks the link usable for SendCommand and the load as running; ConnectionRunning
            // drops back to false on every exit path below.
            IsReadyToSendCommand = true;
            ConnectionRunning = true;

            Characteristic = characteristic;
            
            // load all mode settings; a new load replaces the notify subscription of the last one
                _notifyDisposable?.Dispose();
                // The notification subscription must exist before the first request is written, or
                // the device's reply could arrive with no one listening.
                _notifyDisposable = Characteristic
                    .Notify()
                    .Subscribe(NotifyFromDevice);

                // The polling runs on a pool thread while SplitModeInfo fills the lists from
                // notification callbacks; the loops only watch the counts and flags it sets.
                await Task.Run(async () =>
                    {
                        if (ModeInfoModels.Count != 0)
                        {
                            // Stored modes are marked inactive so that only the mode identified by
                            // the current-mode reply ends up active.
                            ModeInfoModels.ForEach(m => m.Aktiv = false);
                        }
                        ConnectionError = false;

                        var i = 0;
                        var MaxI = 15;
                        // First phase: the all-info request goes out every 3 seconds while no
                        // modes are known, up to 15 times (about 45 seconds); with modes from
                        // settings nothing is sent.
                        while (ModeInfoModels.Count == 0 && !StopWaitForData)
                        {
                            if (i == MaxI)
                            {
                                // stop looking for modeinfo because no connection is established.
                                ConnectionError = true;
                                break;
                            }
                            await SendCommand(GetAllInfo);
                            await Task.Delay(3000);
                            i++;
                        }
                        // read reserved models
                        if (!ConnectionError)
                        {
                            // Second phase sends nothing and waits up to 5 seconds in 1-second
                            // steps for the counts to add up: 7 modes plus 3 reserve entries make
                            // 10 and end the wait, while 7 plus 2 time out as an error.
                            i = 0;
                            MaxI = 5;
                            while (ModeInfoModels.Count + ReserveModisIndex != 10 &&
                                   !StopWaitForData)
                            {
                                if (i == MaxI)
                                {
                                    // stop looking for modeinfo because no connection is established.
                                    ConnectionError = true;
                                    break;
                                }

                                await Task.Delay(1000);
                                i++;
                            }
                        }

                        // read current mode
                        i = 0;
                        // Third phase runs even after an earlier error: the current-mode request
                        // goes out every 3 seconds, up to 5 times, until SplitModeInfo sets
                        // CurrentModeFind.
                        MaxI = 5;
                        // Cleared before the first request so a flag left from an earlier load
                        // does not end the wait at once.
                        CurrentModeFind = false;
                        while (!CurrentModeFind && !StopWaitForData)
                        {
                            if (i == MaxI)
                            {
                                // stop looking for modeinfo because no connection is established.
                                ConnectionError = true;
                                break;
                            }
                            await SendCommand(GetCurrentMode);
                            await Task.Delay(3000);
                            i++;
                        }


                        // An abort counts as an error, and the flag is reset so the next load is
                        // not stopped at once.
                        if (StopWaitForData)
                        {
                            ConnectionError = true;
                            StopWaitForData = false;
                            ConnectionRunning = false;
                        }

                        if (!ConnectionError)
                        {
                            ConnectionRunning = false;
                            // Listeners receive the live ModeInfoModels list itself, not a copy.
                            ModeInfoLoadComplete?.Invoke(this, ModeInfoModels);

                            
                            // Stores the device as the last one with its modes and subscribes to
                            // its status changes.
                            SetCurrentDevice(CurrentDevice);
                            ShowMessageOnTop?.Invoke(this, new string[] { "ConnectingFinish", "" });
                        }
                        else
                        {
                            ConnectionRunning = false;
                            // The failure path cancels the connection and, through
                            // SetCurrentDevice with removal, clears the stored modes and forgets
                            // the device before the error message is raised.
                            await DisconnectDevice(CurrentDevice);
                           
                            // show error message that we can't read the data
                            ShowMessageOnTop?.Invoke(this, new string[] { AppResources.FirstConnectingErrorTitle , AppResources.FirstConnectingError, "Count", "5" });
                        }
                    }
                );
        }

        // because of the name scan time is more fast then needed to display known name
        // after connection again create scan entry it scan
        public void ScanUntilPeripheralFound(string peripheralUuid)
        {
            // Without an identifier there is nothing to look up.
            if (string.IsNullOrEmpty(peripheralUuid)) return;

            // Nothing happens when Bluetooth access is not granted; on Android the lookup also
            // needs location access, requested without realtime updates.
            PermissionService.RequestBluetoothAccess((access) =>
            {
                // wait until user allow permission
                if (access == AccessState.Available)
                {
                    // search gps if Android
                    if (Device.RuntimePlatform == Device.Android)
                    {
                      
                        PermissionService.RequestGPSAccess((accessGPS) =>
                        {
                            if (accessGPS == AccessState.Available)
                            {
                                // search device     
                                ScanAndConnect(peripheralUuid);
                            }
                        }, Shiny.Locations.GpsRequest.Realtime(false));
                    }
                    else
                    {
                        ScanAndConnect(peripheralUuid);
                    }
                }
            });
        }

        private void ScanAndConnect(string peripheralUuid)
        {
            ShowMessageOnTop?.Invoke(this, new string[] { AppResources.StateBluetoothConnecting, "", "Count", "15" });
            
            // Looks the identifier up among peripherals the adapter knows and connects under the
            // name stored for the current device; the subscription disposes itself after its first
            // result.
            _peripheralFoundDisposable = BleManager.GetKnownPeripheral(peripheralUuid)
                .Subscribe(scanResult =>
                {
                    if (scanResult != null)
                    {
                        ConnectDevice(scanResult,
                            AppSettingsService.GetCurrentDevice().Name);
                    }

                    _peripheralFoundDisposable?.Dispose();
                });

            // Any running adapter scan is stopped right after the lookup has been started.
            if (BleManager.IsScanning)
            {
                BleManager.StopScan();
            }

            // When no device is current at this point, listeners are told Disconnected; the lookup
            // may still connect later.
            if (CurrentDevice == null)
            {
                PeripheralStatusHasChanged(ConnectionState.Disconnected);
            }
        }

        // Disconnect device
        public async Task DisconnectDevice(IPeripheral peripheral, bool kill = false)
        {
            // The connection is cancelled in every case; the kill path also waits for the
            // disconnect and cycles the adapter.
            peripheral.CancelConnection();
            if (kill)
            {
                await Task.Run(async () =>
                {
                    // On iOS, a peripheral that is not in the Connected state skips the adapter
                    // cycle after a one-second wait.
                    if (Device.RuntimePlatform == Device.iOS && peripheral.Status != ConnectionState.Connected)
                    {
                        await Task.Delay(1000);
                        return;
                    }

                    // Polls once a second with the check before each wait, so after four waits
                    // (tries at 4) the adapter is switched off; in both outcomes it is switched on
                    // again and the loop spins until the adapter reports Available.
                    var tries = 0;
                    while (peripheral.Status != ConnectionState.Disconnected)
                    {
                        if (tries > 3)
                        {
                            await BleManager.TrySetAdapterState(false);
                            break;
                        }

                        await Task.Delay(1000);
                        tries++;
                    }

                    await BleManager.TrySetAdapterState(true);
                    do
                    {
                    } while (BleManager.Status != AccessState.Available);
                });
            }

            {
                // Runs on every path, the early iOS return included; the removal branch works on
                // CurrentDevice, not on the peripheral passed in.
                SetCurrentDevice(peripheral, true);
            }
        }

        // Send Command to device
        public async Task SendCommand(string command, int? delay = null, IGattCharacteristic characteristic = null, Action<string> finish = null)
        {
            // The optional delay comes before the guard, so the state checked is the one after the
            // wait.
            if (delay != null)
            {
                await Task.Delay(delay.Value);
            }
            if (characteristic == null)
            {
                // Without an explicit characteristic, the one chosen by LoadDataFromDevice is
                // used.
                characteristic = Characteristic;
            }

            // Commands are dropped without any notice when there is no ready characteristic or the
            // device is not connected or forgotten.
            if (IsReadyToSendCommand && CurrentDevice?.Status == ConnectionState.Connected)
            {
                // Recorded before writing so SplitModeInfo can match a reply to the current-mode
                // request.
                CurrentSendCommand = command;
                
                // For example, GetAllInfo is sent as the nine ASCII bytes of "#1231*910".
                byte[] data = Encoding.ASCII.GetBytes(CommandPrefix + command);
                // The write is subscribed, not awaited, so the returned task completes before the
                // write does; finish gets the result bytes as hyphen-separated hex pairs, e.g.
                // bytes 0x39 0x31 0x30 become "39-31-30".
                characteristic.Write(data)
                    .Subscribe(result =>
                    {
                        var returnRequest = BitConverter.ToString(result.Data);
                        finish?.Invoke(returnRequest);
                    },
                    // A write that fails, e.g. when the link drops, sends nothing; the missing reply
                    // shows as the mode's timeout.
                    ex => { });
            }
        }
        
        public string GetCurrentDeviceUuid()
        {
            // Reads the stored current device, not CurrentDevice, so it answers even before a
            // connection exists.
            if (AppSettingsService.GetCurrentDevice() != null)
            {
                return AppSettingsService.GetCurrentDevice().DeviceUid;
            }
            return string.Empty;
        }


        //************************************************************//
        //     PRIVATE METHODS
        
        // after connection is find start reading data from device
        private void NotifyFromDevice(GattCharacteristicResult result)
        {
            // decode data from device
            if (result.Data != null)
            {
                // Replies are read as ASCII; only those starting with "$" are parsed, and any
                // other notification is ignored.
                var data = Encoding.ASCII.GetString(result.Data);
                // Data.StartsWith("$") => mode info
                if (data.StartsWith("$"))
                {
                    SplitModeInfo(data);
                }
            }
        }

        // save current device info after connection is established
        private void SetCurrentDevice(IPeripheral peripheral, bool remove = false)
        {
            // The old status subscription goes first so a removed or replaced device stops
            // reporting.
            _peripheralStatusDisposable?.Dispose();
            if (remove)
            {
                // Removal works on CurrentDevice and remembers its identifier as OldDeviceId for
                // SaveIntroDeviceList.
                OldDeviceId = CurrentDevice?.Uuid;
                var oldIntroDevice = AppSettingsService.KnowDeviceList?.FirstOrDefault(i => i.DeviceUid == CurrentDevice?.Uuid);
                if (oldIntroDevice != null)
                {
                    // The stored entry stops being the last device and loses its modes and reserve
                    // count, and the settings are saved at once.
                    oldIntroDevice.LastDevice = false;
                    
                    // if change device, remove old settings
                    oldIntroDevice.ModeInfoModels.Clear();
                    oldIntroDevice.ReserveModisIndex = 0;
                    
                    AppSettingsService.SaveJsonSettings();
                }

                // In-memory state is reset to match; ResetCharacteristic runs after CurrentDevice
                // is null, so it only disposes the discovery subscription.
                ModeInfoModels.Clear();
                ModeReserveModels.Clear();
                ReserveModisIndex = 0;
                CurrentDevice = null;
                CurrentDeviceName = "";
                ResetCharacteristic();
                
                NewDevice = true;
                // Returns before the status subscription below, so a removed device gets none.
                return;
            }
            else
            {
                NewDevice = false;
                CurrentDevice = peripheral;
                // A known device keeps its stored name; otherwise the name given to ConnectDevice
                // stays.
                var device = AppSettingsService.KnowDeviceList?.FirstOrDefault(i => i.DeviceUid == CurrentDevice.Uuid);
                if (device != null)
                {
                    CurrentDeviceName = device.Name;
                }
                // The device is saved as the last one together with the live mode list and the
                // reserve count.
                SaveIntroDeviceList(new DeviceInfoModel(CurrentDeviceName, CurrentDevice?.Uuid, true, ReserveModisIndex, ModeInfoModels));
            }

            _peripheralStatusDisposable =
                    CurrentDevice.WhenStatusChanged().Subscribe(PeripheralStatusHasChanged);
        }

        // save a device info list in settings
        private void SaveIntroDeviceList(DeviceInfoModel deviceInfoModel)
        {
            // Only the entry matching OldDeviceId loses its last-device flag here; other entries
            // keep theirs.
            var oldIntroDevice = AppSettingsService.KnowDeviceList?.FirstOrDefault(f => f.DeviceUid == OldDeviceId);
            if (oldIntroDevice != null)
            {
                if (deviceInfoModel.LastDevice)
                {
                    oldIntroDevice.LastDevice = false;
                }
            }
            // Upsert by identifier: a known entry is overwritten field by field, an unknown one is
            // appended, and the settings are saved either way.
            var device = AppSettingsService.KnowDeviceList?.FirstOrDefault(f => f.DeviceUid == deviceInfoModel.DeviceUid);

            if (device != null)
            {
                device.DeviceUid = deviceInfoModel.DeviceUid;
                device.Name = deviceInfoModel.Name;
                device.LastDevice = deviceInfoModel.LastDevice;
                device.ModeInfoModels = deviceInfoModel.ModeInfoModels;
                device.ReserveModisIndex = deviceInfoModel.ReserveModisIndex;
            }
            else
            {
                AppSettingsService.KnowDeviceList.Add(deviceInfoModel);
            }
            
            AppSettingsService.SaveJsonSettings();
        }
        
        // show already connected devices
        private void GetConnectedDevices(bool andAllScan)
        {
            // With allScan, peripherals the system already holds a connection to are listed first,
            // and the scan starts only after that list arrives; otherwise the scan starts at once.
            if (andAllScan)
            {
                _connectedDisposable = BleManager.GetConnectedPeripherals()
                    .Subscribe(scanResult =>
                    {
                        scanResult.ToList().ForEach((device) =>
                        {
                            AddScanResult(device);
                        });
                        // One listing is enough, so the subscription is disposed inside its own
                        // callback.
                        _connectedDisposable?.Dispose();
                        
                        GetDeviceList();
                    });
            }
            else
            {
                GetDeviceList();
            }
        }

        // start device scan
        private void GetDeviceList()
        {
            // A scan already running is stopped so a new one with a fresh timeout can begin.
            if (BleManager.IsScanning)
            {
                BleManager.StopScan();
                _scanDisposable?.Dispose();
            }
            // Raised before the availability check below, so it fires even when no scan begins.
            ScanStateHasChanged?.Invoke(this, true);
            // The scan ends with a TimeoutException after ScanTimeOut seconds of no new result;
            // ScanError turns it, like any other scan error, into a normal stop.
            if (BleManager.Status == AccessState.Available && !BleManager.IsScanning)
            {
                // Every scan result goes through the name filter in AddScanResult before it
                // reaches the list.
                _scanDisposable = BleManager.ScanForUniquePeripherals()
                    .Timeout(TimeSpan.FromSeconds(ScanTimeOut))
                    .Subscribe(device =>
                        {
                            AddScanResult(device);
                        }, ex => { ScanError(ex); }
                        
                     );
            }
        }

        // handle scan errors: any error, the timeout as well, ends the scan
        private void ScanError(Exception obj)
        {
            // The exception itself is not inspected.
            StopScanDevice();
        }

        // add scan result to device list if contains device name for connection
        private void AddScanResult(IPeripheral peripheral)
        {
            // Only peripherals advertising exactly ConnectDeviceName are listed; all others are
            // dropped without raising an event.
            if (!string.IsNullOrEmpty(peripheral.Name) && peripheral.Name == ConnectDeviceName)
            {
                // Disconnected peripherals go to the available group; any other status, connecting
                // and disconnecting included, counts as paired.
                var GroupName = AppResources.PAIREDDEVICES;
                if (peripheral.Status == ConnectionState.Disconnected)
                {
                    GroupName = AppResources.AVAILABLEDEVICES;
                }

                var group = PeripheralsList.Where(b => b.GroupName == GroupName).FirstOrDefault();

                var knowScanDevice = AppSettingsService.KnowDeviceList.FirstOrDefault(i
                    => i.DeviceUid == peripheral.Uuid);

                var knowDeviceName = ShowDeviceName;
                var lastModis = false;
                // LastDevice is a bool, so this comparison is true whenever a stored entry exists;
                // known devices get their stored name, and AppUse is set only for the one stored
                // as last device.
                if (knowScanDevice?.LastDevice != null)
                {
                    knowDeviceName = knowScanDevice.Name;
                    if (knowScanDevice.LastDevice)
                    {
                        lastModis = true;
                    }
                }

                if (group == null)
                {
                    // group don't find
                    PeripheralsList.Add(new ScanResultGroup(GroupName,
                        new List<BluetoothPeripheral>()
                        {
                            new BluetoothPeripheral()
                            { DeviceName = knowDeviceName, Peripheral = peripheral, AppUse = lastModis}
                        }));
                }
                else if (group.Find(b => b.Peripheral.Uuid == peripheral.Uuid) == null)
                {
                    // same group but device add new
                    var newGroup = new ScanResultGroup(GroupName,
                        new List<BluetoothPeripheral>()
                        {
                            new BluetoothPeripheral()
                                { DeviceName = knowDeviceName, Peripheral = peripheral, AppUse = lastModis}
                        });
                    // The group is rebuilt with the new device first and the earlier ones after
                    // it, then appended while the old group is removed, so a changed group moves
                    // to the end of PeripheralsList; a peripheral already in its group is skipped.
                    newGroup.AddRange(group);
                    PeripheralsList.Add(newGroup);
                    PeripheralsList.Remove(group);
                }
                // Raised for every matching result, duplicates included, with the live list.
                DeviceListHasChanged?.Invoke(this, PeripheralsList);
            }
        }

        // event from Peripheral if connection is established or lost
        private void PeripheralStatusHasChanged(ConnectionState conState)
        {
            // The switch has no effect; every state is simply stored and forwarded.
            switch (conState)
            {
                case ConnectionState.Disconnected:
                    break;
                case ConnectionState.Connecting:
                    break;
                case ConnectionState.Connected:
                    break;
                case ConnectionState.Disconnecting:
                    break;
            }

            CurrentConnectedStatus = conState;
            PeripheralConnectionStateHasChanged?.Invoke(this, CurrentConnectedStatus);
        }

        // data come as a string separate the mode info
        private void SplitModeInfo(string modeInfo)
        {
            // Replies of up to 14 characters are handled whole; longer ones are cut at each "$",
            // and every piece is parsed on its own.
            string[] newInfo = { modeInfo.Trim() };
            if (modeInfo.Length > 14)
            {
                newInfo = modeInfo.Trim().Split('$');
            }

            foreach (var singleInfo in newInfo)
            {
                if (!string.IsNullOrEmpty(singleInfo))
                {
                    // Fields come from splitting at "$", "*" and "%"; for example "$2*45%SON_OK"
                    // gives "", "2", "45", "SON_OK", exactly four, and is read as a mode with
                    // index 2.
                    var modeInfoSplittet = singleInfo.Split('$', '*', '%');
                    if (modeInfoSplittet.Length != 4)
                    {
                        // A missing or non-numeric index becomes 9999, so every unreadable reserve
                        // entry shares that one slot and is counted only once.
                        var indexReserve = modeInfoSplittet.Length > 1 && int.TryParse(modeInfoSplittet[1], out var helpCommand) ? helpCommand : 9999;
                        // A new reserve index is added and the count copied into
                        // ReserveModisIndex; a repeat of a known reserve index instead answers an
                        // outstanding current-mode request.
                        if (ModeReserveModels.Find(mode => mode.CommandIndex == indexReserve) ==
                            null)
                        {
                            ModeReserveModels.Add(new ModeInfoModel(indexReserve, indexReserve, "",
                                false, false));
                            ReserveModisIndex = ModeReserveModels.Count;
                        }
                        else if (CurrentSendCommand == GetCurrentMode && ModeInfoModels.Count != 0)
                        {
                            // Taken as the current-mode answer: the last known mode becomes active
                            // and is selected by sending "00" plus its index, so index 7 gives
                            // "007" and index 12 gives "0012".
                            CurrentSendCommand = "999";
                            var lastModis = ModeInfoModels.LastOrDefault();
                            lastModis.Aktiv = true;
                            CurrentModeFind = true;
                            SendCommand("00" + lastModis.CommandIndex);
                        }
                    }
                    else
                    {
                        //$XXX$AAA%$YYYYYYY* where XXX = indexmode starting 0,
                        // and an auxiliary index that is used in the execution o commands (P910+INDEX)  
                        // AAA%= level percent
                        // YYYYYY= SPEED_OK if the command doesn't put the prober broken
                        //         FREQUENCY if the frequency is too hight and the level is set to 0
                        var index = int.TryParse(modeInfoSplittet[1], out var helpCommand) ? helpCommand : 9999;

                        var title = modeInfoSplittet[2] + "%";
                        var speed = modeInfoSplittet[3];
                        var commandIndex = index;

                        // A speed field starting with "FRE" sets the display index to 0, while the
                        // parsed number stays as CommandIndex and keeps identifying the mode.
                        if (speed.StartsWith("FRE"))
                        {
                            index = 0;
                        }

                        // Modes are matched by CommandIndex; the example above yields title "45%",
                        // speed true because the field starts with "SON", and visible true.
                        var mode = ModeInfoModels.FirstOrDefault(m => m.CommandIndex == commandIndex);
                        var newMode = new ModeInfoModel(index, commandIndex, title,
                            ConvertSpeedStringToBool(speed), GetIfVisible(index, speed));

                        if (mode != null)
                        {
                            // Only an update to an already known mode can answer the current-mode
                            // request; a newly added mode never does.
                            if (CurrentSendCommand == GetCurrentMode)
                            {
                                CurrentSendCommand = "999";
                                newMode.Aktiv = true;
                                CurrentModeFind = true;
                            }

                            // Fields are copied into the existing object rather than replacing it,
                            // so references to it held elsewhere see the new values.
                            mode.CommandIndex = newMode.CommandIndex;
                            mode.Index = newMode.Index;
                            mode.Title = newMode.Title;
                            mode.Aktiv = newMode.Aktiv;
                            mode.Speed = newMode.Speed;
                            mode.Visible = newMode.Visible;
                        }
                        else
                        {
                            ModeInfoModels.Add(newMode);
                        }

                        // The event carries newMode, not the stored object that was updated.
                        ModeInfoHasBinChanged?.Invoke(this, newMode);
                    }
                }
            }
        }


        // set if mode is visible in list
        private bool GetIfVisible(int index, string title)
        {
            // Receives the speed field; any text containing "RESERVE" hides the mode.
            if (title.Contains("RESERVE"))
            {
                return false;
            }

            return true;
        }

        // convert speed string to bool 
        private bool ConvertSpeedStringToBool(string speedText)
        {
            // Only a speed field starting with "SON" counts as true; anything else, "FRE" values
            // included, is false.
            if (speedText.StartsWith("SON"))
            {
                return true;
            }

            return false;
        }

        // check if device is connected and connect if is not connect.
        public bool CheckIfConnectAndConnect()
        {
            // A disconnected current device has its discovery subscription dropped and a reconnect
            // started; the return value is read right after, without waiting for that reconnect.
            if (CurrentDevice != null && CurrentDevice.Status == ConnectionState.Disconnected)
            {
                ResetCharacteristic();
                ConnectDevice(CurrentDevice, CurrentDeviceName);
            }

            if (CurrentDevice != null && CurrentDevice.Status == ConnectionState.Connected)
            {
                return true;
            }

            return false;
        }

        // reset connection
        public void ResetCharacteristic()
        {
            // Only the characteristic discovery subscription is dropped; the notify subscription
            // and the WhenConnected wait stay until ConnectDevice or LoadDataFromDevice replaces
            // them, and the connection is cancelled if a device is current.
            _perifDisposable?.Dispose();
            _perifDisposable = null;
            CurrentDevice?.CancelConnection();
        }
    }
}
