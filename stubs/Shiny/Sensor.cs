// Stand-in for the BLE devices near the phone: two speed sensors advertising "U8431BEF" and one other
// device. A sensor has one characteristic (write without response, read, notify) and answers commands
// with ASCII entries, one per notification:
//   mode entry "$<index>$<level>%SON" (modes 0..5, mode 0 at level 99), reserve entry "$<index>$RESERVE"
//   (slots 6..9). "#1231*910": all ten entries; "#1231*911": the current mode's entry;
//   "#1231*00<n>" (n = 0..5): switch to mode n and send its entry; anything else: no reply.
// A sensor starts in mode 0. Notify subscriptions end when the connection ends.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Shiny.BluetoothLE
{
    internal static class Sensor
    {
        // Fixed ids, so a saved sensor is found again after the process restarts.
        public static IReadOnlyList<Peripheral> CreateAdapterPeripherals(Func<IBleDelegate> bleDelegate)
            => new List<Peripheral>
            {
                new Peripheral("6f1c2a40-3b7e-4c55-9d21-0a8e5b7c1001", "U8431BEF", bleDelegate, true),
                new Peripheral("0b9d4e12-77a3-4f0e-8c6b-2d5f9e3a2002", "Headset", bleDelegate, false),
                new Peripheral("a3e85c77-1d24-4b9a-b0f3-6c7d8e9f3003", "U8431BEF", bleDelegate, true)
            };
    }

    internal class Peripheral : IPeripheral
    {
        private readonly object gate = new object();
        private readonly Func<IBleDelegate> bleDelegate;
        private readonly BehaviorSubject<ConnectionState> status =
            new BehaviorSubject<ConnectionState>(ConnectionState.Disconnected);
        private readonly SensorCharacteristic characteristic;
        private int connectAttempt;

        public Peripheral(string uuid, string name, Func<IBleDelegate> bleDelegate, bool isSensor)
        {
            Uuid = uuid;
            Name = name;
            this.bleDelegate = bleDelegate;
            characteristic = isSensor ? new SensorCharacteristic(this) : null;
        }

        public string Uuid { get; }
        public string Name { get; }
        public ConnectionState Status => status.Value;

        // Connecting, then Connected after about 300 ms; then the BLE delegate is told.
        public void Connect(ConnectionConfig config = null)
        {
            // The config, with AutoConnect and the Android priority, is ignored; Shiny passes
            // these to the platform's connect call.
            int attempt;
            lock (gate)
            {
                if (Status != ConnectionState.Disconnected)
                {
                    return;
                }
                attempt = ++connectAttempt;
                status.OnNext(ConnectionState.Connecting);
            }

            Task.Run(async () =>
            {
                await Task.Delay(300);
                lock (gate)
                {
                    if (attempt != connectAttempt || Status != ConnectionState.Connecting)
                    {
                        return;
                    }
                    status.OnNext(ConnectionState.Connected);
                }
                try
                {
                    await (bleDelegate()?.OnConnected(this) ?? Task.CompletedTask);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("IBleDelegate.OnConnected failed: " + ex);
                }
            });
        }

        public void CancelConnection()
        {
            lock (gate)
            {
                if (Status == ConnectionState.Disconnected)
                {
                    return;
                }
                connectAttempt++;
                status.OnNext(ConnectionState.Disconnecting);
                characteristic?.ConnectionEnded();
                status.OnNext(ConnectionState.Disconnected);
            }
        }

        public IObservable<ConnectionState> WhenStatusChanged() => status.AsObservable();

        public IObservable<IList<IGattCharacteristic>> GetAllCharacteristics()
            => Observable.Return<IList<IGattCharacteristic>>(characteristic == null
                ? new List<IGattCharacteristic>()
                : new List<IGattCharacteristic> { characteristic });

        /// <summary>
        /// The pin is ignored, no pairing happens and the answer is always true; Shiny asks the
        /// operating system to pair with the device.
        /// </summary>
        public IObservable<bool> TryPairingRequest(string pin) => Observable.Return(true);
    }

    internal class SensorCharacteristic : IGattCharacteristic
    {
        private const string Prefix = "#1231*";
        private static readonly int[] Levels = { 99, 20, 40, 60, 80, 100 };
        private static readonly string[] SwitchCommands =
            Enumerable.Range(0, Levels.Length).Select(n => Prefix + "00" + n).ToArray();

        private readonly object gate = new object();
        private readonly Peripheral peripheral;
        private Subject<GattCharacteristicResult> notifications = new Subject<GattCharacteristicResult>();
        private Task replies = Task.CompletedTask;
        private int currentMode;

        public SensorCharacteristic(Peripheral peripheral)
        {
            this.peripheral = peripheral;
        }

        public bool CanWriteWithoutResponse() => true;
        public bool CanRead() => true;
        public bool CanNotify() => true;

        public IObservable<GattCharacteristicResult> Notify()
            => Observable.Defer(() => Volatile.Read(ref notifications).AsObservable());

        // The result echoes the bytes; the answer follows through Notify.
        public IObservable<GattCharacteristicResult> Write(byte[] data)
        {
            if (peripheral.Status != ConnectionState.Connected)
            {
                return Observable.Empty<GattCharacteristicResult>();
            }

            var command = Encoding.ASCII.GetString(data);
            lock (gate)
            {
                var mode = Array.IndexOf(SwitchCommands, command);
                if (mode >= 0)
                {
                    currentMode = mode;
                }
                var answer = command == Prefix + "910" ? Enumerable.Range(0, 10).Select(Entry).ToList()
                    : command == Prefix + "911" || mode >= 0 ? new List<string> { Entry(currentMode) }
                    : null;
                if (answer != null)
                {
                    var subject = notifications;
                    replies = replies.ContinueWith(_ => Send(answer, subject), TaskScheduler.Default).Unwrap();
                }
            }
            return Observable.Return(new GattCharacteristicResult { Data = (byte[])data.Clone() });
        }

        internal void ConnectionEnded()
            => Interlocked.Exchange(ref notifications, new Subject<GattCharacteristicResult>()).OnCompleted();

        private static string Entry(int index)
            => index < Levels.Length ? $"${index}${Levels[index]}%SON" : $"${index}$RESERVE";

        // One entry per notification, a few ms apart, on a background thread.
        private async Task Send(List<string> entries, Subject<GattCharacteristicResult> subject)
        {
            foreach (var entry in entries)
            {
                await Task.Delay(5);
                if (peripheral.Status != ConnectionState.Connected)
                {
                    return;
                }
                try
                {
                    subject.OnNext(new GattCharacteristicResult { Data = Encoding.ASCII.GetBytes(entry) });
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("Notify subscriber failed: " + ex);
                }
            }
        }
    }
}
