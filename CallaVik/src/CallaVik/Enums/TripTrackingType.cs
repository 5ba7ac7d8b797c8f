/*
 * Movement kinds with fixed int values 0 to 6, so stored integers cast back to the same member.
 */
namespace CallaVik.Enums
{
    public enum TripTrackingType :int
    {
        Stationary = 0,
        Running = 1,
        Walking = 2,
        Cycling = 3,
        OnFoot = 4,
        Exercise = 5,
        Automotive = 6,
    }
}
