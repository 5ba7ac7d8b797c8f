/*
 * Contract for a source that raises GPS reading events and holds a trip mode that callers can read
 * and change.
 */
using System;
using Shiny;
using Shiny.Locations;
using Shiny.BluetoothLE;
using System.Reactive;
using CallaVik.Services;
using CallaVik.Enums;

namespace CallaVik.Delegate
{
    public interface IGpsListener
    {
        event EventHandler<GpsReadingEventArgs> OnReadingReceived;

        TripMode TripMode { get; set; }
    }
}
