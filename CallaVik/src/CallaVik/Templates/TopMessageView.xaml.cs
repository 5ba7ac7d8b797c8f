/*
 * Shows a top-of-screen banner for status messages raised by BluetoothService, sliding it in on
 * each message and out again when a "ConnectingFinish" message arrives or a countdown ends. A
 * message may start a countdown: a Threading.Timer ticks once a second and lowers CurrentSeconds,
 * and the remaining time is shown in MessageTimeOut. The message handler and the timer callback
 * share CurrentSeconds, TimerOutTimer and the service captured from the event sender, and both
 * post their UI work to the main thread.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using CallaVik.Services;
using Xamarin.Essentials;
using CallaVik.ViewModels;

using System.Resources;

namespace CallaVik.Templates
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TopMessageView : ContentView
    {
        /// <summary>
        /// Created on the first countdown message and reused afterwards; Change(-1, -1) pauses it
        /// instead of disposing it.
        /// </summary>
        public Timer TimerOutTimer { get; private set; }
        public double CurrentSeconds { get; private set; }
        /// <summary>
        /// Countdown length in seconds, used when a "Count" message carries no parsable number.
        /// </summary>
        public const double TimeOut = 60;
        BluetoothService _bluetoothService;

        public TopMessageView()
        {
            InitializeComponent();
            BindingContext = this;
            BluetoothService.ShowMessageOnTop += BluetoothService_MessageHasChanged;

        }
        void BluetoothService_MessageHasChanged(object sender, string[] message)
        {
            try
            {
                // The sender is stored so that the countdown can later check its device and reset
                // it.
                if (sender.GetType() == typeof(BluetoothService))
                {
                    _bluetoothService = sender as BluetoothService;
                }
                Device.BeginInvokeOnMainThread(async () =>
                {
                    MessageTimeOut.IsVisible = false;
                    if (message[0] == "ConnectingFinish")
                    {
                        await AnimateClose();
                        return;
                    }

                    titleText.Text = message[0];
                    // message[1] is read for every message other than "ConnectingFinish", so the
                    // array needs at least two entries.
                    if (!string.IsNullOrEmpty(message[1]))
                    {
                        infoText.Text = message[1];
                        infoText.IsVisible = true;
                    }
                    else
                    {
                        infoText.IsVisible = false;

                    }
                    // For example, {"Connecting", "", "Count", "30"} shows "30 sec", and the first
                    // tick comes one second later, showing "29 sec". A non-numeric fourth entry
                    // falls back to 60.
                    if (message.Length > 3 && message[2] == "Count")
                    {
                        CurrentSeconds = TimeOut;
                        if (double.TryParse(message[3], out double messageSeconds))
                        {
                            CurrentSeconds = messageSeconds;
                        }
                        MessageTimeOut.Text = CurrentSeconds + " sec";
                        MessageTimeOut.IsVisible = true;

                        if (TimerOutTimer == null)
                        {
                            TimerOutTimer = new Timer(ConnectionTimeOut, null,
                              TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
                        }
                        else
                        {
                            TimerOutTimer.Change(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
                        }
                    }
                    else
                    {
                        // Without a countdown, a running timer is paused so that old ticks stop
                        // updating the label.
                        if (TimerOutTimer != null)
                        {
                            TimerOutTimer.Change(-1, -1);
                            MessageTimeOut.Text = string.Empty;
                        }
                    }
                    IsVisible = true;
                    // Slides the banner back to x = 0 after AnimateClose has moved it out to 400.
                    await this.TranslateTo(0, TranslationY, 250);

                });
            }
            catch (Exception)
            {

            }
        }
        async Task AnimateClose()
        {
            await this.TranslateTo(400, TranslationY, 250);
            IsVisible = false;
            TimerOutTimer?.Change(-1, -1);
        }
        void ConnectionTimeOut(object param)
        {
            // The timer calls back on a thread-pool thread, so label updates are posted to the
            // main thread.
            Device.BeginInvokeOnMainThread(async () =>
            {
                CurrentSeconds--;
                MessageTimeOut.Text = CurrentSeconds + " sec";

                // At zero, the timer stops, and the service's characteristic is reset only if the
                // device is still disconnected or connecting.
                if (CurrentSeconds == 0)
                {
                    TimerOutTimer.Change(-1, -1);
                    if (_bluetoothService.CurrentDevice?.Status == Shiny.BluetoothLE.ConnectionState.Disconnected ||
                        _bluetoothService.CurrentDevice?.Status == Shiny.BluetoothLE.ConnectionState.Connecting)
                    {
                        _bluetoothService.ResetCharacteristic();
                    }
                    await AnimateClose();
                }
            });
        }
    }
}
