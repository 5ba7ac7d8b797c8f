using Shiny.BluetoothLE;
using Xamarin.CommunityToolkit.ObjectModel;

namespace CallaVik.Model
{
    /// <summary>
    /// One found device as the scan list shows it.
    /// </summary>
    public class BluetoothPeripheral : ObservableObject
    {
        bool _deviceConfig;

        public string DeviceName { get; set; }
        public IPeripheral Peripheral { get; set; }

        /// <summary>
        /// True for the device the app used last.
        /// </summary>
        public bool AppUse { get; set; }

        /// <summary>
        /// True while a connect or disconnect of this device runs.
        /// </summary>
        public bool DeviceConfig { get => _deviceConfig; set => SetProperty(ref _deviceConfig, value); }
    }
}
