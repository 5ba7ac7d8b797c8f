// Stand-in for Xamarin.Essentials UnitConverters: miles and kilometres.
namespace Xamarin.Essentials
{
    public static class UnitConverters
    {
        const double kilometersPerMile = 1.609344;

        public static double MilesToKilometers(double miles) => miles * kilometersPerMile;

        public static double KilometersToMiles(double kilometers) => kilometers / kilometersPerMile;
    }
}
