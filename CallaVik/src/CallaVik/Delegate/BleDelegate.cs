/*
 * Shiny's BLE delegate: when a peripheral connects, a saved trip mode of BluetoothMode or
 * BluetoothModeOff is set to BluetoothMode through the GPS service, and adapter state changes are
 * ignored.
 */
using System.Threading.Tasks;
using Shiny;
using Shiny.BluetoothLE;
using CallaVik.Enums;
using CallaVik.Services;

namespace CallaVik.Delegate
{
    /// <summary>
    /// Shiny's BLE delegate: a connected sensor turns a Bluetooth trip mode back on.
    /// </summary>
    public class BleDelegate : IBleDelegate
    {
        public IGpsService GpsService { get; }

        public BleDelegate(IGpsService gpsService)
        {
            GpsService = gpsService;
        }

        public Task OnAdapterStateChanged(AccessState state) => Task.CompletedTask;

        public Task OnConnected(IPeripheral peripheral)
        {
            var tripMode = GpsService.GetTripMode();
            // GpsService sets BluetoothModeOff when the sensor is lost, so a reconnect resumes
            // counting; other modes are left alone.
            if (tripMode == TripMode.BluetoothMode || tripMode == TripMode.BluetoothModeOff)
            {
                GpsService.SetTripMode(TripMode.BluetoothMode);
            }
            return Task.CompletedTask;
        }
    }
}
