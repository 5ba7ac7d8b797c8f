/*
 * Five trip modes: off, live, Bluetooth, Bluetooth off and undecided.
 */
namespace CallaVik.Enums
{
    public enum TripMode
    {
        Off,
        LiveMode,
        BluetoothMode,
        BluetoothModeOff,
        Undecided
    }
}
