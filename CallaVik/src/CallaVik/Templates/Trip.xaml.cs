/*
 * A view for choosing the trip mode (Bluetooth, live or off) with radio buttons, plus a settings
 * grid toggled on the bound TripViewModel. Each checked handler asks the permission service for
 * GPS access and then starts the GPS service's listener in the chosen mode. When the listener
 * reports success, the handler records its button in LastRadioButton, leaves settings mode and
 * reloads the view model's data for the current mode. When access is denied or the listener fails,
 * CheckLastRadioButton re-checks the last recorded button to roll the selection back. RefreshUI
 * seeds LastRadioButton on first use, so a fallback exists before any change succeeds.
 */
using ZalteVo.RESX;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System;
using CallaVik.Enums;
using Shiny;
using System.Reactive.Linq;
using Shiny.Notifications;
using Shiny.Locations;
using Shiny.BluetoothLE;
using ZalteVo.Services;

namespace CallaVik.Templates
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Trip : ContentView
    {
        public IPermissionService PermissionService { get; }
        public INotificationManager NotificationManager { get; }

        /// <summary>
        /// The button whose mode change last completed, used as the rollback target. It stays null
        /// until RefreshUI or a failed change seeds it from the current checks.
        /// </summary>
        public RadioButton LastRadioButton { get; set; }

        public Trip()
        {
            InitializeComponent();
            PermissionService = ShinyHost.Resolve<IPermissionService>();
            NotificationManager = ShinyHost.Resolve<INotificationManager>();
        }

        public void RefreshUI()
        {
            // The reload and the seeding both read bound data and radio buttons, so they are
            // queued to the main thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                (BindingContext as TripViewModel).LoadDataCurrentMode();

                if (LastRadioButton == null)
                {
                    CheckLastRadioButton(true);
                }
            });

        }

        void Enable_Tap(object sender, bool e)
        {
            SwitchSettingsGrid();
        }

        void TapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            SwitchSettingsGrid();
        }

        /// <summary>
        /// Both tap handlers end here. BindingContext must be a TripViewModel, or the cast yields
        /// null and the property access throws.
        /// </summary>
        private void SwitchSettingsGrid()
        {
            (BindingContext as TripViewModel).SettingsMode = !(BindingContext as TripViewModel).SettingsMode;
        }

        private void TripBluetooth_CheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            // CheckedChanged also fires when a button is unchecked, so only the newly checked
            // button acts, and only while the view is shown and bound.
            if (!e.Value || !IsVisible || BindingContext == null)
                return;

            var tripViewModel = BindingContext as TripViewModel;

            // Bluetooth mode needs a device whose status is Connected. Without one the user is
            // alerted and the previous button is restored before GPS is touched.
            if (tripViewModel.BluetoothService.CurrentDevice == null || tripViewModel.BluetoothService.CurrentDevice.Status != ConnectionState.Connected)
            {
                Application.Current.MainPage?.DisplayAlert(AppResources.TModeTitle, AppResources.TMode, "OK");
                CheckLastRadioButton(true);
                return;
            }

            PermissionService.RequestGPSAccess((access) =>
            {
                if (access == AccessState.Available)
                {
                    tripViewModel.GpsService.StartGpsListener(TripMode.BluetoothMode, (finish) =>
                    {
                        if (finish)
                        {
                            // The button is recorded only after the listener succeeds, so
                            // LastRadioButton always names a mode that actually started.
                            LastRadioButton = sender as RadioButton;
                            tripViewModel.SettingsMode = false;
                            tripViewModel.LoadDataCurrentMode();
                            // Once the mode switch succeeds, the already connected device is
                            // passed to the BLE delegate's OnConnected.
                            tripViewModel.BleDelegate.OnConnected(tripViewModel.BluetoothService.CurrentDevice);
                        }
                        else
                            CheckLastRadioButton(true);
                    });
                }
                else
                    CheckLastRadioButton(true);
            }, null, true, false, true);
        }

        private void TripLive_CheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            if (!e.Value || !IsVisible || BindingContext == null)
                return;

            var tripViewModel = BindingContext as TripViewModel;

            PermissionService.RequestGPSAccess((access) =>
            {
                if (access == AccessState.Available)
                {
                    tripViewModel.GpsService.StartGpsListener(TripMode.LiveMode, (finish) =>
                    {
                        if (finish)
                        {
                            LastRadioButton = sender as RadioButton;
                            tripViewModel.SettingsMode = false;
                            tripViewModel.LoadDataCurrentMode();
                        }
                        else
                            CheckLastRadioButton(true);
                    });
                }
                else
                    CheckLastRadioButton(true);
            }, null, true, true, true);
        }

        private void TripOff_CheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            if (!e.Value || !IsVisible || BindingContext == null)
                return;

            var tripViewModel = BindingContext as TripViewModel;

            // Turning off starts the listener only when Bluetooth or live mode is active. From Off
            // or Undecided nothing runs and LastRadioButton is left unchanged.
            if (tripViewModel.GpsService.GetTripMode() != TripMode.Off && tripViewModel.GpsService.GetTripMode() != TripMode.Undecided)
            {
                PermissionService.RequestGPSAccess((access) =>
                {
                    if (access == AccessState.Available)
                    {
                        tripViewModel.GpsService.StartGpsListener(TripMode.Off, (finish) =>
                        {
                            if (finish)
                            {
                                LastRadioButton = sender as RadioButton;
                                tripViewModel.SettingsMode = false;
                                tripViewModel.LoadDataCurrentMode();
                            }
                            else
                                CheckLastRadioButton(true);
                        });
                    }
                    else
                        CheckLastRadioButton(true);
                }, GpsRequest.Realtime(false), true, false, false);
            }
        }

        /// <summary>
        /// When nothing is recorded yet, this only records the checked button (live first, then
        /// Bluetooth, else off) and changes no check state. Otherwise it sets the recorded button's
        /// IsChecked; for example, a live choice with GPS denied re-checks the previously recorded
        /// off button.
        /// </summary>
        void CheckLastRadioButton(bool isChecked)
        {
            if (LastRadioButton == null)
            {
                if (liveRadioBt.IsChecked)
                    LastRadioButton = liveRadioBt;
                else if (bluetoothRadioBt.IsChecked)
                    LastRadioButton = bluetoothRadioBt;
                else
                    LastRadioButton = offRadioBt;
            }
            else
                LastRadioButton.IsChecked = isChecked;
        }
    }
}
