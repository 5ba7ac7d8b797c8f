/*
 * Contract for GPS tracking on Shiny. It exposes the GPS listener and manager, holds the current
 * GpsRequest, gets and sets the trip mode, starts and stops listening, and raises readings.
 */
using System;
using System.Threading.Tasks;
using Shiny.Locations;
using CallaVik.Delegate;
using CallaVik.Enums;

namespace CallaVik.Services
{
    public interface IGpsService
    {
        IGpsListener GpsListener { get; }

        event EventHandler<IGpsReading> SendGpsDataHasChanged;

        GpsRequest GpsRequest { get; set; }

        IGpsManager GpsManager { get; }

        TripMode GetTripMode();
        void SetTripMode(TripMode tripMode);
        void StartGpsListener(TripMode tripMode = TripMode.Off, Action<bool> finish = null);
        Task StopGpsListener(bool force = false);
    }
}
