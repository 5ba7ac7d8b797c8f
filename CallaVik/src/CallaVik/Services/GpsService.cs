/*
 * Owns the GPS listener's start and stop and routes each reading. Shiny calls GpsListener, and its
 * event is posted here onto the main thread. ReadingReceived first raises SendGpsDataHasChanged
 * for each reading, then adds to the trip or stops it according to the listener's TripMode. The
 * trip mode is kept both on the listener and in AppSettingsService.LastTripMode, and SetTripMode
 * updates both and saves. StopGpsListener leaves the listener running in LiveMode and
 * BluetoothMode unless forced.
 */
using System;
using System.Threading.Tasks;
using Shiny.BluetoothLE;
using Shiny.Locations;
using Xamarin.Forms;
using CallaVik.Delegate;
using CallaVik.Enums;
using ZalteVo.Services;

namespace CallaVik.Services
{
    /// <summary>
    /// Runs the GPS listener for the speedometer and hands each reading to the trip tracker as
    /// the trip mode says.
    /// </summary>
    public class GpsService : IGpsService
    {
        public IGpsListener GpsListener { get; }

        public event EventHandler<IGpsReading> SendGpsDataHasChanged;

        public GpsRequest GpsRequest { get; set; } = GpsRequest.Realtime(true);

        public IGpsManager GpsManager { get; }
        public IBluetoothService BluetoothService { get; }
        public ITripTrackerDelegate TripTracker { get; }

        public GpsService(IGpsManager gpsManager, IGpsListener gpsListener, IBluetoothService bluetoothService, ITripTrackerDelegate tripTracker)
        {
            GpsManager = gpsManager;
            GpsListener = gpsListener;
            BluetoothService = bluetoothService;
            TripTracker = tripTracker;

            // Restores the saved mode, so routing is right before any SetTripMode call.
            GpsListener.TripMode = GetTripMode();
            // Readings are posted to the main thread, so SendGpsDataHasChanged subscribers can
            // touch the UI.
            GpsListener.OnReadingReceived += (s, e) => Device.BeginInvokeOnMainThread(() => ReadingReceived(e.Reading));
        }

        /// <summary>
        /// The saved trip mode; Undecided when none is saved.
        /// </summary>
        public TripMode GetTripMode() => Enum.TryParse(AppSettingsService.LastTripMode, out TripMode tripMode) ? tripMode : TripMode.Undecided;

        public void SetTripMode(TripMode tripMode)
        {
            GpsListener.TripMode = tripMode;
            AppSettingsService.LastTripMode = tripMode.ToString();
            AppSettingsService.SaveSettings();
        }

        /// <summary>
        /// As async void, it reports its result only through finish; the mode is set and saved even
        /// when the start fails.
        /// </summary>
        public async void StartGpsListener(TripMode tripMode = TripMode.Off, Action<bool> finish = null)
        {
            SetTripMode(tripMode);
            try
            {
                // An already running listener is kept, so a second call only changes the mode and
                // reports true.
                if (GpsManager.CurrentListener == null)
                {
                    await GpsManager.StartListener(GpsRequest);
                }
            }
            catch (Exception)
            {
                // Any exception from starting reports false.
                finish?.Invoke(false);
                return;
            }
            finish?.Invoke(true);
        }

        /// <summary>
        /// Without force the listener keeps running while the trip mode tracks a trip.
        /// </summary>
        public async Task StopGpsListener(bool force = false)
        {
            // Off, Undecided and BluetoothModeOff let the listener stop.
            if (!force && (GpsListener.TripMode == TripMode.LiveMode || GpsListener.TripMode == TripMode.BluetoothMode))
            {
                return;
            }
            await GpsManager.StopListener();
        }

        private void ReadingReceived(IGpsReading reading)
        {
            // Subscribers get each reading whatever the trip mode.
            SendGpsDataHasChanged?.Invoke(this, reading);

            switch (GpsListener.TripMode)
            {
                case TripMode.LiveMode:
                    TripTracker.RefreshTripData(reading, TripMode.LiveMode);
                    break;
                case TripMode.BluetoothMode:
                    // Counts only while the sensor is connected; a lost sensor ends the trip.
                    if (BluetoothService.CurrentDevice != null && BluetoothService.CurrentDevice.IsConnected())
                    {
                        TripTracker.RefreshTripData(reading, TripMode.BluetoothMode);
                    }
                    else
                    {
                        // Stopping first lets the tracker log the trip as ended in Bluetooth mode;
                        // BluetoothModeOff has no case below, so later readings change nothing
                        // until BleDelegate sets BluetoothMode again.
                        TripTracker.StopCurrentTrip(reading, TripMode.BluetoothMode);
                        SetTripMode(TripMode.BluetoothModeOff);
                    }
                    break;
                case TripMode.Off:
                case TripMode.Undecided:
                    // Passes the actual mode so the debug text names it.
                    TripTracker.StopCurrentTrip(reading, GpsListener.TripMode);
                    break;
            }
        }
    }
}
