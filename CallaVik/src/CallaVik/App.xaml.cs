/*
 * Sets up the Xamarin.Forms application. The constructor keeps the screen on, applies the saved UI
 * language and theme, wraps the main page in a themed navigation page, and resolves the Bluetooth
 * and GPS services from the Shiny host. On start and on resume, the static State becomes Start and
 * StartConfigurate runs; it rescans for a remembered Bluetooth device and repositions the main
 * page's video. On sleep, State becomes Sleep.
 */
using System;
using System.Threading;
using System.Globalization;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using Shiny;

using CallaVik.Services;
using CallaVik.Views;
using CallaVik.Enums;
using ZalteVo.RESX;
using ZalteVo.Services;

namespace CallaVik
{
    public partial class App : Application
    {
        /// <summary>
        /// Static, so other code can read the lifecycle phase without an App reference; only
        /// OnStart, OnResume and OnSleep write it.
        /// </summary>
        public static AppState State;

        public IBluetoothService BluetoothService { get; private set; }
        public IGpsService GpsService { get; private set; }        

        MainPage mainPage;
        public App()
        {
            InitializeComponent();

            DeviceDisplay.KeepScreenOn = true;

            // Only "DE" and "EN" change the culture; any other value keeps the device culture.
            if (AppSettingsService.LanguageTitle == "DE")
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("de-DE");
                AppResources.Culture = new CultureInfo("de-DE");
            }
            else if (AppSettingsService.LanguageTitle == "EN")
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
                AppResources.Culture = new CultureInfo("en-US");
            }

            var ThemeTitle = AppSettingsService.ThemeTitle;
            if (!string.IsNullOrEmpty(ThemeTitle))
            {
                // A stored title other than Light, such as "DARK", sets Dark; an empty title
                // leaves the system theme in place.
                if (ThemeTitle != OSAppTheme.Unspecified.ToString().ToUpper())
                {
                    if (ThemeTitle.ToUpper() == OSAppTheme.Light.ToString().ToUpper())
                    {
                        Current.UserAppTheme = OSAppTheme.Light;
                    }
                    else
                    {
                        Current.UserAppTheme = OSAppTheme.Dark;
                    }
                }
            }
            
            mainPage = new MainPage();

            var navPage = new NavigationPage(mainPage);

            // The first color applies in the light theme, the second in the dark theme.
            navPage.SetAppThemeColor(NavigationPage.BarTextColorProperty, Color.Black, Color.White);
            navPage.SetAppThemeColor(NavigationPage.BarBackgroundColorProperty, Color.White, Color.Black);            
            
            MainPage = navPage;

            BluetoothService = Shiny.ShinyHost.Resolve<IBluetoothService>();
            GpsService = Shiny.ShinyHost.Resolve<IGpsService>();
        }
        void StartConfigurate()
        {
            if (BluetoothService != null)
            {
                // A scan starts only when a device UUID is remembered and CurrentDevice is still
                // null; demo mode is turned off first.
                if (!string.IsNullOrEmpty(BluetoothService.GetCurrentDeviceUuid()))
                {
                    if (BluetoothService.CurrentDevice == null)
                    {
                        AppSettingsService.DemoMode = false;
                        BluetoothService.ScanUntilPeripheralFound(BluetoothService.GetCurrentDeviceUuid());
                    }
                }                    
            }

            mainPage.SetVideoPos();
        }

        protected override void OnResume()
        {
            State = AppState.Start;
            StartConfigurate();

            base.OnResume();
        }
        protected override void OnSleep()
        {
            State = AppState.Sleep;  
            
            base.OnSleep();
        }        
        protected override void OnStart()
        {
            State = AppState.Start;
            StartConfigurate();
            base.OnStart();
        }
    }
}
