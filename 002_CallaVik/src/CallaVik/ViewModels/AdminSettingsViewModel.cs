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

        public Command Switch_MotionCommand => _switch_MotionCommand ??= new Command<Switch>(s =>
        {
            AppSettingsService.UseMotionSensor = s.IsToggled;
            AppSettingsService.SaveSettings();
        });

        public Command Switch_NotifyDebugCommand => _switch_NotifyDebugCommand ??= new Command<Switch>(s =>
        {
            AppSettingsService.UseNotifyDebug = s.IsToggled;
            AppSettingsService.SaveSettings();
        });

        public Command Switch_LiveAndBlue_Command => _switch_LiveAndBlue_Command ??= new Command<Switch>(s =>
        {
            AppSettingsService.UseLiveAndBluet = s.IsToggled;
            AppSettingsService.SaveSettings();
        });

        /// <summary>
        /// Resets the stored settings, reads them back and shows the reset values.
        /// </summary>
        public Command Reset_Button_Command => _reset_Button_Command ??= new Command(async () =>
        {
            AppSettingsService.ResetData();
            await AppSettingsService.LoadSettings();
            LoadSettings();
        });

        public AdminSettingsViewModel()
        {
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
