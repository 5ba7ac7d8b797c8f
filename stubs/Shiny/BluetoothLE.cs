// Stand-in for Shiny's BLE client: the adapter (always Available) with its scan, known and connected
// peripherals. The peripherals themselves (the sensor) are in Sensor.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;

namespace Shiny.BluetoothLE
{
    public enum ConnectionState { Disconnected, Connecting, Connected, Disconnecting }

    public enum ConnectionPriority { Normal, High, LowPower }

    public class ConnectionConfig
    {
        public bool AutoConnect { get; set; }
        public ConnectionPriority AndroidConnectionPriority { get; set; }
    }

    public class GattCharacteristicResult
    {
        public byte[] Data { get; set; }
    }

    public interface IBleDelegate
    {
        Task OnAdapterStateChanged(AccessState state);
        Task OnConnected(IPeripheral peripheral);
    }

    public interface IBleManager
    {
        AccessState Status { get; }
        bool IsScanning { get; }
        void StopScan();
        IObservable<IPeripheral> ScanForUniquePeripherals();
        IObservable<IEnumerable<IPeripheral>> GetConnectedPeripherals();
        IObservable<IPeripheral> GetKnownPeripheral(string uuid);
        IObservable<AccessState> RequestAccess();
        IObservable<bool> TrySetAdapterState(bool enable);
    }

    public interface IPeripheral
    {
        string Uuid { get; }
        string Name { get; }
        ConnectionState Status { get; }
        void Connect(ConnectionConfig config = null);
        void CancelConnection();
        IObservable<ConnectionState> WhenStatusChanged();
        IObservable<IList<IGattCharacteristic>> GetAllCharacteristics();
        IObservable<bool> TryPairingRequest(string pin);
    }

    public interface IGattCharacteristic
    {
        bool CanWriteWithoutResponse();
        bool CanRead();
        bool CanNotify();
        IObservable<GattCharacteristicResult> Notify();
        IObservable<GattCharacteristicResult> Write(byte[] data);
    }

    public static class PeripheralExtensions
    {
        public static bool IsConnected(this IPeripheral peripheral)
            => peripheral.Status == ConnectionState.Connected;

        public static IObservable<IPeripheral> WhenConnected(this IPeripheral peripheral)
            => peripheral.WhenStatusChanged()
                .Where(state => state == ConnectionState.Connected)
                .Take(1)
                .Select(_ => peripheral);
    }

    internal class BleManager : IBleManager
    {
        private readonly IReadOnlyList<Peripheral> peripherals;
        private CancellationTokenSource scan;

        public BleManager(IServiceProvider services)
        {
            peripherals = Sensor.CreateAdapterPeripherals(() => services.GetService<IBleDelegate>());
        }

        /// <summary>
        /// Always Available in this stub, whatever the adapter does; Shiny's manager reports the
        /// real adapter's access state.
        /// </summary>
        public AccessState Status => AccessState.Available;

        public bool IsScanning => Volatile.Read(ref scan) != null;

        public void StopScan() => Interlocked.Exchange(ref scan, null)?.Cancel();

        // Each peripheral once, 200 ms apart, on a background thread; completes when stopped.
        public IObservable<IPeripheral> ScanForUniquePeripherals()
            => Observable.Create<IPeripheral>(observer =>
            {
                var cts = new CancellationTokenSource();
                Interlocked.Exchange(ref scan, cts)?.Cancel();

                Task.Run(async () =>
                {
                    try
                    {
                        foreach (var peripheral in peripherals)
                        {
                            await Task.Delay(200, cts.Token);
                            observer.OnNext(peripheral);
                        }
                        await Task.Delay(Timeout.Infinite, cts.Token);
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    observer.OnCompleted();
                });

                return () =>
                {
                    Interlocked.CompareExchange(ref scan, null, cts);
                    cts.Cancel();
                };
            });

        public IObservable<IEnumerable<IPeripheral>> GetConnectedPeripherals()
            => Observable.Defer(() => Observable.Return<IEnumerable<IPeripheral>>(
                peripherals.Where(p => p.Status == ConnectionState.Connected).ToList()));

        public IObservable<IPeripheral> GetKnownPeripheral(string uuid)
            => Observable.Defer(() => Observable.Return<IPeripheral>(
                peripherals.FirstOrDefault(p => string.Equals(p.Uuid, uuid, StringComparison.OrdinalIgnoreCase))));

        /// <summary>
        /// No permission is asked for and the answer is always Available; Shiny requests Bluetooth
        /// access from the operating system.
        /// </summary>
        public IObservable<AccessState> RequestAccess() => Observable.Return(AccessState.Available);

        /// <summary>
        /// The enable argument is ignored and the answer is always true; Shiny tries to switch the
        /// device's real adapter.
        /// </summary>
        public IObservable<bool> TrySetAdapterState(bool enable) => Observable.Return(true);
    }
}
