/*
 * Backs a settings page. It reads the stored unit, language, theme, notification flag and service
 * interval, converts the interval from meters into the chosen unit, and derives a title and switch
 * position for each setting. Each command flips one setting from the tapped switch's current
 * title, persists it, and then calls LoadSettings, which rebuilds every property and raises the
 * static SettingsHasChange event. Completing a slider drag converts the value back to meters and
 * saves it in the device record.
 */
using CallaVik.Controls;
using ZalteVo.Model;
using ZalteVo.RESX;
using ZalteVo.Services;
using System;
using System.Globalization;
using System.Threading;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace CallaVik.Templates
{
    /// <summary>
    /// Each bound property raises change notification through SetProperty, and each command is
    /// built lazily on first access and then reused.
    /// </summary>
    public class SettingsViewModel : TemplateModelBase
    {
        private string _unitTitle;
        private string _languageTitle;
        private double _serviceInterval;
        private string _themeTitle;
        private string _notifiTitle;

        /// <summary>
        /// Switch positions as LoadState sets them: false means mph, a stored language equal to the
        /// current UI culture, dark theme, or notifications "OFF".
        /// </summary>
        private bool _unitState;
        private bool _languageState;
        private bool _themeState;
        private bool _notifiState;

        private Command _unitCommand;
        private Command _languageCommand;
        private Command _themaCommand;
        private Command _notifiCommand;
        private Command<object> _dragCompletedCommand;

        /// <summary>
        /// Static, so subscribers hear every instance; it is raised at the end of each LoadSettings
        /// run, including the reloads that follow every command.
        /// </summary>
        public static event EventHandler SettingsHasChange;

        /// <summary>
        /// Public Current DeviceInfoModel Object 
        /// </summary>
        public DeviceInfoModel CurrentDevice { get; private set; }

        /// <summary>
        /// Public string Property
        /// </summary>
        public string UnitTitle { get => _unitTitle; set => SetProperty(ref _unitTitle, value); }
       
        /// <summary>
        /// Public string Property
        /// </summary>
        public string LanguageTitle { get => _languageTitle; set => SetProperty(ref _languageTitle, value); }

        /// <summary>
        /// Public double Property
        /// </summary>
        public double ServiceInterval { get => _serviceInterval; set => SetProperty(ref _serviceInterval, value); }

        /// <summary>
        /// Public string Property
        /// </summary>
        public string ThemeTitle { get => _themeTitle; set => SetProperty(ref _themeTitle, value); }

        /// <summary>
        /// Public string Property
        /// </summary>
        public string NotifiTitle { get => _notifiTitle; set => SetProperty(ref _notifiTitle, value); }

        /// <summary>
        /// Public bool Property
        /// </summary>
        public bool UnitState { get => _unitState; set => SetProperty(ref _unitState, value); }

        /// <summary>
        /// Public bool Property
        /// </summary>
        public bool LanguageState { get => _languageState; set => SetProperty(ref _languageState, value); }

        /// <summary>
        /// Public bool Property
        /// </summary>
        public bool ThemeState { get => _themeState; set => SetProperty(ref _themeState, value); }

        /// <summary>
        /// Public bool Property
        /// </summary>
        public bool NotifiState { get => _notifiState; set => SetProperty(ref _notifiState, value); }

        /// <summary>
        /// Public UnitCommand Property
        /// </summary>
        public Command UnitCommand => _unitCommand ?? (_unitCommand = new Command(ExecuteUnitCommand));

        /// <summary>
        /// Public LanguageCommand Property
        /// </summary>
        public Command LanguageCommand => _languageCommand ?? (_languageCommand = new Command(ExecuteLanguageCommand));

        /// <summary>
        /// Public ThemaCommand Property
        /// </summary>
        public Command ThemaCommand => _themaCommand ?? (_themaCommand = new Command(ExecuteThemaCommand));

        /// <summary>
        /// Public NotifiCommand Property
        /// </summary>
        public Command NotifiCommand => _notifiCommand ?? (_notifiCommand = new Command(ExecuteNotifiCommand));

        /// <summary>
        /// Public DragCompletedCommand Property
        /// </summary>
        public Command<object> DragCompletedCommand => _dragCompletedCommand ?? (_dragCompletedCommand = new Command<object>(ExecuteDragCompletedCommand));

        /// <summary>
        /// SettingsViewModel Class Constructor
        /// </summary>
        public SettingsViewModel(IPermissionService permissionService)
        {
            PermissionService = permissionService;
            // Both services must be assigned before LoadSettings, because it converts the interval
            // through TripHelper and later commands use PermissionService.
            TripHelper = Shiny.ShinyHost.Resolve<ITripHelper>();
            LoadSettings();
        }

        /// <summary>
        /// Load default values for setting page object
        /// </summary>
        public void LoadSettings()
        {
            CurrentDevice = AppSettingsService.GetCurrentDevice();
            UnitTitle = AppSettingsService.CurrentUnit;
            LanguageTitle = AppSettingsService.LanguageTitle;

            // IntervalInMeter is stored as text; GetInUnit turns the meters into the unit named by
            // UnitTitle and its out value is discarded.
            if (double.TryParse(CurrentDevice.IntervalInMeter, out var meterValue))
            {
                ServiceInterval = TripHelper.GetInUnit(meterValue, UnitTitle, out var _);
            }
            else
            {
                // An unparseable interval leaves ServiceInterval at 0, which the check below
                // counts as unset.
                ServiceInterval = -99;
                ServiceInterval = 0;
            }           

            NotifiTitle = CurrentDevice.NotifyEnable;
            // Only when unit, language and interval are all empty or zero are the defaults loaded
            // and this method rerun; the rerun ends only if the defaults fill at least one of
            // them. The outer call then also runs LoadState and raises the event again.
            if (string.IsNullOrEmpty(UnitTitle) && string.IsNullOrEmpty(LanguageTitle) && ServiceInterval == 0)
            {
                AppSettingsService.LoadDefaultSettings();
                LoadSettings();
            }

            LoadState();
            SettingsHasChange?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Follows system theme changes while the user has chosen no theme, using the same
        /// Dark-false, otherwise Light-true mapping as LoadState.
        /// </summary>
        void Current_RequestedThemeChanged(object sender, AppThemeChangedEventArgs theme)
        {
            if (theme.RequestedTheme == OSAppTheme.Dark)
            {
                ThemeState = false;
                ThemeTitle = OSAppTheme.Dark.ToString().ToUpper();
            }
            else
            {
                ThemeState = true;
                ThemeTitle = OSAppTheme.Light.ToString().ToUpper();
            }
        }

        /// <summary>
        /// Load default values for setting page switch objects
        /// </summary>
        private void LoadState()
        {
            // The current UI culture's two-letter code, such as "de", is the reference for the
            // language switch.
            var shortName = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

            // Only the mph resource text turns the unit switch off; any other unit, including
            // empty, turns it on.
            if (UnitTitle == AppResources.SMPHText)
            {
                UnitState = false;
            }
            else
            {
                UnitState = true;
            }

            // Both branches display the culture's code, so a stored title is never shown as is.
            // Stored "DE" with culture "de" gives "DE" and false; stored "EN" with culture "de"
            // gives "DE" and true.
            if (LanguageTitle == shortName.ToUpper())
            {
                LanguageState = false;
                LanguageTitle = shortName.ToUpper();
            }
            else
            {
                LanguageState = true;
                LanguageTitle = shortName.ToUpper();
            }

            // With no user choice the page mirrors the system theme and listens for system
            // changes.
            if (Xamarin.Forms.Application.Current.UserAppTheme == OSAppTheme.Unspecified)
            {
                if (Xamarin.Forms.Application.Current.RequestedTheme == OSAppTheme.Dark)
                {
                    ThemeState = false;
                    ThemeTitle = OSAppTheme.Dark.ToString().ToUpper();
                }
                else
                {
                    ThemeState = true;
                    ThemeTitle = OSAppTheme.Light.ToString().ToUpper();
                }

                // Removing before adding keeps one handler however often the settings load.
                Xamarin.Forms.Application.Current.RequestedThemeChanged -= Current_RequestedThemeChanged;
                Xamarin.Forms.Application.Current.RequestedThemeChanged += Current_RequestedThemeChanged;
            }
            else
            {
                // An explicit user theme decides the switch; a subscription added earlier by the
                // other branch is not removed here.
                if (Xamarin.Forms.Application.Current.UserAppTheme == OSAppTheme.Dark)
                {
                    ThemeState = false;
                    ThemeTitle = OSAppTheme.Dark.ToString().ToUpper();
                }
                else
                {
                    ThemeState = true;
                    ThemeTitle = OSAppTheme.Light.ToString().ToUpper();
                }
            }

            // Only the exact text "OFF" turns the switch off; any other value, null included,
            // counts as on.
            if (NotifiTitle == "OFF")
            {
                NotifiState = false;
            }
            else
            {
                NotifiState = true;
            }
        }

        /// <summary>
        /// Public ITripHelper Property
        /// </summary>
        public ITripHelper TripHelper { get; }

        /// <summary>
        /// Public IPermissionService Property
        /// </summary>
        public IPermissionService PermissionService { get; }

        /// <summary>
        /// Private ExecuteDragCompletedCommand Method 
        /// </summary>
        private void ExecuteDragCompletedCommand(object value)
        {
            // Without a unit the drag value cannot be converted, so nothing is saved.
            if (!string.IsNullOrEmpty(UnitTitle))
            {
                var totalTrip = CurrentDevice.CurrentTotalTrip;
                // The command parameter must be a boxed double, or the unboxing cast throws.
                var meterValue = TripHelper.GetInMeter((double)value, UnitTitle);

                // The end point of the interval is stored as the current total trip plus the
                // interval in meters, next to the interval itself.
                CurrentDevice.ServiceIntervalTotal = (totalTrip + meterValue).ToString();
                CurrentDevice.IntervalInMeter = meterValue.ToString();

                // Only the device record is saved and LoadSettings is not called, so
                // ServiceInterval keeps the slider's value as dragged.
                AppSettingsService.SaveJsonSettings();

                // With notifications on, access is asked for again with no callback.
                if (NotifiState)
                {
                    PermissionService.RequestNotificationAccess(null, true);
                }
            }
        }

        /// <summary>
        /// Private ExecuteUnitCommand Method 
        /// </summary>
        private void ExecuteUnitCommand(object objParam)
        {
            // The switch's title holds the current value and the command sets the other one: mph
            // becomes km/h, and anything else becomes mph. A parameter that is not a
            // SELSALIOSwitch becomes null and its Title access throws.
            if ((objParam as SELSALIOSwitch).Title == AppResources.SMPHText)
            {
                AppSettingsService.CurrentUnit = AppResources.SKMHText;
            }
            else
            {
                AppSettingsService.CurrentUnit = AppResources.SMPHText;
            }

            // The reload recomputes ServiceInterval from the stored meters, so the slider shows
            // the same distance in the new unit.
            AppSettingsService.SaveSettings();
            LoadSettings();
        }

        /// <summary>
        /// Private ExecuteLanguageCommand Method 
        /// </summary>
        private void ExecuteLanguageCommand(object objParam)
        {
            // Only "DE" switches to English; any other title switches to German. The thread UI
            // culture changes as well, so LoadState's culture comparison matches the new language
            // after the reload.
            if ((objParam as SELSALIOSwitch).Title == "DE")
            {
                AppSettingsService.LanguageTitle = "EN";
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
                AppResources.Culture = new CultureInfo("en-US");
            }
            else
            {
                AppSettingsService.LanguageTitle = "DE";
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("de-DE");
                AppResources.Culture = new CultureInfo("de-DE");
            }

            AppSettingsService.SaveSettings();
            LoadSettings();
            // The alert is shown without being awaited; it asks for an app restart for the
            // language change.
            Xamarin.Forms.Application.Current.MainPage.DisplayAlert(AppResources.MAppRestartTitle, AppResources.MAppRestart, "OK");
        }

        /// <summary>
        /// Private ExecuteThemaCommand Method 
        /// </summary>
        private void ExecuteThemaCommand(object objParam)
        {
            // A "LIGHT" title switches to dark; any other title switches to light. Setting
            // UserAppTheme makes LoadState take the user-choice branch from now on.
            if ((objParam as SELSALIOSwitch).Title == OSAppTheme.Light.ToString().ToUpper())
            {
                Xamarin.Forms.Application.Current.UserAppTheme = OSAppTheme.Dark;
                ThemeTitle = OSAppTheme.Dark.ToString().ToUpper();
                AppSettingsService.ThemeTitle = OSAppTheme.Dark.ToString().ToUpper();
            }
            else
            {
                Xamarin.Forms.Application.Current.UserAppTheme = OSAppTheme.Light;
                ThemeTitle = OSAppTheme.Light.ToString().ToUpper();
                AppSettingsService.ThemeTitle = OSAppTheme.Light.ToString().ToUpper();
            }

            AppSettingsService.SaveSettings();
            LoadSettings();
        }

        /// <summary>
        /// Private ExecuteNotifiCommand Method 
        /// </summary>
        private void ExecuteNotifiCommand(object objParam)
        {
            var switchObject = objParam as SELSALIOSwitch;
            // The comparison ignores case; a switch showing OFF means the user is turning
            // notifications on, which needs permission first.
            if (switchObject.Title.ToUpper() == "OFF")
            {
                PermissionService.RequestNotificationAccess(async (access) =>
                {
                    // When access is granted the flag is saved as "ON"; otherwise the switch is
                    // tapped back to its previous position.
                    if (access == Shiny.AccessState.Available)
                    {
                        CurrentDevice.NotifyEnable = "ON";
                        AppSettingsService.SaveJsonSettings();
                    }
                    else
                    {
                        await switchObject.Tapped(true, false);
                    }

                    // The reload runs inside the callback, after the permission request completes,
                    // so the page reflects the final flag.
                    LoadSettings();

                }, true);
            }
            else
            {
                // Turning notifications off needs no permission, so the flag is saved and the page
                // is reloaded at once.
                CurrentDevice.NotifyEnable = "OFF";
                AppSettingsService.SaveJsonSettings();
                LoadSettings();
            }
        }
    }
}
