/*
 * Drives six mode switches (slot 0 as OFF, slots 1 to 5) from mode data held by the Bluetooth
 * service, and sends a mode command when a switch is tapped. A tap records the chosen slot, marks
 * it as loading, locks the view and starts a one-shot timer. When the service reports a changed
 * mode whose index matches the tapped slot, the timer is stopped and that mode becomes the only
 * active one. If the timer fires first without a match, the slot shows "Error". Either way,
 * loading flags and the lock are cleared afterwards, after a two-second delay unless forced.
 */
using System;
using System.Linq;
using CallaVik.Controls;
using CallaVik.Services;
using ZalteVo.Model;
using Xamarin.Forms;
using System.Threading;
using System.Threading.Tasks;

namespace CallaVik.Templates
{
    public class ModeViewModel : TemplateModelBase
    {
        /// <summary>
        /// Created on first read of SELSALIOSwitchToggled and reused after that.
        /// </summary>
        Command _selsaLioSwitchToggled;

        string _titleM1, _titleM2, _titleM3, _titleM4, _titleM5, _titleM0;
        bool _visiM1, _visiM2, _visiM3, _visiM4, _visiM5, _visiM0;
        bool _loadingM1, _loadingM2, _loadingM3, _loadingM4, _loadingM5, _loadingM0;
        /// <summary>
        /// Taken from slot 0's CommandIndex, and used as the last digit of the command sent when
        /// OFF is chosen or a switch is turned off.
        /// </summary>
        int FreeCommandIndex { get; set; }
        private bool _isLoading;
        private bool _isLocked;

        /// <summary>
        /// Stays null until the first tap creates it; later taps reschedule the same timer.
        /// </summary>
        private Timer CallBackTimer { get; set; }
        /// <summary>
        /// Static, so subscribers get each tapped slot index without holding the view model
        /// instance.
        /// </summary>
        public static event EventHandler<int> SwitchButtonClicked;

        public IBluetoothService BluetoothService { get; }

        public string TitleM1 { get => _titleM1; set => SetProperty(ref _titleM1, value); }
        public string TitleM2 { get => _titleM2; set => SetProperty(ref _titleM2, value); }
        public string TitleM3 { get => _titleM3; set => SetProperty(ref _titleM3, value); }
        public string TitleM4 { get => _titleM4; set => SetProperty(ref _titleM4, value); }
        public string TitleM5 { get => _titleM5; set => SetProperty(ref _titleM5, value); }

        public string TitleM0 { get => _titleM0; set => SetProperty(ref _titleM0, value); }

        public bool VisiM1 { get => _visiM1; set => SetProperty(ref _visiM1, value); }
        public bool VisiM2 { get => _visiM2; set => SetProperty(ref _visiM2, value); }
        public bool VisiM3 { get => _visiM3; set => SetProperty(ref _visiM3, value); }
        public bool VisiM4 { get => _visiM4; set => SetProperty(ref _visiM4, value); }
        public bool VisiM5 { get => _visiM5; set => SetProperty(ref _visiM5, value); }

        public bool VisiM0 { get => _visiM0; set => SetProperty(ref _visiM0, value); }


        public bool LoadingM1 { get => _loadingM1; set => SetProperty(ref _loadingM1, value); }
        public bool LoadingM2 { get => _loadingM2; set => SetProperty(ref _loadingM2, value); }
        public bool LoadingM3 { get => _loadingM3; set => SetProperty(ref _loadingM3, value); }
        public bool LoadingM4 { get => _loadingM4; set => SetProperty(ref _loadingM4, value); }
        public bool LoadingM5 { get => _loadingM5; set => SetProperty(ref _loadingM5, value); }

        public bool LoadingM0 { get => _loadingM0; set => SetProperty(ref _loadingM0, value); }

        public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }
        public bool IsLocked { get => _isLocked; set => SetProperty(ref _isLocked, value); }

        /// <summary>
        /// Both start at 999, outside the slot range 0 to 5; each tap resets ModelCallbackIndex to
        /// 999 so only a report that arrives after the tap can match.
        /// </summary>
        public int LastClickedModelIndex { get; set; } = 999;
        public int ModelCallbackIndex { get; set; } = 999;

        /// <summary>
        /// Starts loading and locked; FinishLoad lifts both, and ResetLoading also clears the lock
        /// after a tap.
        /// </summary>
        public ModeViewModel(IBluetoothService bluetoothService)
        {
            IsLoading = true;
            IsLocked = true;
            BluetoothService = bluetoothService;

            // Each changed-mode report from the service goes through the path that can confirm a
            // pending tap.
            BluetoothService.ModeInfoHasBinChanged += (s, e) => {
                LoadCurrentModis(e);
            };

            BluetoothService.ModeInfoLoadComplete += FinishLoad;

            // Fills titles and visibility from whatever the service already holds at construction
            // time.
            LoadCurrentModis();
        }

        /// <summary>
        /// Acts only when the sending service reports NewDevice; the view reloads and stops showing
        /// loading, but stays locked for two more seconds.
        /// </summary>
        private async void FinishLoad(object sender, object e)
        {
            if ((sender as BluetoothService).NewDevice)
            {
                LoadCurrentModis();
                IsLoading = false;
                await Task.Delay(2000);
                IsLocked = false;
            }

        }


        /// <summary>
        /// Get and apply current Modi-Infos from BluetoothService and set UI
        /// </summary>
        /// <param name="modeInfoModel"></param>
        private void LoadCurrentModis(ModeInfoModel modeInfoModel = null)
        {

            // Without a model, every slot is first hidden, then each model in the service list
            // sets its own slot, so slots with no model stay hidden.
            if(modeInfoModel == null)
            {
                VisiM0 = false;
                VisiM1 = false;
                VisiM2 = false;
                VisiM3 = false;
                VisiM4 = false;
                VisiM5 = false;
                BluetoothService.ModeInfoModels.ForEach(mode => {
                    RefreshModeUI(mode, false);
                });
                return;
            }

            // Recorded before the comparison, so TimerCallback can tell whether the tapped slot
            // has already answered.
            ModelCallbackIndex = modeInfoModel.Index;

            // Erfolgsfall
            if (ModelCallbackIndex == LastClickedModelIndex)
            {
                // Stops the pending timeout so that a confirmed tap never shows the error state.
                CallBackTimer.Change(Timeout.Infinite, Timeout.Infinite);
                // Aktiv muss "true" gesetzt werden
                BluetoothService.ModeInfoModels.ForEach(m => m.Aktiv = false);

                // Marks the matching entry in the service list as active as well as the reported
                // model.
                ModeInfoModel trueModi = BluetoothService.ModeInfoModels.Find(m => m.Index == modeInfoModel.Index);
                if (trueModi != null)
                {
                    trueModi.Aktiv = true;
                }

                modeInfoModel.Aktiv = true;

                // Clears loading and the lock after the usual two-second delay.
                ResetLoading();
            }

            // Runs for every report, matched or not, so titles and visibility follow the device
            // even without a tap.
            RefreshModeUI(modeInfoModel, false);
        }

        /// <summary>
        /// Indexes outside 0 to 5 fall to the default case and change nothing.
        /// </summary>
        private void RefreshModeUI(ModeInfoModel mode, bool setError = false)
        {
            switch (mode.Index)
            {
                default:
                    break;
                case 0:
                    // Slot 0 shows the title "99%" as "OFF"; any other title is shown as it is.
                    TitleM0 = mode.Title == "99%" ? "OFF" : mode.Title;
                    VisiM0 = mode.Visible;
                    // An error refresh leaves FreeCommandIndex unchanged, so a later OFF command
                    // still uses the last real value.
                    if (!setError) { FreeCommandIndex = mode.CommandIndex; }
                    break;
                case 1:
                    TitleM1 = mode.Title;
                    VisiM1 = mode.Visible;
                    break;
                case 2:
                    TitleM2 = mode.Title;
                    VisiM2 = mode.Visible;
                    break;
                case 3:
                    TitleM3 = mode.Title;
                    VisiM3 = mode.Visible;
                    break;
                case 4:
                    TitleM4 = mode.Title;
                    VisiM4 = mode.Visible;
                    break;
                case 5:
                    TitleM5 = mode.Title;
                    VisiM5 = mode.Visible;
                    break;
            }
        }

        /// <summary>
        /// Does nothing until a switch has been tapped.
        /// </summary>
        private void SelectErrorColor()
        {
            if (LastClickedSwitchObject is null)
            {
                return;
            }
            // Builds a model for the tapped slot titled "Error" and applies it as an error
            // refresh.
            RefreshModeUI(new ModeInfoModel(LastClickedModelIndex, LastClickedModelIndex, "Error", false, true, false), true);
            // Called from the timer thread, so the switch call and the forced reset are posted to
            // the UI thread.
            Device.BeginInvokeOnMainThread(async () =>
            {
                await LastClickedSwitchObject.Tapped(true, false);
                ResetLoading(true);
            });
        }
        public Command SELSALIOSwitchToggled => _selsaLioSwitchToggled ??
            (_selsaLioSwitchToggled = new Command(ExecuteSELSALIOSwitchToggled));

        public SELSALIOSwitch LastClickedSwitchObject { get; private set; }

        /// <summary>
        /// Locks the view at once; ResetLoading later clears the lock again.
        /// </summary>
        private void ExecuteSELSALIOSwitchToggled(object clickedSwitchObj)
        {
            SELSALIOSwitch clickedSwitch = clickedSwitchObj as SELSALIOSwitch;


            IsLocked = true;
            LastClickedSwitchObject = clickedSwitch;
            // CurrentState decides the command: if it is set, IconText selects the slot, and if
            // not, the OFF command is sent. For example, "M3" sends "003" and sets
            // LastClickedModelIndex to 3.
            if (clickedSwitch.CurrentState)
            {
                switch (clickedSwitch.IconText)
                {
                    default:
                        break;
                    case "OFF":
                        // Hier einen Wert vom aktuell aktiven Modi holen, damit der sein (nich ausgeblendeter) Wert übernommen werden kann
                        BluetoothService.SendCommand("00" + FreeCommandIndex, null, null, (result) => Console.WriteLine(result));
                        // With FreeCommandIndex 4, the command sent is "004" and slot 0 is the one
                        // waiting for a reply.
                        ModelCallbackIndex = 999;
                        LastClickedModelIndex = 0;
                        LoadingM0 = true;
                        break;
                    case "M1":
                        BluetoothService.SendCommand("001", null, null, (result) => Console.WriteLine(result));
                        ModelCallbackIndex = 999;
                        LastClickedModelIndex = 1;
                        LoadingM1 = true;
                        break;
                    case "M2":
                        BluetoothService.SendCommand("002", null, null, (result) => Console.WriteLine(result));
                        ModelCallbackIndex = 999;
                        LastClickedModelIndex = 2;
                        LoadingM2 = true;
                        break;
                    case "M3":
                        BluetoothService.SendCommand("003", null, null, (result) => Console.WriteLine(result));
                        ModelCallbackIndex = 999;
                        LastClickedModelIndex = 3;
                        LoadingM3 = true;
                        break;
                    case "M4":
                        BluetoothService.SendCommand("004", null, null, (result) => Console.WriteLine(result));
                        ModelCallbackIndex = 999;
                        LastClickedModelIndex = 4;
                        LoadingM4 = true;
                        break;
                    case "M5":
                        BluetoothService.SendCommand("005", null, null, (result) => Console.WriteLine(result));
                        ModelCallbackIndex = 999;
                        LastClickedModelIndex = 5;
                        LoadingM5 = true;
                        break;
                }
            }
            else
            {
                // Turning a switch off sends the same command as choosing OFF.
                BluetoothService.SendCommand("00" + FreeCommandIndex, null, null, (result) => Console.WriteLine(result));
                ModelCallbackIndex = 999;
                LastClickedModelIndex = 0;
                LoadingM0 = true;
            }

            //Button wurde Geklickt, also erwartet man jetzt eine Rückmeldung
            if(CallBackTimer == null)
            {
                // The first tap waits 2000 ms; a period of -1 means the timer fires only once.
                CallBackTimer = new Timer(TimerCallback, null, 2000, -1);
            }
            else
            {
                // Later taps restart the same timer with a 3000 ms wait, which also replaces any
                // wait still pending.
                CallBackTimer.Change(3000, -1);
            }

            // Raised after the command is sent and the timer is armed, with the index of the slot
            // that was tapped.
            SwitchButtonClicked?.Invoke(this, LastClickedModelIndex);
        }

        /// <summary>
        /// Runs on a timer thread once the wait ends without being cancelled by a matching report.
        /// </summary>
        private void TimerCallback(object state)
        {
            // No report for the tapped slot arrived in time, so that slot is shown as an error.
            if(ModelCallbackIndex != LastClickedModelIndex)
            {
                SelectErrorColor();
            }

            // Runs even after an error; the error path has already queued its own forced reset.
            ResetLoading();
        }

        /// <summary>
        /// Runs on a background task; force skips the two-second delay so the error path releases
        /// the view at once.
        /// </summary>
        private void ResetLoading(bool force = false)
        {
            Task.Run(async () =>
            {
                // The delay keeps the loading indicators visible briefly after a confirmed change.
                if (!force) { await Task.Delay(2000); }
                LoadingM0 = false;
                LoadingM1 = false;
                LoadingM2 = false;
                LoadingM3 = false;
                LoadingM4 = false;
                LoadingM5 = false;
                IsLocked = false;
            });
        }
    }
}
