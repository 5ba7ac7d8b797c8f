/*
 * Contract for asking for Bluetooth, GPS, notification and motion permissions through Shiny, and
 * for exposing the matching Shiny managers. The Bluetooth, GPS and notification requests return
 * nothing and pass the resulting AccessState to an optional callback. Motion access is returned as
 * an awaitable Task instead.
 */
using System;
using Shiny.BluetoothLE;
using Shiny;
using Shiny.Locations;
using Shiny.Notifications;
using System.Threading.Tasks;

namespace ZalteVo.Services
{
    public interface IPermissionService
    {
        void RequestBluetoothAccess(Action<AccessState> accessAction = null, bool required = false);
        void RequestGPSAccess(Action<AccessState> accessAction = null, GpsRequest gpsRequest = null, bool required = false, bool withMotion = false, bool requestAlwaysAuthorization = false);
        void RequestNotificationAccess(Action<AccessState> accessAction = null, bool required = false);
        Task<AccessState> RequestMotionAccess(bool required = false);
        IBleManager BleManager { get; }
        IGpsManager GpsManager { get; }
        INotificationManager NotificationManager { get; }
    }
}
