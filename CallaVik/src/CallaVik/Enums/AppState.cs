/*
 * Lists two application states, Start and Sleep.
 */
namespace CallaVik.Enums
{
    public enum AppState
    {
        Start, 
        Sleep
    }
}
