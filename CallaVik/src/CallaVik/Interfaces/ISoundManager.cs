/*
 * Reports whether the device is muted, with a settable OverrideSiledMode flag.
 */
namespace CallaVik.Interfaces
{
    public interface ISoundManager
    {
        bool OverrideSiledMode { get; set; }
        bool IsDeviceMuted(bool overrideSiledMode = false);
    }
}
