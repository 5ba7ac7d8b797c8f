/*
 * Converts distances between meters and the user's unit. The SKMHText unit uses 1000 m per
 * kilometer; any other unit string is treated as miles at 1609 m. Results to the unit are rounded
 * to one decimal and also report the unit's display name.
 */
using System;
using System.Globalization;
using ZalteVo.RESX;

namespace ZalteVo.Services
{
    public class TripHelper : ITripHelper
    {
        public const double KmhFaktor = 1000;
        public const double MeilenFaktor = 1609;

        /// <summary>
        /// Accepts meters as text. Dots are replaced by commas and parsed with German culture, so
        /// "1234.5" becomes 1234.5 and yields 1.2 kilometers. Unparseable or null input returns 0
        /// with "Kilometer".
        /// </summary>
        public double GetInUnit(string wertInMeter, string currentUnit, out string currentUnitText)
        {
            currentUnitText = "Kilometer";
            if (Double.TryParse(wertInMeter?.Replace('.', ','), NumberStyles.Any, new CultureInfo("de"), out double result))
            {
                double Umrechner;
                if (currentUnit == AppResources.SKMHText)
                {
                    Umrechner = KmhFaktor;
                    currentUnitText = "Kilometer";
                }
                else
                {
                    Umrechner = MeilenFaktor;
                    currentUnitText = "Miles";
                }
                // Rounding to one decimal with midpoints away from zero: 1609 meters in miles
                // gives 1.0.
                return Math.Round(result / Umrechner, 1, MidpointRounding.AwayFromZero);
            }
            return 0;
        }

        public double GetInUnit(double wertInMeter, string currentUnit, out string currentUnitText)
        {
            double Umrechner;
            if (currentUnit == AppResources.SKMHText)
            {
                Umrechner = KmhFaktor;
                currentUnitText = "Kilometer";
            }
            else
            {
                Umrechner = MeilenFaktor;
                currentUnitText = "Miles";
            }
            return Math.Round(wertInMeter / Umrechner, 1, MidpointRounding.AwayFromZero);
        }

        public double GetInMeter(double wertInUnit, string currentUnit)
        {
            double Umrechner;
            if (currentUnit == AppResources.SKMHText)
            {
                Umrechner = KmhFaktor;
            }
            else
            {
                Umrechner = MeilenFaktor;
            }
            // Rounds to four decimals; for example, 1.5 miles gives 2413.5 meters.
            return Math.Round(wertInUnit * Umrechner, 4);
        }



    }
}
