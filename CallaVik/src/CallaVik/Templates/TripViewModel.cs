/*
 * Shows a device's total trip and a resettable MerkerTrip distance in the user's unit, and lets
 * the user add distance or zero the MerkerTrip value. The constructor sets the mode flags from the
 * GPS service and then calls LoadSettings. LoadSettings reloads the device and unit and hands off
 * to LoadTripData, which converts both distances into strings on a background task. A static
 * settings-change event and the optional StartWatchData loop both re-run LoadSettings, so the
 * screen picks up values saved elsewhere. Edits are written into CurrentDevice and then persisted
 * through AppSettingsService.
 */
using CallaVik.Interfaces;
using CallaVik.Services;
using Shiny.BluetoothLE;
using ZalteVo.Model;
using ZalteVo.RESX;
using ZalteVo.Services;
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace CallaVik.Templates
{
    public class TripViewModel : TemplateModelBase
    {
        string _modeBtTitle;
        bool _tripOff;
        bool _tripLive;
        bool _tripBluetooth;
        bool _settingsMode;
        string _total;
        string _addValue;
        string _dayTrip;
        Command<object> _resetTapCommand;
        Command<object> _addTapCommand;


        public IGpsService GpsService { get; }
        public IBluetoothService BluetoothService { get; }
        public IBleDelegate BleDelegate { get; }
        public ITripHelper TripHelper { get; }



        public string ModeBtTitle
        {
            get { return _modeBtTitle; }
            set { SetProperty(ref _modeBtTitle, value); }
        }

        public bool TripOff
        {
            get { return _tripOff; }
            set { SetProperty(ref _tripOff, value); }
        }

        public bool TripLive
        {
            get { return _tripLive; }
            set { SetProperty(ref _tripLive, value); }
        }

        public bool TripBluetooth
        {
            get { return _tripBluetooth; }
            set { SetProperty(ref _tripBluetooth, value); }
        }

        public bool SettingsMode
        {
            get { return _settingsMode; }
            set { SetProperty(ref _settingsMode, value); }
        }

        public string Total
        {
            get { return _total; }
            set { SetProperty(ref _total, value); }
        }

        public string AddValue
        {
            get { return _addValue; }
            set { SetProperty(ref _addValue, value); }
        }

        public string MerkerTrip
        {
            get { return _dayTrip; }
            set { SetProperty(ref _dayTrip, value); }
        }


        public DeviceInfoModel CurrentDevice { get; private set; }
        public string CurrentUnit { get; private set; }

        public TripViewModel(IGpsService gpsService, IBluetoothService bluetoothService, IBleDelegate bleDelegate, ITripHelper tripHelper)
        {
            GpsService = gpsService;
            BluetoothService = bluetoothService;
            BleDelegate = bleDelegate;
            TripHelper = tripHelper;

            LoadDataCurrentMode();
            LoadSettings();
            // Re-runs LoadSettings whenever SettingsViewModel raises its static SettingsHasChange
            // event, so unit or device changes on the settings screen show here without reopening
            // the page.
            SettingsViewModel.SettingsHasChange += (sender, e) =>
            {
                LoadSettings();
            };
        }

        public void LoadSettings()
        {
            CurrentDevice = AppSettingsService.GetCurrentDevice();
            CurrentUnit = AppSettingsService.CurrentUnit;

            // Total is first set with the unit as read, before the empty-unit fallback below.
            // LoadTripData sets it again, by then with the fallback unit if one was applied.
            // CurrentUnitText keeps the text from this first conversion.
            Total = TripHelper.GetInUnit(CurrentDevice.CurrentTotalTrip, CurrentUnit, out var currentUnitText).ToString();
            CurrentUnitText = currentUnitText;
            if (string.IsNullOrEmpty(CurrentUnit))
            {
                CurrentUnit = AppResources.SMPHText;
            }
            LoadTripData();
        }

        public void LoadDataCurrentMode()
        {
            var currentMode = GpsService.GetTripMode();

            // Off and Undecided both show the OFF state. BluetoothMode and BluetoothModeOff both
            // show the Bluetooth state with the same title. Only the matching flag is set true; no
            // flag is cleared here.
            switch (currentMode)
            {
                case CallaVik.Enums.TripMode.Off:
                    TripOff = true;
                    ModeBtTitle = "OFF";
                    break;
                case CallaVik.Enums.TripMode.LiveMode:
                    TripLive = true;
                    ModeBtTitle = "Live";
                    break;
                case CallaVik.Enums.TripMode.BluetoothMode:
                    TripBluetooth = true;
                    ModeBtTitle = "Bluet...";
                    break;
                case CallaVik.Enums.TripMode.BluetoothModeOff:
                    TripBluetooth = true;
                    ModeBtTitle = "Bluet...";
                    break;
                case CallaVik.Enums.TripMode.Undecided:
                    TripOff = true;
                    ModeBtTitle = "OFF";
                    break;
                default:
                    break;
            }
        }

        public async void LoadTripData()
        {
            // The gate skips the call while an earlier load is still running, also one started on
            // another thread, so overlapping refreshes from the watch loop don't stack up.
            if (tripLoadingGate.Wait(0))
            {
                IsBusyTripLoading = true;

                // The gate is released only after this task finishes, and IsBusyTripLoading stays
                // true for that whole span.
                await Task.Run(() =>
                {
                    Total = TripHelper.GetInUnit(CurrentDevice.CurrentTotalTrip, CurrentUnit, out var currentUnitText).ToString();

                    // The unit text from this conversion is discarded; CurrentUnitText is set only
                    // in LoadSettings.
                    MerkerTrip = TripHelper.GetInUnit(CurrentDevice.CurrentMerkerTrip, CurrentUnit, out currentUnitText).ToString();
                });

                IsBusyTripLoading = false;
                tripLoadingGate.Release();
            }
        }

        public Command<object> ResetTapCommand => _resetTapCommand ?? (_resetTapCommand = new Command<object>(ExecuteResetTapCommand));
        public Command<object> AddTapCommand => _addTapCommand ?? (_addTapCommand = new Command<object>(ExecuteAddTapCommand));
        public string CurrentUnitText { get; private set; }
        bool StartenDataWatch { get; set; } = false;

        public bool IsBusyTripLoading { get; private set; }
        /// <summary>
        /// Capacity of one, so at most one LoadTripData run holds it at a time.
        /// </summary>
        readonly SemaphoreSlim tripLoadingGate = new SemaphoreSlim(1, 1);

        async void ExecuteAddTapCommand(object obj)
        {
            var answer = await DisplayPromptAsync();

            // A dot becomes a comma and the text is parsed with German culture, so both "12.5" and
            // "12,5" give 12.5. A cancelled prompt returns null, which fails TryParse and lands in
            // the else branch.
            if (double.TryParse(answer?.Replace('.', ','), NumberStyles.Any, new CultureInfo("de"), out var number))
            {
                // The number is taken as being in CurrentUnit and converted with
                // TripHelper.GetInMeter before it is added. The shown Total changes on the next
                // LoadSettings.
                CurrentDevice.CurrentTotalTrip += TripHelper.GetInMeter(number, CurrentUnit);
                AppSettingsService.SaveJsonSettings();
            }
            else
            {
                // Cancel ends silently. Any other unparseable text shows an error and calls this
                // method again to reopen the prompt, until the user gives valid input or cancels.
                if (answer != null)
                {
                    await Application.Current.MainPage.DisplayAlert(AppResources.TAddTripErrorTitle, AppResources.TAddTripErrorText, "OK");
                    ExecuteAddTapCommand(null);
                }
            }
        }

        async Task<string> DisplayPromptAsync()
        {
            // "await" is a sentinel meaning no answer yet. The Android prompt or the callbacks
            // below replace it with the entered text, or with null on cancel.
            string answer = "await";

            if (Device.RuntimePlatform == "Android")
            {
                var input = await Application.Current.MainPage.DisplayPromptAsync(AppResources.TAddTripTitle, AppResources.TAddTripText.Replace("(@@@@)", CurrentUnitText), "OK", "Cancel", keyboard: Xamarin.Forms.Keyboard.Telephone);
                answer = input;
            }
            else
            {
                // On other platforms, a platform IDisplayPrompt implementation shows the prompt.
                // It reports back through the first callback with the text, or through the second
                // on cancel.
                DependencyService.Get<CallaVik.Interfaces.IDisplayPrompt>().DisplayPrompt(
                    AppResources.TAddTripTitle,
                    AppResources.TAddTripText.Replace("(@@@@)", CurrentUnitText),
                    Xamarin.Forms.Keyboard.Numeric,
                    (content) =>
                    {
                        answer = content;
                    },
                    () =>
                    {
                        answer = null;
                    }
                    );
            }

            // Spins on a thread-pool task until answer leaves the sentinel value, so the caller
            // resumes only after a callback has fired. On Android the value is already set, so the
            // loop ends at once.
            await Task.Run(() =>
            {
                do
                {
                }
                while (answer == "await");

                return;
            });

            return answer;
        }

        /// <summary>
        /// Only the MerkerTrip counter is zeroed; the total trip is left unchanged.
        /// </summary>
        void ExecuteResetTapCommand(object state)
        {
            CurrentDevice.CurrentMerkerTrip = 0;
            AppSettingsService.SaveJsonSettings();
        }



        /// <summary>
        /// Each pass reloads settings and trip data, then waits 2000 ms. The loop runs on a
        /// background task until StopWatchData clears the flag.
        /// </summary>
        public void StartWatchData()
        {
            StartenDataWatch = true;

            Task.Run(async () =>
            {
                while (StartenDataWatch)
                {
                    LoadSettings();

                    await Task.Delay(2000);
                }
            });
        }

        /// <summary>
        /// The loop checks the flag only after its current 2000 ms delay, so stopping takes effect
        /// within about two seconds.
        /// </summary>
        public void StopWatchData()
        {
            StartenDataWatch = false;
        }
    }
}
