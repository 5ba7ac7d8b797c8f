/*
 * View model for a Bluetooth device picker. It asks for Bluetooth access (and GPS access on
 * Android), then starts or stops a scan. It mirrors the service's scan results and scan state into
 * bindable properties, and it connects, disconnects or renames a chosen peripheral. The
 * BluetoothService events hooked in the constructor feed DeviceList and BluetoothIsScanning, while
 * the commands call back into the service and send animation messages through AnimationService.
 * Known device names are read from and saved to AppSettingsService.KnowDeviceList, and
 * RenameAktive makes taps on a device do nothing while a rename prompt is open.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Xamarin.Forms;
using System.Linq;
using CallaVik.Services;
using CallaVik.Model;
using ZalteVo.Services;
using ZalteVo.RESX;
using Xamarin.Essentials;
using Shiny.BluetoothLE;
using ZalteVo.Model;
using Shiny;
using Shiny.Locations;

namespace CallaVik.Templates
{
    public class BluetoothDeviceListViewModel : TemplateModelBase
    {

        /// <summary>
        /// True from the start to the end of ExecuteRenameDevice; ExecuteSelectedDevice returns at
        /// once while it is set.
        /// </summary>
        public bool RenameAktive { get; private set; }

        ObservableCollection<ScanResultGroup> _deviceList;

        bool _bluetoothDeviceListVisible;
        public bool BluetoothDeviceListVisible
        {
            get => _bluetoothDeviceListVisible;
            set
            {
                SetProperty(ref _bluetoothDeviceListVisible, value);
            }
        }

        bool _bluetoothIsScanning;
        public bool BluetoothIsScanning
        {
            get => _bluetoothIsScanning;
            set
            {
                SetProperty(ref _bluetoothIsScanning, value);
            }
        }

        public ObservableCollection<ScanResultGroup> DeviceList
        {
            get => _deviceList;
            set
            {
                SetProperty(ref _deviceList, value);
            }
        }

        Command _renameDevice;
        public Command RenameDevice
        {
            // Built on first access and then reused; the command parameter must be a
            // BluetoothPeripheral.
            get => _renameDevice ??= new Command<BluetoothPeripheral>(ExecuteRenameDevice);
        }

        Command _selectedDevice;
        public Command SelectedDevice
        {
            get => _selectedDevice ??= new Command<BluetoothPeripheral>(ExecuteSelectedDevice);
        }

        Command _skipcommand;
        public Command Skipcommand
        {
            get => _skipcommand ??= new Command(ExecuteSkipCommand);
        }

        Command _searchcommand;
        public Command SearchCommand
        {
            // The parameter is optional; when given it must be a bool, which is stored in
            // NavFromMenue.
            get => _searchcommand ??= new Command<object>(ExecuteSearchCommand);
        }

        public IGpsService GpsService { get; }
        public IPermissionService PermissionService { get; }
        public IBluetoothService BluetoothService { get; }
        public IAnimationService AnimationService { get; }

        /// <summary>
        /// Only set by the search command; when false, skipping asks the follow-up animation to
        /// request access.
        /// </summary>
        public bool NavFromMenue { get; private set; }

        public BluetoothDeviceListViewModel(IGpsService gpsService, IPermissionService permissionService, IBluetoothService bluetoothService, IAnimationService animationService)
        {
            DeviceList = new ObservableCollection<ScanResultGroup>();

            GpsService = gpsService;
            PermissionService = permissionService;
            BluetoothService = bluetoothService;
            AnimationService = animationService;

            // These handlers are how scan results and scan state reach the bound properties;
            // nothing else writes DeviceList after construction.
            BluetoothService.DeviceListHasChanged += BluetoothService_DeviceListHasChanged;
            BluetoothService.ScanStateHasChanged += BluetoothService_SearchHasChanged;
        }

        /// <summary>
        /// The connect animation runs while a scan is active and stops when the scan ends.
        /// </summary>
        void BluetoothService_SearchHasChanged(object sender, bool scan)
        {
            BluetoothIsScanning = scan;
            if (BluetoothIsScanning)
            {
                AnimationService.SendStartAnimation(new AnimationController { ElementName = Const.ElementAnimationNamen.ClickConnectBT, Mode = Model.Mode.Start });
            }
            else
            {
                AnimationService.SendStartAnimation(new AnimationController { ElementName = Const.ElementAnimationNamen.ClickConnectBT, Mode = Model.Mode.Stop });
            }
        }

        void BluetoothService_DeviceListHasChanged(object sender, System.Collections.Generic.IEnumerable<ScanResultGroup> scanResultList)
        {
            // The collection is replaced as a whole rather than edited in place, so each update
            // raises one property change for DeviceList.
            DeviceList = new ObservableCollection<ScanResultGroup>(scanResultList);
        }

        /// <summary>
        /// A null parameter keeps the previous NavFromMenue value, and a non-bool parameter throws
        /// on the cast.
        /// </summary>
        void ExecuteSearchCommand(object fromMenue)
        {
            if (fromMenue != null)
            {
                NavFromMenue = (bool)fromMenue;
            }

            // If Bluetooth is Available, a scan toggle follows, on Android only after GPS is also
            // Available. NotSupported takes the skip path, and any other state does nothing.
            PermissionService.RequestBluetoothAccess(acces =>
            {
                if (acces == AccessState.Available)
                {
                    if (Device.RuntimePlatform == "Android")
                    {
                        PermissionService.RequestGPSAccess(accessGPS =>
                        {
                            if (accessGPS == AccessState.Available)
                            {
                                SearchDevice();
                            }
                        }, GpsRequest.Realtime());
                    }
                    else
                    {
                        SearchDevice();
                    }
                }
                else if (acces == AccessState.NotSupported)
                {
                    ExecuteSkipCommand();
                }
            });
        }
        /// <summary>
        /// Works as a toggle: a running scan is stopped, otherwise the list is shown and a scan
        /// starts.
        /// </summary>
        void SearchDevice()
        {
            if (BluetoothService.BleManager.IsScanning)
            {
                BluetoothService.StopScanDevice();
            }
            else
            {
                BluetoothDeviceListVisible = true;
                BluetoothService.StartScanDevice();
            }
        }

        /// <summary>
        /// Access is requested unless the model was opened from the menu and a device is already
        /// current. For example, NavFromMenue true with a CurrentDevice gives false, while a null
        /// CurrentDevice gives true either way.
        /// </summary>
        void ExecuteSkipCommand()
        {
            var shoulRequestAccess = !NavFromMenue;
            if (BluetoothService.CurrentDevice == null)
            {
                shoulRequestAccess = true;
            }

            BluetoothDeviceListVisible = false;
            BluetoothService.StopScanDevice();
            AnimationService.SendStartAnimation(new AnimationController { ElementName = Const.ElementAnimationNamen.AnimateBTConnected, Mode = Model.Mode.Start, RequestAccess = shoulRequestAccess });
        }

        /// <summary>
        /// DeviceConfig marks the peripheral as busy, so repeated taps during the awaits below are
        /// ignored. It is cleared at the end and on the naming-abort path.
        /// </summary>
        async void ExecuteSelectedDevice(BluetoothPeripheral selectedDivice)
        {
            if (RenameAktive) { return; }

            BluetoothService.StopScanDevice();

            if (selectedDivice.DeviceConfig) { return; }
            selectedDivice.DeviceConfig = true;

            var aktiveConnection = selectedDivice.Peripheral.IsConnected();

            // For a peripheral that is already connected: if a connection is running, the service
            // is told to stop waiting for data. Otherwise a normal disconnect is tried, then after
            // 5 s a forced one if the peripheral is still connected, and scanning restarts.
            if (aktiveConnection)
            {

                if (BluetoothService.ConnectionRunning)
                {
                    BluetoothService.StopWaitForData = true;
                    BluetoothDeviceListVisible = false;
                }
                else
                {
                    await BluetoothService.DisconnectDevice(selectedDivice.Peripheral, false);
                    await Task.Delay(5000);

                    if (selectedDivice.Peripheral.IsConnected())
                    {
                        await BluetoothService.DisconnectDevice(selectedDivice.Peripheral, true);
                    }

                    BluetoothService.StartScanDevice();
                }
            }
            else
            {
                // For a peripheral that is not connected, the name comes from the saved list, or
                // from a prompt for unknown devices.
                if (!BluetoothService.ConnectionRunning)
                {
                    var deviceName = Services.BluetoothService.ConnectDeviceName;
                    var findObj = AppSettingsService.KnowDeviceList.FirstOrDefault(d => d.DeviceUid == selectedDivice.Peripheral.Uuid);

                    if (findObj == null)
                    {
                        // A cancelled, empty, whitespace-only or duplicate name aborts the connect
                        // and releases the peripheral.
                        deviceName = await CheckAndSetNewName();
                        if (string.IsNullOrEmpty(deviceName))
                        {
                            selectedDivice.DeviceConfig = false;
                            return;
                        }
                    }
                    else
                    {
                        deviceName = findObj.Name;
                    }

                    // Any connected current device is dropped first. The 5 s wait happens only
                    // when it is the same peripheral, giving it time to disconnect before
                    // reconnecting.
                    if (BluetoothService.CurrentDevice != null)
                    {
                        if (BluetoothService.CurrentDevice.Status == ConnectionState.Connected)
                        {
                            var delay = false;
                            if (BluetoothService.CurrentDevice.Uuid == selectedDivice.Peripheral.Uuid) { delay = true; }

                            await BluetoothService.DisconnectDevice(BluetoothService.CurrentDevice, false);

                            if (delay) { await Task.Delay(5000); }
                        }
                    }

                    // Not awaited: the list is hidden as soon as the connect is started.
                    BluetoothService.ConnectDevice(selectedDivice.Peripheral, deviceName, true);
                    BluetoothDeviceListVisible = false;

                }
                else
                {
                    // Reached only while a connection is running; the service is told to stop
                    // waiting for data and the list is hidden.
                    if (BluetoothService.ConnectionRunning)
                    {
                        BluetoothService.StopWaitForData = true;
                        BluetoothDeviceListVisible = false;
                    }
                }
            }

            selectedDivice.DeviceConfig = false;
        }


        /// <summary>
        /// Prompts for a name, then trims and upper-cases it. The result is returned only if it is
        /// non-empty and no saved device has that name; otherwise null is returned. For example, "
        /// kayak " gives "KAYAK", or null if "KAYAK" is already saved. Whitespace-only input
        /// returns an empty string, which callers treat like a cancel.
        /// </summary>
        async Task<string> CheckAndSetNewName()
        {
            var newNameString = await Xamarin.Forms.Application.Current.MainPage.DisplayPromptAsync(AppResources.BTRenameTitle, AppResources.BTRenameText, "OK", "Cancel", null, -1, null, "");

            if (!string.IsNullOrEmpty(newNameString))
            {
                var checkName = AppSettingsService.KnowDeviceList.FirstOrDefault(n => n.Name == newNameString.ToUpper().Trim());

                if (checkName == null)
                {
                    return newNameString.ToUpper().Trim();
                }
            }

            // A null result means the prompt was cancelled, so no alert is shown; empty or
            // duplicate input does show the alert.
            if (newNameString != null) { await Xamarin.Forms.Application.Current.MainPage.DisplayAlert(AppResources.TAddTripErrorTitle, AppResources.TAddTripErrorText, "OK"); }

            return null;
        }

        /// <summary>
        /// Only devices already in the saved list can be renamed. A valid new name is stored, the
        /// settings are written, and scanning restarts.
        /// </summary>
        public async void ExecuteRenameDevice(BluetoothPeripheral selectedDivice)
        {
            RenameAktive = true;

            var findObj = AppSettingsService.KnowDeviceList.FirstOrDefault(d => d.DeviceUid == selectedDivice.Peripheral.Uuid);

            if (findObj != null)
            {
                var deviceName = await CheckAndSetNewName();

                if (!string.IsNullOrEmpty(deviceName))
                {
                    findObj.Name = deviceName;
                    AppSettingsService.SaveJsonSettings();
                    BluetoothService.StartScanDevice();
                }
            }

            // Reset once the prompt has completed, whether or not a rename happened, so taps on
            // devices are handled again.
            RenameAktive = false;
        }
    }
}
