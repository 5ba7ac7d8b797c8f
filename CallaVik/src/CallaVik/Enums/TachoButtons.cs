/*
 * Lists four button identifiers: mode, settings, trip and info.
 */
namespace CallaVik.Enums
{
    public enum TachoButtons
    {
        MODE,
        SETTINGS,
        TRIP,
        INFO
    }
}
