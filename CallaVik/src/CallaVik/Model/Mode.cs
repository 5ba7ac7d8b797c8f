/*
 * Two values, Start and Stop, used as AnimationController.Mode.
 */
namespace CallaVik.Model
{
    public enum Mode
    {
        Start,
        Stop
    }
}
