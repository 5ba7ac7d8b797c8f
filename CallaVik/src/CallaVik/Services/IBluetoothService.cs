/*
 * Contract for a Bluetooth LE client built on Shiny. It scans for peripherals, connects to and
 * disconnects from them, tracks the current device and sends commands. Events report changed scan
 * results, scan state, peripheral connection state, and the loading or change of mode info models.
 * The default for ConnectDevice's deviceName comes from the constant
 * BluetoothService.ShowDeviceName. C# compiles optional-parameter defaults into each call site, so
 * changing that constant only affects callers after they are recompiled.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Shiny.BluetoothLE;
using CallaVik.Model;
using Shiny;

namespace CallaVik.Services
{
    public interface IBluetoothService
    {
        IBleManager BleManager { get; }

        IPeripheral CurrentDevice { get; set; }

        int ReserveModisIndex { get; set; }

        List<ZalteVo.Model.ModeInfoModel> ModeInfoModels { get; set; }

        event EventHandler<List<ZalteVo.Model.ModeInfoModel>> ModeInfoLoadComplete;
        event EventHandler<ZalteVo.Model.ModeInfoModel> ModeInfoHasBinChanged;
        event EventHandler<IEnumerable<ScanResultGroup>> DeviceListHasChanged;
        event EventHandler<ConnectionState> PeripheralConnectionStateHasChanged;
        event EventHandler<bool> ScanStateHasChanged;

        /// <summary>
        /// deviceName defaults to "CALNORA" when the caller gives none.
        /// </summary>
        void ConnectDevice(IPeripheral peripheral, string deviceName = BluetoothService.ShowDeviceName, bool fullConnect = false, bool tryPairingRequest = false);
        Task DisconnectDevice(IPeripheral peripheral, bool kill = false);
        string GetCurrentDeviceUuid();
        void ScanUntilPeripheralFound(string peripheralUuid);
        /// <summary>
        /// delay is a nullable int, so "no delay given" can be told apart from zero. Both
        /// characteristic and finish may be left null, and finish receives a string.
        /// </summary>
        Task SendCommand(string command, int? delay = default, IGattCharacteristic characteristic = null, Action<string> finish = null);
        void StartScanDevice(bool allScan = false);
        void StopScanDevice();

        bool ConnectionRunning { get;  }

        bool StopWaitForData { get; set; }
        bool CheckIfConnectAndConnect();
        bool FullConnect { get; set; }
        void ResetCharacteristic();
        bool IsScanning { get; set; }
    }
}
