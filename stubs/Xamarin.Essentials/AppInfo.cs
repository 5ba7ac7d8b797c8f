// Stand-in for Xamarin.Essentials AppInfo: opening the app's settings screen is shown on the console.
using System;

namespace Xamarin.Essentials
{
    public static class AppInfo
    {
        public static void ShowSettingsUI()
        {
            Console.WriteLine("SETTINGS the app's settings screen opened");
        }
    }
}
