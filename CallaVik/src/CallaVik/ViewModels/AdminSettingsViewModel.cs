/*
 * Backs an admin settings page with three toggles. The properties are copied from
 * AppSettingsService at construction and after a reset. Each switch command writes the toggled
 * Switch's value straight to AppSettingsService and saves, without changing the view model's own
 * properties. Each command is created on first read and reused.
 */
using Xamarin.CommunityToolkit.ObjectModel;
using Xamarin.Forms;
using ZalteVo.Services;

namespace CallaVik.ViewModels
{
    /// <summary>
    /// The service agent's toggles; each one is stored as soon as it changes.
    /// </summary>
    public class AdminSettingsViewModel : ObservableObject
    {
        bool _useMotionSensor;
        bool _useNotifyDebug;
        bool _useLiveAndBluet;
        Command _switch_MotionCommand;
        Command _switch_NotifyDebugCommand;
        Command _switch_LiveAndBlue_Command;
        Command _reset_Button_Command;

        public bool UseMotionSensor { get => _useMotionSensor; set => SetProperty(ref _useMotionSensor, value); }
        public bool UseNotifyDebug { get => _useNotifyDebug; set => SetProperty(ref _useNotifyDebug, value); }
        public bool UseLiveAndBluet { get => _useLiveAndBluet; set => SetProperty(ref _useLiveAndBluet, value); }

        /// <summary>
        /// Each switch command expects the Switch itself as its parameter and reads IsToggled from
        /// it.
        /// </summary>
        public Command Switch_MotionCommand => _switch_MotionCommand ?? (_switch_MotionCommand = new Command(ExecuteSwitch_MotionCommand));

        public Command Switch_NotifyDebugCommand => _switch_NotifyDebugCommand ?? (_switch_NotifyDebugCommand = new Command(ExecuteSwitch_NotifyDebugCommand));

        public Command Switch_LiveAndBlue_Command => _switch_LiveAndBlue_Command ?? (_switch_LiveAndBlue_Command = new Command(ExecuteSwitch_LiveAndBlue_Command));

        public Command Reset_Button_Command => _reset_Button_Command ?? (_reset_Button_Command = new Command(ExecuteReset_Button_Command));

        public AdminSettingsViewModel()
        {
            LoadSettings();
        }

        private void ExecuteSwitch_MotionCommand(object objParam)
        {
            // Saved right away, so the value persists without a separate save step.
            AppSettingsService.UseMotionSensor = (objParam as Switch).IsToggled;
            AppSettingsService.SaveSettings();
        }

        private void ExecuteSwitch_NotifyDebugCommand(object objParam)
        {
            AppSettingsService.UseNotifyDebug = (objParam as Switch).IsToggled;
            AppSettingsService.SaveSettings();
        }

        private void ExecuteSwitch_LiveAndBlue_Command(object objParam)
        {
            AppSettingsService.UseLiveAndBluet = (objParam as Switch).IsToggled;
            AppSettingsService.SaveSettings();
        }

        /// <summary>
        /// Resets the stored settings, reads them back and shows the reset values.
        /// </summary>
        private async void ExecuteReset_Button_Command(object objParam)
        {
            // The order matters: reset the stored data, load it back into AppSettingsService, then
            // copy it into the properties so the toggles show the reset values.
            AppSettingsService.ResetData();
            await AppSettingsService.LoadSettings();
            LoadSettings();
        }

        private void LoadSettings()
        {
            UseMotionSensor = AppSettingsService.UseMotionSensor;
            UseNotifyDebug = AppSettingsService.UseNotifyDebug;
            UseLiveAndBluet = AppSettingsService.UseLiveAndBluet;
        }
    }
}
