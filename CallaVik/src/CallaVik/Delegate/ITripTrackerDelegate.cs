/*
 * Callback contract that gets a GPS reading and a trip mode, either to refresh the current trip or
 * to stop it.
 */
using System;
using Shiny.Locations;

namespace CallaVik.Delegate
{
    public interface ITripTrackerDelegate
    {
        void RefreshTripData(IGpsReading GpsReading, Enums.TripMode tripMode);
        void StopCurrentTrip(IGpsReading GpsReading, Enums.TripMode tripMode);
    }
}
