/*
 * Keeps trip mileage on the current device's settings: the device object carries TripRun,
 * LastPosition as "lat:lon" text and the running totals. RefreshTripData, which GpsService calls
 * per reading, either starts a trip or adds the great-circle distance since the last position, and
 * it may send a service reminder. The settings are saved after every reading. StopCurrentTrip ends
 * the trip and resets the stored position. Debug notifications go out only while UseNotifyDebug is
 * on.
 */
using System;
using System.Globalization;
using Shiny.Locations;
using Shiny.Notifications;
using CallaVik.Enums;
using ZalteVo.RESX;
using ZalteVo.Services;

namespace CallaVik.Delegate
{
    /// <summary>
    /// Adds the distance ridden to the current device's totals and sends the service reminder.
    /// </summary>
    public class TripTracker : ITripTrackerDelegate
    {
        /// <summary>
        /// Mean Earth radius in metres, so Distance returns metres.
        /// </summary>
        private const double EarthRadius = 6371000;

        public INotificationManager NotificationManager { get; }
        public ITripHelper TripHelper { get; }

        public TripTracker(INotificationManager notificationManager, ITripHelper tripHelper)
        {
            NotificationManager = notificationManager;
            TripHelper = tripHelper;
        }

        /// <summary>
        /// The first reading starts a trip; each later one adds the metres from LastPosition.
        /// </summary>
        public void RefreshTripData(IGpsReading GpsReading, TripMode tripMode)
        {
            var device = AppSettingsService.GetCurrentDevice();
            if (device == null) return;

            var position = GpsReading.Position;
            // The first reading adds no distance; it only records the position further down.
            if (!device.TripRun)
            {
                device.TripRun = true;
                SendDebug($"Trip started ({tripMode})");
            }
            else
            {
                // Parsed with the invariant culture, matching how the position is written at the
                // end of this method.
                var last = device.LastPosition.Split(':');
                var meters = Distance(double.Parse(last[0], CultureInfo.InvariantCulture), double.Parse(last[1], CultureInfo.InvariantCulture), position.Latitude, position.Longitude);
                // Both totals grow by the same metres.
                device.CurrentTotalTrip += meters;
                device.CurrentMerkerTrip += meters;

                // One reminder when the total passes the due total, however far; the next service
                // is then due at the current total plus the interval.
                if (device.NotifyEnable == "ON" && double.TryParse(device.ServiceIntervalTotal, out var dueTotal) && device.CurrentTotalTrip >= dueTotal)
                {
                    // Converts the metres to the current unit and returns that unit's label.
                    var total = TripHelper.GetInUnit(device.CurrentTotalTrip, AppSettingsService.CurrentUnit, out var unitText);
                    NotificationManager.Send(new Notification { Title = AppResources.SIntervalTitle, Message = string.Format(AppResources.SIntervalText, $"{total} {unitText}") });
                    // Example: a total of 10250 with an interval of 5000 makes the next reminder
                    // due at 15250.
                    double.TryParse(device.IntervalInMeter, out var interval);
                    device.ServiceIntervalTotal = (device.CurrentTotalTrip + interval).ToString();
                }
            }
            // The invariant culture keeps "." as the decimal separator, e.g. "48.1:11.5", so the
            // ":" split above always yields two numbers.
            device.LastPosition = string.Format(CultureInfo.InvariantCulture, "{0}:{1}", position.Latitude, position.Longitude);
            // Saved on each reading, so the totals survive a restart.
            AppSettingsService.SaveJsonSettings();
        }

        public void StopCurrentTrip(IGpsReading GpsReading, TripMode tripMode)
        {
            var device = AppSettingsService.GetCurrentDevice();
            // Nothing happens when there is no device or no trip is running.
            if (device == null || !device.TripRun) return;

            device.TripRun = false;
            // Never read as a start point: with TripRun false, the next reading takes the start
            // branch.
            device.LastPosition = "0:0";
            AppSettingsService.SaveJsonSettings();
            SendDebug($"Trip stopped ({tripMode})");
        }

        private void SendDebug(string message)
        {
            if (AppSettingsService.UseNotifyDebug)
                NotificationManager.Send(new Notification { Title = "Trip", Message = message });
        }

        /// <summary>
        /// Great-circle distance in metres.
        /// </summary>
        private static double Distance(double lat1, double lon1, double lat2, double lon2)
        {
            // Haversine formula. Example: a latitude change of 0.001 degrees at equal longitude
            // gives about 111 m.
            double Rad(double degrees) => degrees * Math.PI / 180;
            var a = Math.Pow(Math.Sin(Rad(lat2 - lat1) / 2), 2) + Math.Cos(Rad(lat1)) * Math.Cos(Rad(lat2)) * Math.Pow(Math.Sin(Rad(lon2 - lon1) / 2), 2);
            return EarthRadius * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
        }
    }
}
