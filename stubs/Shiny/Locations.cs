// Stand-in for Shiny's GPS and motion activity managers. Access is always Available. The GPS (a
// device): while a listener runs, it hands the registered IGpsDelegate one reading a second, taken
// from the text file named by GPS_TRACK_FILE (a line: "latitude longitude speed", speed in m/s,
// invariant culture; blank lines skipped). Each line is handed once per process; a restarted listener
// goes on with the next line. No readings without the variable or after the last line.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;

namespace Shiny.Locations
{
    public class GpsRequest
    {
        public bool UseBackground { get; set; }

        public static GpsRequest Realtime(bool useBackground = false)
            => new GpsRequest { UseBackground = useBackground };
    }

    public class Position
    {
        public Position(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; }
        public double Longitude { get; }
    }

    public interface IGpsReading
    {
        double Speed { get; }
        Position Position { get; }
        DateTime Timestamp { get; }
    }

    public class GpsReading : IGpsReading
    {
        public GpsReading(Position position, double speed, DateTime timestamp)
        {
            Position = position;
            Speed = speed;
            Timestamp = timestamp;
        }

        public double Speed { get; }
        public Position Position { get; }
        public DateTime Timestamp { get; }
    }

    public interface IGpsDelegate
    {
        Task OnReading(IGpsReading reading);
    }

    public interface IGpsManager
    {
        AccessState GetCurrentStatus(GpsRequest request);
        IObservable<AccessState> WhenAccessStatusChanged(GpsRequest request);
        Task<AccessState> RequestAccess(GpsRequest request);
        GpsRequest CurrentListener { get; }
        Task StartListener(GpsRequest request);
        Task StopListener();
    }

    public interface IMotionActivityManager
    {
        Task<AccessState> RequestAccess();
    }

    internal class MotionActivityManager : IMotionActivityManager
    {
        public Task<AccessState> RequestAccess() => Task.FromResult(AccessState.Available);
    }

    internal class GpsManager : IGpsManager
    {
        // The next track line to hand out, for the whole process.
        private static int nextLine;
        private static readonly object trackGate = new object();

        private readonly IServiceProvider services;
        private readonly object gate = new object();
        private CancellationTokenSource listener;

        public GpsManager(IServiceProvider services)
        {
            this.services = services;
        }

        public GpsRequest CurrentListener { get; private set; }

        /// <summary>
        /// The request is ignored and the status is always Available; Shiny checks the app's
        /// location permission for it.
        /// </summary>
        public AccessState GetCurrentStatus(GpsRequest request) => AccessState.Available;

        // Access never changes here.
        public IObservable<AccessState> WhenAccessStatusChanged(GpsRequest request)
            => Observable.Never<AccessState>();

        /// <summary>
        /// Nothing is asked of the user here; Shiny prompts for location permission and returns
        /// what was granted.
        /// </summary>
        public Task<AccessState> RequestAccess(GpsRequest request) => Task.FromResult(AccessState.Available);

        /// <summary>
        /// The request is only stored: its UseBackground flag changes nothing here, while in Shiny
        /// it selects background tracking.
        /// </summary>
        public Task StartListener(GpsRequest request)
        {
            lock (gate)
            {
                CurrentListener = request;
                if (listener == null)
                {
                    listener = new CancellationTokenSource();
                    var token = listener.Token;
                    Task.Run(() => Run(token));
                }
            }
            return Task.CompletedTask;
        }

        public Task StopListener()
        {
            lock (gate)
            {
                listener?.Cancel();
                listener = null;
                CurrentListener = null;
            }
            return Task.CompletedTask;
        }

        private async Task Run(CancellationToken token)
        {
            while (true)
            {
                await Task.Delay(1000);
                if (token.IsCancellationRequested)
                {
                    return;
                }

                try
                {
                    var reading = NextReading();
                    if (reading != null)
                    {
                        await (services.GetService<IGpsDelegate>()?.OnReading(reading) ?? Task.CompletedTask);
                    }
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("GPS reading failed: " + ex);
                }
            }
        }

        private static IGpsReading NextReading()
        {
            var path = Environment.GetEnvironmentVariable("GPS_TRACK_FILE");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return null;
            }

            lock (trackGate)
            {
                var lines = File.ReadAllLines(path).Where(l => !string.IsNullOrWhiteSpace(l)).ToList();
                if (nextLine >= lines.Count)
                {
                    return null;
                }
                var parts = lines[nextLine++].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                return new GpsReading(new Position(Parse(parts[0]), Parse(parts[1])), Parse(parts[2]), DateTime.Now);
            }
        }

        private static double Parse(string text) => double.Parse(text, CultureInfo.InvariantCulture);
    }
}
