/*
 * Converts values between meters and a named unit. Both GetInUnit overloads also output the unit's
 * display text, and one of them accepts the meter value as a string.
 */
namespace ZalteVo.Services
{
    public interface ITripHelper
    {
        double GetInMeter(double wertInUnit, string currentUnit);
        double GetInUnit(string wertInMeter, string currentUnit, out string currentUnitText);
        double GetInUnit(double wertInMeter, string currentUnit, out string currentUnitText);
    }
}
