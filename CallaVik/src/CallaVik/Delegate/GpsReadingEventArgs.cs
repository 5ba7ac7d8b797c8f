/*
 * Event payload holding one Shiny GPS reading, set in the constructor and read-only afterwards.
 */
using System;
using Shiny.Locations;

namespace CallaVik.Delegate
{
    /// <summary>
    /// Carries one GPS reading.
    /// </summary>
    public class GpsReadingEventArgs : EventArgs
    {
        public IGpsReading Reading { get; }

        public GpsReadingEventArgs(IGpsReading reading)
        {
            Reading = reading;
        }
    }
}
