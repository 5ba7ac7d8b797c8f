/*
 * Bridges Shiny's GPS delegate to a .NET event: each reading is wrapped in GpsReadingEventArgs and
 * raised on the thread Shiny calls from.
 */
using System;
using System.Threading.Tasks;
using Shiny.Locations;
using CallaVik.Enums;

namespace CallaVik.Delegate
{
    /// <summary>
    /// Shiny's GPS delegate: each reading is raised as OnReadingReceived.
    /// </summary>
    public class GpsListener : IGpsListener, IGpsDelegate
    {
        public event EventHandler<GpsReadingEventArgs> OnReadingReceived;

        /// <summary>
        /// Set and read by GpsService; this class only stores it.
        /// </summary>
        public TripMode TripMode { get; set; }

        public Task OnReading(IGpsReading reading)
        {
            OnReadingReceived?.Invoke(this, new GpsReadingEventArgs(reading));
            return Task.CompletedTask;
        }
    }
}
