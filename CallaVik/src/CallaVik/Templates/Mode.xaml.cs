/*
 * Keeps a record of which of six mode switches, SwitchM0 to SwitchM5, is current, and updates it
 * from two sources: a button click reported by the view model, and the mode list loaded by the
 * Bluetooth service. When the binding context changes, the view takes the ModeViewModel and
 * subscribes to both events. A click runs SwitchButton with the clicked index, and a completed
 * load runs LoadSettings on the main thread. Both paths first call Tapped with one argument on the
 * switch in CurrentSwitch. Then they call Tapped(true, true) on the chosen switch and store it in
 * CurrentSwitch, the only state the two paths share.
 */
using CallaVik.Controls;
using ZalteVo.Model;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CallaVik.Templates
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Mode : ContentView
    {
        #region ModeViewModel
        public ModeViewModel ModeViewModel { get; set; }
        #endregion
        #region SELSALIOSwitch CurrentSwitch
        /// <summary>
        /// Null until the first click or load. Both handlers read it to tap the previous switch
        /// before they choose a new one.
        /// </summary>
        public SELSALIOSwitch CurrentSwitch { get; set; }
        #endregion
        #region Construct
        public Mode()
        {
            InitializeComponent();
            #region BindingContextChanged
            BindingContextChanged += (s, e) =>
            {
                // If the context is of another type, the cast throws. If the context is null,
                // ModeViewModel becomes null and the next line throws.
                ModeViewModel = (ModeViewModel)BindingContext;
                // Removing each handler before adding it keeps a single subscription when the same
                // view model is set again.
                ModeViewModel.SwitchButtonClicked -= ModeViewModel_SwitchButtonClicked;
                ModeViewModel.BluetoothService.ModeInfoLoadComplete -= BluetoothService_ModeInfoLoadComplete;
                ModeViewModel.SwitchButtonClicked += ModeViewModel_SwitchButtonClicked;
                ModeViewModel.BluetoothService.ModeInfoLoadComplete += BluetoothService_ModeInfoLoadComplete;
            };
            #endregion
        }
        #endregion
        #region ModeViewModel_SwitchButtonClicked
        /// <summary>
        /// SwitchButton catches every Exception, so nothing thrown inside it reaches this async
        /// void handler.
        /// </summary>
        async void ModeViewModel_SwitchButtonClicked(object sender, int index) => await SwitchButton(index);
        #endregion
        #region BluetoothService_ModeInfoLoadComplete
        /// <summary>
        /// The list argument is ignored, because LoadSettings reads the service's ModeInfoModels.
        /// The work is sent to the main thread because it taps UI controls.
        /// </summary>
        void BluetoothService_ModeInfoLoadComplete(object sender, List<ModeInfoModel> e)
            => Device.BeginInvokeOnMainThread(async () => await LoadSettings());
        #endregion
        #region LoadSettings
        public async Task LoadSettings()
        {
            // With no loaded modes, or with the view hidden, nothing is tapped and CurrentSwitch
            // stays as it was.
            if (ModeViewModel.BluetoothService.ModeInfoModels.Count != 0 && IsVisible)
            {
                foreach (var mode in ModeViewModel.BluetoothService.ModeInfoModels)
                {
                    // Each active mode is applied in list order, so when several are active, the
                    // last one processed ends up in CurrentSwitch.
                    if (mode.Aktiv)
                    {
                        // Switches are matched by Title, not by reference. If the current switch's
                        // title equals the active mode's title, it is not tapped before the switch
                        // for that index is tapped.
                        if (CurrentSwitch != null && mode.Title != CurrentSwitch.Title)
                            await CurrentSwitch.Tapped(true);
                        // An Index outside 0–5 matches no case, so CurrentSwitch is kept even
                        // though it may already have been tapped above.
                        switch (mode.Index)
                        {
                            case 0:
                                await SwitchM0.Tapped(true, true);
                                CurrentSwitch = SwitchM0;
                                break;
                            case 1:
                                await SwitchM1.Tapped(true, true);
                                CurrentSwitch = SwitchM1;
                                break;
                            case 2:
                                await SwitchM2.Tapped(true, true);
                                CurrentSwitch = SwitchM2;
                                break;
                            case 3:
                                await SwitchM3.Tapped(true, true);
                                CurrentSwitch = SwitchM3;
                                break;
                            case 4:
                                await SwitchM4.Tapped(true, true);
                                CurrentSwitch = SwitchM4;
                                break;
                            case 5:
                                await SwitchM5.Tapped(true, true);
                                CurrentSwitch = SwitchM5;
                                break;
                        }
                    }
                }
            }
        }
        #endregion
        #region SwitchButton
        async Task SwitchButton(int index)
        {
            try
            {
                // When no switch reports CurrentState, the clicked index is ignored and SwitchM0
                // is chosen instead.
                if ((!SwitchM0.CurrentState && !SwitchM1.CurrentState && !SwitchM2.CurrentState && !SwitchM3.CurrentState
                    && !SwitchM4.CurrentState && !SwitchM5.CurrentState))
                {
                    // This call is not awaited, so it may still be running when SwitchM0 is
                    // tapped.
                    CurrentSwitch?.Tapped(true);
                    await SwitchM0.Tapped(true, true);
                    CurrentSwitch = SwitchM0;
                    return;
                }
                if (CurrentSwitch != null)
                {
                    // The previous switch is left alone only when it is SwitchM0 and M1–M5 are all
                    // off. For example, with CurrentSwitch = SwitchM0 and only M0 on, index 3 taps
                    // M3 alone.
                    if (CurrentSwitch != SwitchM0 || SwitchM1.CurrentState || SwitchM2.CurrentState || SwitchM3.CurrentState
                        || SwitchM4.CurrentState || SwitchM5.CurrentState)
                        await CurrentSwitch.Tapped(true);
                }
                // An index outside 0–5 taps nothing new and leaves CurrentSwitch pointing at the
                // switch that was just tapped.
                switch (index)
                {
                    case 0:
                        await SwitchM0.Tapped(true, true);
                        CurrentSwitch = SwitchM0;
                        break;
                    case 1:
                        await SwitchM1.Tapped(true, true);
                        CurrentSwitch = SwitchM1;
                        break;
                    case 2:
                        await SwitchM2.Tapped(true, true);
                        CurrentSwitch = SwitchM2;
                        break;
                    case 3:
                        await SwitchM3.Tapped(true, true);
                        CurrentSwitch = SwitchM3;
                        break;
                    case 4:
                        await SwitchM4.Tapped(true, true);
                        CurrentSwitch = SwitchM4;
                        break;
                    case 5:
                        await SwitchM5.Tapped(true, true);
                        CurrentSwitch = SwitchM5;
                        break;
                }
            }
            catch (Exception) { }
        }
        #endregion
    }
}
