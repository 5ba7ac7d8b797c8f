// Tests of the rules the jobs rest on: unit conversion, the addresses by language, the current device,
// the sensor's mode protocol, trip tracking, the trip modes, the speedometer and looping animations.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CallaVik.Const;
using CallaVik.Delegate;
using CallaVik.Enums;
using CallaVik.Model;
using CallaVik.Services;
using CallaVik.Templates;
using Newtonsoft.Json;
using Shiny;
using Shiny.BluetoothLE;
using Shiny.Locations;
using Shiny.Notifications;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;
using ZalteVo.Model;
using ZalteVo.Services;
using static System.FormattableString;

namespace CallaVik.Tests
{
    /// <summary>
    /// Tests in this collection change AppSettingsService statics and saved Preferences. With
    /// DisableParallelization set, xUnit runs the collection apart from every other collection, so
    /// no other test sees those values half-changed.
    /// </summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public class RuleCollection
    {
        public const string Name = "Rules";
    }

    /// <summary>
    /// Holds only the module initializer below, which runs once when the test assembly loads,
    /// before any test touches Preferences.
    /// </summary>
    static class RuleSetup
    {
        // Preferences read PREFERENCES_FILE once, on first use: point it at a fresh file for this process,
        // load it, then put the variable back so that app processes started by other tests do not inherit it.
#pragma warning disable CA2255
        [ModuleInitializer]
#pragma warning restore CA2255
        internal static void FreshPreferences()
        {
            // The old value is kept so that it can be put back at once, after the single read
            // below has made Preferences load the fresh file.
            var before = Environment.GetEnvironmentVariable("PREFERENCES_FILE");
            // A new GUID for each process gives each test run its own empty settings file in the
            // temp folder.
            var file = Path.Combine(Path.GetTempPath(), $"callavik-rules-{Guid.NewGuid():N}.json");
            Environment.SetEnvironmentVariable("PREFERENCES_FILE", file);
            // The key and default do not matter: the read is there only to make Preferences pick
            // up PREFERENCES_FILE while it still names the fresh file.
            Preferences.Get("UseNotifyDebug", false);
            Environment.SetEnvironmentVariable("PREFERENCES_FILE", before);
            // The temp file lives as long as the process, because Preferences keep writing to it,
            // so it is deleted only at process exit.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => File.Delete(file);
        }
    }

    /// <summary>
    /// Joining the collection puts these tests under the no-parallel rule above. xUnit makes a new
    /// instance for each test, so the fields below capture the statics as they stand before each
    /// test.
    /// </summary>
    [Collection(RuleCollection.Name)]
    public class RuleTests : IDisposable
    {
        /// <summary>
        /// The two unit strings the code under test compares against. Any other value, the empty
        /// string included, is treated as miles in the tests below.
        /// </summary>
        const string Kmh = "km/h", Mph = "mph";
        /// <summary>
        /// One limit for every wait in the file: Until, WaitAsync on the task sources, and the
        /// sensor round trips.
        /// </summary>
        static readonly TimeSpan Deadline = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Gives the tests a main thread. Work on Xamarin.Forms elements and the animation service
        /// goes through phone.Invoke, which also returns the value of the lambda it runs.
        /// </summary>
        readonly Phone.Phone phone = Phone.Phone.Start();

        // The AppSettingsService statics the tests change, put back after each test.
        readonly List<DeviceInfoModel> knownDevices = AppSettingsService.KnowDeviceList;
        readonly string unit = AppSettingsService.CurrentUnit, language = AppSettingsService.LanguageTitle,
            tripMode = AppSettingsService.LastTripMode;
        readonly bool notifyDebug = AppSettingsService.UseNotifyDebug;

        /// <summary>
        /// Puts back the statics captured at construction and then saves them, so that later tests
        /// and the Preferences file start from the same state. Without it, for example, a null
        /// KnowDeviceList from one test would carry over into the next.
        /// </summary>
        public void Dispose()
        {
            AppSettingsService.KnowDeviceList = knownDevices;
            AppSettingsService.CurrentUnit = unit;
            AppSettingsService.LanguageTitle = language;
            AppSettingsService.LastTripMode = tripMode;
            AppSettingsService.UseNotifyDebug = notifyDebug;
            AppSettingsService.SaveSettings();
            AppSettingsService.SaveJsonSettings();
        }

        /// <summary>
        /// Polls every 20 ms. The condition is checked before the deadline, so a condition that
        /// turns true at the last moment still passes; after 30 seconds the assert fails and names
        /// what was awaited.
        /// </summary>
        static async Task Until(Func<bool> condition, string what)
        {
            var end = DateTime.UtcNow + Deadline;
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "waited in vain for " + what);
                await Task.Delay(20);
            }
        }

        /// <summary>
        /// Builds a reading stamped with the local time now. The default speed of 5 is there only
        /// so that most tests need not give one; the tacho test passes 10 and -1 on purpose.
        /// </summary>
        static IGpsReading At(double latitude, double longitude, double speed = 5)
            => new GpsReading(new Position(latitude, longitude), speed, DateTime.Now);

        // --- TripHelper: metres to km or miles and back ---

        [Theory]
        [InlineData("2500", Kmh, 2.5, "Kilometer")]
        [InlineData("1250", Kmh, 1.3, "Kilometer")]   // a half rounds away from zero
        [InlineData("1234.5", Kmh, 1.2, "Kilometer")] // '.' is the decimal mark ...
        [InlineData("2011,25", Mph, 1.3, "Miles")]    // ... and so is ','; 2011.25 m are 1.25 miles
        public void MetresAsTextAreGivenInTheUnit(string metres, string unit, double expected, string unitText)
        {
            // Each expected value is checked to nine decimals, so rounding is exact. For example,
            // 1234.5 m is 1.2345 km, which is shown as 1.2. In the miles row, 2011.25 m divided by
            // 1.25 gives 1609 m per mile.
            Assert.Equal(expected, new TripHelper().GetInUnit(metres, unit, out var text), 9);
            Assert.Equal(unitText, text);
        }

        /// <summary>
        /// Text that does not parse, and null, both give 0 instead of throwing.
        /// </summary>
        [Theory]
        [InlineData("abc", Kmh)]
        [InlineData(null, Mph)]
        public void MetresAsTextThatIsNoNumberGiveZero(string metres, string unit)
            => Assert.Equal(0, new TripHelper().GetInUnit(metres, unit, out _));

        /// <summary>
        /// Same conversions as above, but from a double, so no parsing is involved. The empty unit
        /// still gives "Miles" as the unit text.
        /// </summary>
        [Theory]
        [InlineData(1250, Kmh, 1.3, "Kilometer")]
        [InlineData(2011.25, Mph, 1.3, "Miles")]
        [InlineData(2011.25, "", 1.3, "Miles")]       // no unit chosen yet counts as miles
        public void MetresAreGivenInTheUnit(double metres, string unit, double expected, string unitText)
        {
            Assert.Equal(expected, new TripHelper().GetInUnit(metres, unit, out var text), 9);
            Assert.Equal(unitText, text);
        }

        /// <summary>
        /// Converts the other way. For example, 1.5 mph × 1609 = 2413.5 m, and 1.23456789 km =
        /// 1234.56789 m, which is cut to four decimals as 1234.5679.
        /// </summary>
        [Theory]
        [InlineData(2.5, Kmh, 2500)]
        [InlineData(1.5, Mph, 2413.5)]
        [InlineData(1.23456789, Kmh, 1234.5679)]
        public void AmountsInTheUnitAreGivenInMetresToFourDecimals(double amount, string unit, double metres)
            => Assert.Equal(metres, new TripHelper().GetInMeter(amount, unit), 9);

        // --- Urls: German pages for DE, English for everything else ---

        [Theory]
        [InlineData("DE", true)]
        [InlineData("EN", false)]
        [InlineData("FR", false)]
        public void PageAddressesFollowTheLanguage(string languageTitle, bool german)
        {
            // Only LanguageTitle is set. Dispose puts the previous title back.
            AppSettingsService.LanguageTitle = languageTitle;
            // Reads all five page addresses at once, so a single row checks that every getter
            // follows the same language rule.
            var got = new[] { Urls.GetShopUrl(), Urls.GetTechnicalSupportUrl(), Urls.GetInstallationSupportUrl(),
                Urls.GetCustomerCenterUrl(), Urls.GetAboutUsUrl() };
            // Compared in the same order as the getters above, so a getter that returns another
            // page's address fails too.
            Assert.Equal(german
                ? new[] { Urls.ShopDE, Urls.TechnicalSupportDE, Urls.InstallationSupportDE, Urls.CustomerCenterDE, Urls.AboutUsDE }
                : new[] { Urls.ShopEN, Urls.TechnicalSupportEN, Urls.InstallationSupportEN, Urls.CustomerCenterEN, Urls.AboutUsEN }, got);
        }

        // --- AppSettingsService.GetCurrentDevice ---

        static DeviceInfoModel Known(string name, bool last)
            => new DeviceInfoModel(name, "uid-" + name, last, 0, new List<ModeInfoModel>());

        [Fact]
        public void ThereIsNoCurrentDeviceBeforeTheSettingsAreLoaded()
        {
            // A null list stands for settings that have not been loaded yet. GetCurrentDevice must
            // then return null rather than throw.
            AppSettingsService.KnowDeviceList = null;
            Assert.Null(AppSettingsService.GetCurrentDevice());
        }

        [Fact]
        public void TheLastDeviceIsTheCurrentOne()
        {
            // Only B is marked as the last device. The demo entry is already present but not
            // marked, so it must not be chosen.
            var last = Known("B", true);
            AppSettingsService.KnowDeviceList = new List<DeviceInfoModel> { Known("A", false), Known(AppSettingsService.DemoDevice, false), last };
            // The very object in the list is returned, not a copy, and the count check shows that
            // nothing was added.
            Assert.Same(last, AppSettingsService.GetCurrentDevice());
            Assert.Equal(3, AppSettingsService.KnowDeviceList.Count);
        }

        [Fact]
        public void WithoutALastDeviceTheDemoEntryIsMadeOnceAndKept()
        {
            // No entry is marked as last and there is no demo entry, so the first call has to make
            // one.
            AppSettingsService.KnowDeviceList = new List<DeviceInfoModel> { Known("A", false) };
            // The demo entry is added to the list. The Same check below shows that the second call
            // finds it again, and the count of 2 shows it was not added twice.
            var first = AppSettingsService.GetCurrentDevice();
            Assert.Equal(AppSettingsService.DemoDevice, first.Name);
            Assert.False(first.LastDevice);
            Assert.Same(first, AppSettingsService.GetCurrentDevice());
            Assert.Equal(2, AppSettingsService.KnowDeviceList.Count);
        }

        // --- BluetoothService with the sensor: modes, reserve slots, the current mode, a switch ---

        [Fact]
        public async Task TheSensorsModesLoadAndASwitchedModeComesBack()
        {
            // Clears the saved devices, so that LoadSettings starts with no known device.
            Preferences.Set("KnowDeviceList", "");
            // Builds the app's dependency container, so that the Bluetooth service and the mode
            // view model below are the instances the app wires together.
            ShinyHost.Init(new ShinyDepStartup());
            await AppSettingsService.LoadSettings();
            var bluetooth = ShinyHost.Resolve<IBluetoothService>();
            var modeView = ShinyHost.Resolve<ModeViewModel>();
            // RunContinuationsAsynchronously keeps the test's awaits from running inline on the
            // thread that raises the Bluetooth events. TrySetResult is used because the events can
            // fire more than once, and only the first result counts.
            var found = new TaskCompletionSource<IPeripheral>(TaskCreationOptions.RunContinuationsAsynchronously);
            var loaded = new TaskCompletionSource<List<ModeInfoModel>>(TaskCreationOptions.RunContinuationsAsynchronously);
            // A concurrent queue because the mode-change event is raised off the test thread while
            // the test reads the count.
            var changes = new ConcurrentQueue<ModeInfoModel>();
            bluetooth.DeviceListHasChanged += (s, groups) =>
            {
                // Takes the first peripheral in any group. Groups with no entries are skipped, and
                // a list with no peripheral leaves the wait running.
                var sensor = groups.SelectMany(g => g).FirstOrDefault()?.Peripheral;
                if (sensor != null)
                    found.TrySetResult(sensor);
            };
            bluetooth.ModeInfoLoadComplete += (s, modes) => loaded.TrySetResult(modes);
            bluetooth.ModeInfoHasBinChanged += (s, mode) => changes.Enqueue(mode);

            bluetooth.StartScanDevice();
            var peripheral = await found.Task.WaitAsync(Deadline);
            try
            {
                // The name the sensor advertises; the assert fails if some other peripheral was
                // found first.
                Assert.Equal("U8431BEF", peripheral.Name);
                // The result is awaited through ModeInfoLoadComplete instead of a return value.
                bluetooth.ConnectDevice(peripheral, "X", true);
                var modes = await loaded.Task.WaitAsync(Deadline);

                // The loaded modes are indexed 0 to 5 in order, with the first titled "99%". The
                // view model shows "OFF" for mode 0, and its loading flag is cleared once loading
                // ends.
                Assert.Equal(new[] { 0, 1, 2, 3, 4, 5 }, modes.Select(m => m.Index));
                Assert.Equal("99%", modes[0].Title);
                Assert.Equal(4, bluetooth.ReserveModisIndex);
                Assert.Equal(new[] { 0 }, modes.Where(m => m.Aktiv).Select(m => m.Index)); // the current-mode answer
                Assert.Equal("OFF", modeView.TitleM0);
                Assert.False(modeView.IsLoading);

                // The count taken before the command tells the sensor's answer apart from entries
                // that were already there.
                var seen = changes.Count;
                await bluetooth.SendCommand("003");
                await Until(() => changes.Count > seen, "the sensor's answer to 003");
                // The newest entry in the queue is the answer to the command just sent. The view
                // model's title for mode 3 follows it.
                var answer = changes.Last();
                Assert.Equal((3, "60%"), (answer.Index, answer.Title));
                Assert.Equal("60%", modeView.TitleM3);

                // The sensor sends every entry again: no mode and no reserve slot is counted twice.
                // The 003 after it is answered after all ten entries.
                seen = changes.Count;
                await bluetooth.SendCommand("910");
                await bluetooth.SendCommand("003");
                // Waits for the count to grow by at least seven, then checks that the model list
                // still has six entries and that the reserve index is unchanged.
                await Until(() => changes.Count >= seen + 7, "all entries again");
                Assert.Equal(6, bluetooth.ModeInfoModels.Count);
                Assert.Equal(4, bluetooth.ReserveModisIndex);
            }
            finally
            {
                // Runs even when an assert fails, so the scan stops and the link is dropped before
                // the next test.
                bluetooth.StopScanDevice();
                await bluetooth.DisconnectDevice(peripheral);
            }
        }

        // --- BluetoothService with a sensor that replies oddly, drops the link or is connected twice ---

        static (BluetoothService Bluetooth, IPeripheral Sensor, Fake<IGattCharacteristic> Link, Subject<GattCharacteristicResult> Replies)
            FakeSensor(ConnectionState state, IObservable<ConnectionState> status)
        {
            // The subject stands in for the sensor's notifications, so the test decides what
            // arrives and when through OnNext.
            var replies = new Subject<GattCharacteristicResult>();
            // The link can write, read and notify. Each write answers once with empty data, until
            // a test replaces the "Write" value.
            var (link, linkFake) = Fake<IGattCharacteristic>.Create(("CanWriteWithoutResponse", true), ("CanRead", true),
                ("CanNotify", true), ("Notify", replies), ("Write", Observable.Return(new GattCharacteristicResult { Data = new byte[0] })));
            // The peripheral's status, its status stream and its single characteristic are set per
            // test through the two parameters.
            var (sensor, _) = Fake<IPeripheral>.Create(("Uuid", "uid-F"), ("Status", state), ("WhenStatusChanged", status),
                ("GetAllCharacteristics", Observable.Return<IList<IGattCharacteristic>>(new List<IGattCharacteristic> { link })));
            // The service gets fakes for its manager and its permissions. The Bluetooth work in
            // these tests goes only through the fake sensor passed to ConnectDevice.
            return (new BluetoothService(Fake<IBleManager>.Create().Object, Fake<IPermissionService>.Create().Object), sensor, linkFake, replies);
        }

        /// <summary>
        /// Wraps ASCII text as a notification as the sensor would send it.
        /// </summary>
        static GattCharacteristicResult Reply(string text) => new GattCharacteristicResult { Data = Encoding.ASCII.GetBytes(text) };

        [Fact]
        public async Task ALongReplyAReserveReplyWithNoModesAndAFailedWriteAreDroppedQuietly()
        {
            // With no saved devices, loading sets up fresh device info. The wait on NewDevice
            // below holds off the connect until that info is in place.
            Preferences.Set("KnowDeviceList", "");
            await AppSettingsService.LoadSettings();
            var (bluetooth, sensor, link, replies) = FakeSensor(ConnectionState.Connected, Observable.Return(ConnectionState.Connected));
            await Until(() => bluetooth.NewDevice, "the saved device info");
            bluetooth.ConnectDevice(sensor, "F");
            try
            {
                // The first write is the request for all modes. Replies pushed before it would
                // arrive before the service asks for anything.
                await Until(() => link.Calls.Any(c => c.Name == "Write"), "the request for all modes");
                replies.OnNext(Reply("$6$RESERVE$7$RESERVE"));   // longer than 14 characters
                await bluetooth.SendCommand(BluetoothService.GetCurrentMode);
                replies.OnNext(Reply("$8$RESERVE"));
                replies.OnNext(Reply("$8$RESERVE"));             // known reserve slot while the current mode is asked for
                // None of the three replies adds a mode, and the current mode stays unknown.
                Assert.Empty(bluetooth.ModeInfoModels);
                Assert.False(bluetooth.CurrentModeFind);

                // Writes now fail. The test passes only if SendCommand completes without throwing.
                link.Values["Write"] = Observable.Throw<GattCharacteristicResult>(new InvalidOperationException("link lost"));
                await bluetooth.SendCommand("003");
            }
            finally
            {
                // Tells the running load to give up waiting for data, then waits until it has
                // ended, so that no loop outlives the test.
                bluetooth.StopWaitForData = true;
                await Until(() => !bluetooth.ConnectionRunning, "the load to stop");
            }
        }

        [Fact]
        public void ConnectingAgainBeforeTheLinkIsUpWaitsForItOnce()
        {
            var waiting = 0;
            // Counts live subscriptions to the status stream. The count goes up on subscribe and
            // down on dispose, and the stream itself never sends a value.
            var status = Observable.Create<ConnectionState>(o =>
            {
                Interlocked.Increment(ref waiting);
                return () => Interlocked.Decrement(ref waiting);
            });
            // The sensor reports Disconnected, so each ConnectDevice has to wait for the link to
            // come up.
            var (bluetooth, sensor, _, _) = FakeSensor(ConnectionState.Disconnected, status);
            bluetooth.ConnectDevice(sensor, "F");
            bluetooth.ConnectDevice(sensor, "F");
            // After two connects exactly one wait is active: the second call does not add a second
            // subscription, and the first is still in place.
            Assert.Equal(1, waiting);
        }

        // --- TripTracker ---

        static (TripTracker Tracker, Fake<INotificationManager> Sent, DeviceInfoModel Device) Tracker(string notify = "OFF")
        {
            // LastDevice is true, so this entry is the current device. Notifications are off
            // unless the caller passes "ON"; the interval and the next due total are both 1000 m.
            var device = new DeviceInfoModel("T", "uid-T", true, 0, new List<ModeInfoModel>())
            {
                NotifyEnable = notify, IntervalInMeter = "1000", ServiceIntervalTotal = "1000"
            };
            // The tracker works on the device found through AppSettingsService, so the list holds
            // only this device.
            AppSettingsService.KnowDeviceList = new List<DeviceInfoModel> { device };
            var (notifications, sent) = Fake<INotificationManager>.Create();
            // The notification manager is a fake, so each reminder or debug notice shows up as a
            // recorded call.
            return (new TripTracker(notifications, new TripHelper()), sent, device);
        }

        /// <summary>
        /// Reads back what the tracker saved to Preferences. Single fails if T is missing or saved
        /// twice.
        /// </summary>
        static DeviceInfoModel Saved()
            => JsonConvert.DeserializeObject<List<DeviceInfoModel>>(Preferences.Get("KnowDeviceList", "")).Single(d => d.Name == "T");

        // Each total passes the due 1000 m, but notifications are off: no reminder.
        [Theory]
        [InlineData(0, 0, 0.01, 0, 1111.949)]          // north along a meridian
        [InlineData(60, 10, 60, 10.01, 555.975)]       // east along the 60th parallel: half as far
        public void AReadingAddsTheDistanceFromTheLastOne(double lat1, double lon1, double lat2, double lon2, double metres)
        {
            // The starting totals are set to nonzero values, which shows that distance is added to
            // them rather than written over them.
            var (tracker, sent, device) = Tracker();
            device.CurrentTotalTrip = 500;
            device.CurrentMerkerTrip = 20;

            // The first reading only starts the trip and stores its position. No distance is added
            // yet.
            tracker.RefreshTripData(At(lat1, lon1), TripMode.LiveMode);
            Assert.True(device.TripRun);
            // Invariant formatting keeps '.' as the decimal mark, so the stored text does not
            // depend on the machine's culture.
            Assert.Equal(Invariant($"{lat1}:{lon1}"), device.LastPosition);
            Assert.Equal(500, device.CurrentTotalTrip);

            // The expected metres match a great-circle distance on a sphere of radius 6,371 km:
            // 0.01° of arc is 1111.949 m, and along the 60th parallel cos 60° halves it.
            tracker.RefreshTripData(At(lat2, lon2), TripMode.LiveMode);
            Assert.Equal(500 + metres, device.CurrentTotalTrip, 0.01);
            Assert.Equal(20 + metres, device.CurrentMerkerTrip, 0.01);
            Assert.Equal(Invariant($"{lat2}:{lon2}"), device.LastPosition);
            // The new total has also been saved, not just changed in memory.
            Assert.Equal(device.CurrentTotalTrip, Saved().CurrentTotalTrip);
            Assert.Empty(sent.Calls);
        }

        [Fact]
        public void PassingTheServiceTotalSendsOneReminder()
        {
            // With notifications on, every reminder is a recorded call. The unit is set so that
            // the message text can be checked for "Kilometer".
            var (tracker, sent, device) = Tracker("ON");
            AppSettingsService.CurrentUnit = Kmh;
            device.CurrentTotalTrip = 3500; // an added mileage: already past the due 1000, 2000 and 3000
            // The first reading adds nothing. The second makes the total 3500 + 444.78 = 3944.78,
            // which passes 1000, so one reminder is sent and the next due total becomes 4944.78.
            // The third makes 4389.56, which is below that, so nothing more is sent.
            foreach (var latitude in new[] { 0, 0.004, 0.008 }) // 445 m apart
                tracker.RefreshTripData(At(latitude, 0), TripMode.BluetoothMode);

            var reminder = (Notification)Assert.Single(sent.Calls).Args[0];
            Assert.Equal("Service Interval", reminder.Title);
            Assert.Contains("Kilometer", reminder.Message);
            Assert.Equal(3944.78 + 1000, double.Parse(device.ServiceIntervalTotal), 0.01); // the total then, plus the interval

            // These two readings bring the total to 4834.34 and then 5279.12. The second passes
            // 4944.78 and sends the second reminder.
            foreach (var latitude in new[] { 0.012, 0.016 }) // riding past that normally: one more
                tracker.RefreshTripData(At(latitude, 0), TripMode.BluetoothMode);
            Assert.Equal(2, sent.Calls.Count);
        }

        [Fact]
        public void StoppingEndsTheTripAndTheNextReadingStartsANewOne()
        {
            // Two readings give the trip a nonzero total to compare against after the restart.
            var (tracker, sent, device) = Tracker();
            tracker.RefreshTripData(At(1, 2), TripMode.LiveMode);
            tracker.RefreshTripData(At(1, 2.001), TripMode.LiveMode);
            var total = device.CurrentTotalTrip;

            // The stop reading's position is not kept: LastPosition goes back to "0:0", and that
            // reset is also saved.
            tracker.StopCurrentTrip(At(1, 2.002), TripMode.LiveMode);
            Assert.False(device.TripRun);
            Assert.Equal("0:0", device.LastPosition);
            Assert.Equal((false, "0:0"), (Saved().TripRun, Saved().LastPosition));

            // The new trip starts at this reading. The total is unchanged, so no distance is
            // counted from the stop point or from (0, 0).
            tracker.RefreshTripData(At(1, 3), TripMode.LiveMode);
            Assert.True(device.TripRun);
            Assert.Equal(total, device.CurrentTotalTrip);
            Assert.Empty(sent.Calls);
        }

        [Fact]
        public void DebugNotificationsMarkTripStartAndStopOnly()
        {
            // Notifications are off for reminders, so every call counted here comes from the debug
            // switch.
            var (tracker, sent, _) = Tracker();
            AppSettingsService.UseNotifyDebug = true;
            // Stopping when no trip is running sends nothing; the assert after the next two
            // readings sees only the start notice.
            tracker.StopCurrentTrip(At(1, 2), TripMode.LiveMode);   // no trip runs: nothing
            tracker.RefreshTripData(At(1, 2), TripMode.LiveMode);
            tracker.RefreshTripData(At(1, 2.001), TripMode.LiveMode);
            Assert.Single(sent.Calls);
            // The first stop ends the trip and sends one notice. The second stop finds no trip
            // running and sends nothing, so the total is two.
            tracker.StopCurrentTrip(At(1, 2.002), TripMode.LiveMode);
            tracker.StopCurrentTrip(At(1, 2.003), TripMode.LiveMode);
            Assert.Equal(2, sent.Calls.Count);
            Assert.All(sent.Calls, c => Assert.Equal("Send", c.Name));
        }

        // --- GpsService: trip modes ---

        static (GpsService Gps, GpsListener Listener, Fake<ITripTrackerDelegate> Tracker, Fake<IGpsManager> Manager)
            Gps(string savedMode, bool sensorConnected = false)
        {
            // LastTripMode is set before GpsService is built. TheSavedTripModeIsTheListenersMode
            // shows that the service and its listener take their mode from it.
            AppSettingsService.LastTripMode = savedMode;
            var (manager, managerFake) = Fake<IGpsManager>.Create();
            var (sensor, _) = Fake<IPeripheral>.Create(("Status", ConnectionState.Connected));
            // With a sensor, CurrentDevice is a peripheral whose status is Connected; without one
            // it is null.
            var (bluetooth, _) = Fake<IBluetoothService>.Create(("CurrentDevice", sensorConnected ? sensor : null));
            var (tracker, trackerFake) = Fake<ITripTrackerDelegate>.Create();
            var listener = new GpsListener();
            // The real listener is passed in, so the tests can push readings into it and read its
            // mode back.
            return (new GpsService(manager, listener, bluetooth, tracker), listener, trackerFake, managerFake);
        }

        /// <summary>
        /// The rows show the rules: LiveMode always tracks. BluetoothMode tracks while the sensor
        /// is connected; without it, it stops the trip and turns to BluetoothModeOff. Off stops the
        /// trip. BluetoothModeOff does nothing.
        /// </summary>
        [Theory]
        [InlineData(TripMode.LiveMode, false, "RefreshTripData LiveMode", TripMode.LiveMode)]
        [InlineData(TripMode.BluetoothMode, true, "RefreshTripData BluetoothMode", TripMode.BluetoothMode)]
        [InlineData(TripMode.BluetoothMode, false, "StopCurrentTrip BluetoothMode", TripMode.BluetoothModeOff)]
        [InlineData(TripMode.Off, true, "StopCurrentTrip Off", TripMode.Off)]
        [InlineData(TripMode.BluetoothModeOff, true, null, TripMode.BluetoothModeOff)]
        public async Task EachReadingIsHandledAsTheTripModeSays(TripMode mode, bool sensorConnected, string call, TripMode after)
        {
            var (gps, listener, tracker, _) = Gps(mode.ToString(), sensorConnected);
            IGpsReading shown = null;
            gps.SendGpsDataHasChanged += (s, r) => shown = r;
            var reading = At(1, 2);

            // Feeds the reading the way the GPS manager would, through the listener.
            await listener.OnReading(reading);
            await Until(() => shown != null, "the reading on the main thread");
            phone.Invoke(() => { }); // the rest of that main-thread work has run

            Assert.Same(reading, shown);
            // Each recorded call is shown as its method name plus the trip mode passed with it.
            // Null means that no call is expected.
            Assert.Equal(call == null ? new string[0] : new[] { call }, tracker.Calls.Select(c => $"{c.Name} {c.Args[1]}"));
            Assert.All(tracker.Calls, c => Assert.Same(reading, c.Args[0]));
            // After each reading the service, the listener and the saved setting all hold the same
            // mode.
            Assert.Equal((after, after), (gps.GetTripMode(), listener.TripMode));
            Assert.Equal(after.ToString(), AppSettingsService.LastTripMode);
        }

        [Theory]
        [InlineData(TripMode.LiveMode, false, false)]
        [InlineData(TripMode.BluetoothMode, false, false)]
        [InlineData(TripMode.Off, false, true)]
        [InlineData(TripMode.LiveMode, true, true)]
        public async Task TheListenerKeepsRunningWhileATripIsTrackedUnlessForced(TripMode mode, bool force, bool stopped)
        {
            // The saved mode is Off, so the mode seen afterwards comes from StartGpsListener.
            var (gps, listener, _, manager) = Gps("Off");
            var started = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The callback reports whether the start worked. Awaiting it with the deadline keeps
            // the test from hanging if it is never called.
            gps.StartGpsListener(mode, ok => started.TrySetResult(ok));
            Assert.True(await started.Task.WaitAsync(Deadline));
            Assert.Equal(mode, listener.TripMode);
            Assert.Contains(manager.Calls, c => c.Name == "StartListener");

            // Without force, the manager's listener is stopped only in Off; while LiveMode or
            // BluetoothMode tracks a trip it keeps running. Force stops it in any mode.
            await gps.StopGpsListener(force);
            Assert.Equal(stopped, manager.Calls.Any(c => c.Name == "StopListener"));
        }

        [Theory]
        [InlineData("Sideways", TripMode.Undecided)]
        [InlineData("LiveMode", TripMode.LiveMode)]
        public void TheSavedTripModeIsTheListenersMode(string saved, TripMode expected)
        {
            // Text that names no trip mode gives Undecided instead of throwing.
            var (gps, listener, _, _) = Gps(saved);
            Assert.Equal((expected, expected), (gps.GetTripMode(), listener.TripMode));
        }

        // --- BleDelegate: a connected sensor turns Bluetooth tracking back on ---

        [Theory]
        [InlineData(TripMode.BluetoothModeOff, TripMode.BluetoothMode)]
        [InlineData(TripMode.LiveMode, TripMode.LiveMode)]
        public async Task ConnectingASensorTurnsBluetoothTrackingOn(TripMode before, TripMode after)
        {
            // Both the saved mode and the mode at startup come from the row, so the delegate
            // changes the mode of a service already in use.
            var (gps, listener, _, _) = Gps(before.ToString());
            var (sensor, _) = Fake<IPeripheral>.Create(("Status", ConnectionState.Connected));
            // Only a sensor that reports Connected is passed. BluetoothModeOff turns back to
            // BluetoothMode, and LiveMode is left as it is.
            await new BleDelegate(gps).OnConnected(sensor);
            Assert.Equal((after, after), (gps.GetTripMode(), listener.TripMode));
            Assert.Equal(after.ToString(), AppSettingsService.LastTripMode);
        }

        // --- TachoViewModel: speed in the chosen unit ---

        [Theory]
        [InlineData(Kmh, Kmh, 36)]
        [InlineData(Mph, Mph, 22)]
        [InlineData("", Mph, 22)] // no unit chosen yet: mph
        public void TheTachoShowsTheSpeedInTheUnit(string savedUnit, string shownUnit, double speed)
        {
            // The unit is read when the view model handles a reading, so it is set before the view
            // model is built.
            AppSettingsService.CurrentUnit = savedUnit;
            var (gps, fake) = Fake<IGpsService>.Create();
            var tacho = new TachoViewModel(gps);

            // A speed of 10 is shown as 36 in km/h (10 × 3.6) and as 22 in mph (about 22.37
            // whole). The progress value equals the shown speed.
            fake.Raise("SendGpsDataHasChanged", At(1, 2, 10));
            Assert.Equal((shownUnit, speed, speed), (tacho.CurrentUnit, tacho.Speed, tacho.SpeedProgress));

            fake.Raise("SendGpsDataHasChanged", At(1, 2, -1)); // no speed known: the last one stays
            Assert.Equal((speed, speed), (tacho.Speed, tacho.SpeedProgress));
        }

        // --- AnimationService: looping animations ---

        [Fact]
        public async Task ALoopingAnimationRunsUntilStoppedAndIgnoresASecondStart()
        {
            // The service is built on the test thread, but each registration goes through
            // phone.Invoke, so the animations run on the main thread.
            var service = new AnimationService();
            var box = phone.Invoke(() => new BoxView());
            var replays = 0;
            // The handler counts each time the scale returns to 1 as a replay. The counter is read
            // on the main thread too, so it is never read while the handler changes it.
            phone.Invoke(() => box.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(VisualElement.Scale) && box.Scale == 1)
                    replays++;
            });
            // Both starts use the same element name, and the stop request uses it too. The name is
            // how the service matches them; Element and the other settings are not given in the
            // stop request.
            AnimationController Controller(Model.Mode mode) => new AnimationController
            {
                ElementName = "Pulse", Mode = mode, LoopMode = true, Element = box,
                AnimationMode = AnimationMode.ScaleTo, Lenght = 40, Value = 1.5, Easing = Easing.Linear
            };

            var first = Controller(Model.Mode.Start);
            phone.Invoke(() => service.RegisterForAnimation(first));
            // Two replays show that the loop starts over rather than ending after one pass.
            await Until(() => phone.Invoke(() => replays) >= 2, "the animation to replay");

            var second = Controller(Model.Mode.Start);
            phone.Invoke(() => service.RegisterForAnimation(second));
            // The second start with a name already running is ignored: it is not added, and its
            // Run stays false.
            Assert.Same(first, Assert.Single(service.AnimationControllers));
            Assert.Equal((true, false), (first.Run, second.Run));

            // A stop request needs only the name and the mode. It clears Run on the running
            // controller and removes it from the list.
            phone.Invoke(() => service.RegisterForAnimation(new AnimationController { ElementName = "Pulse", Mode = Model.Mode.Stop }));
            Assert.False(first.Run);
            Assert.Empty(service.AnimationControllers);
            // Within a pass the scale is 1 only while the next step runs; 1 with no step running is the end.
            await Until(() => phone.Invoke(() => box.Scale == 1 && !box.AnimationIsRunning("ScaleTo")), "the loop to end at scale 1");
        }
    }
}
