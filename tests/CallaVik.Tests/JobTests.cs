// What a user does with the app, from the first start to a restart, one test each, through the
// real start program: every test runs the app as its own process (AppProcess), acts as a user on the phone stand-in
// and reads the screen or the saved settings.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace CallaVik.Tests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own temp folder, settings
    /// file and track file and sees no other test's saved state.
    /// </summary>
    public class JobTests : IDisposable
    {
        // The warning box's two "ok" targets: accept, and cancel (ends the app).
        const string Accept = "tap TapGestureRecognizer_Tapped";
        const string Decline = "tap TapGestureRecognizer_Tapped_1";
        // A sensor of the stand-in adapter (it finds it again after a restart by this id).
        const string SensorUuid = "a3e85c77-1d24-4b9a-b0f3-6c7d8e9f3003";

        /// <summary>
        /// CreateTempSubdirectory makes a new, uniquely named folder on each call, here once per
        /// test instance.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("callavik-jobs-").FullName;

        /// <summary>
        /// Not created here: a test that starts without SavePrefs hands the app a path with no
        /// file, which the tests treat as a first start.
        /// </summary>
        string PrefsFile => Path.Combine(dir, "prefs.json");
        string TrackFile => Path.Combine(dir, "track.txt");

        /// <summary>
        /// Runs after the test's using blocks have disposed their app processes (killed and
        /// awaited), so the folder is deleted with everything in it once no run is left.
        /// </summary>
        public void Dispose() => Directory.Delete(dir, true);

        /// <summary>
        /// Every call starts a new process on the same settings file, so a second Start in one test
        /// is a restart that sees what the first run saved.
        /// </summary>
        AppProcess Start(string gpsTrackFile = null) => new AppProcess(PrefsFile, gpsTrackFile);

        void SavePrefs(object settings, params object[] devices) => AppProcess.WritePrefs(PrefsFile, settings, devices);

        /// <summary>
        /// With lastDevice true the tests expect the app to connect this sensor again by itself,
        /// sending no Accept or search; Rename passes false and goes through the warning and the
        /// search. The empty ModeInfoModels is what lets WaitForModes see the six modes arrive.
        /// </summary>
        static object Sensor(string name, bool lastDevice = true, double total = 0) =>
            new { Name = name, DeviceUid = SensorUuid, LastDevice = lastDevice, CurrentTotalTrip = total, ModeInfoModels = new object[0] };

        // The device entry the app uses in demo mode.
        static object DemoDevice(double total = 0, double dayTrip = 0) =>
            new { Name = "NoDevice", DeviceUid = "", CurrentTotalTrip = total, CurrentMerkerTrip = dayTrip, ModeInfoModels = new object[0] };

        // Starts with saved settings in demo mode and accepts the warning: the tacho shows.
        AppProcess StartDemo(string gpsTrackFile = null)
        {
            var app = Start(gpsTrackFile);
            // Callers save DemoMode true first; this waits up to 30 s after accepting the warning
            // for the tacho's ClickTrip target.
            app.Until(Accept, "ClickTrip");
            return app;
        }

        // Waits until the saved sensor is connected again and its modes are loaded and saved.
        static void WaitForModes(AppProcess app, string name) =>
            app.Until("wait 0.5", _ => app.Device(name)?["ModeInfoModels"]?.AsArray().Count == 6, 40);

        /// <summary>
        /// The menu counts as open once its Troubleshooting item shows; tests that close it check
        /// that this item is gone.
        /// </summary>
        static void OpenMenu(AppProcess app) => app.Until("tap MenueButton", "CloseSwipe: Troubleshooting");

        /// <summary>
        /// Matches line ends, so "Total | 3" accepts a line ending in "Total | 3" but not "Total |
        /// 35" or "Total | 3.5", both of which a plain Contains would accept.
        /// </summary>
        static bool HasLine(string screen, string end) => screen.Split('\n').Any(l => l.EndsWith(end));

        static int Count(string screen, string text) => Regex.Matches(screen, Regex.Escape(text)).Count;

        // The number a target shows after its label, e.g. "Total | 12.5".
        static double Number(string screen, string label)
        {
            // Reads only the first such label, digits and dots with no sign: "Total | 12.5" gives
            // 12.5.
            var m = Regex.Match(screen, Regex.Escape(label) + @" \| ([\d.]+)");
            // NaN when the label is not shown; every comparison with NaN is false, so an Until on
            // it keeps waiting instead of passing.
            return m.Success ? double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : double.NaN;
        }

        /// <summary>
        /// No settings file, so both runs are first starts: the warning, then the intro after
        /// Accept, and in the second run cancel on the warning must end the process.
        /// </summary>
        [Fact]
        public void FirstStart_WarningThenIntro_CancelEndsApp()
        {
            using (var app = Start())
            {
                Assert.Contains("WARNING", app.Screen);
                // Until returns the first screen with the CONNECT button, and the asserts below
                // all check that one screen.
                var s = app.Until(Accept, "buttonConnect: CONNECT");
                Assert.Contains("video 0:03/0:03", s);
                Assert.Contains("MenueButton", s);
                Assert.Contains("Grid: DEMO", s);
                Assert.DoesNotContain("WARNING", s);
            }
            // Removes whatever the first run saved so the second run is again a first start;
            // File.Delete does nothing when no file was written.
            File.Delete(PrefsFile);
            // EndsAfter only writes the command and waits up to 20 s for the process to exit,
            // without reading a screen.
            using (var app = Start())
                Assert.True(app.EndsAfter(Decline), "cancel on the warning should end the app");
        }

        [Fact]
        public void Demo_SavedAndNextStartSkipsIntro()
        {
            using (var app = Start())
            {
                app.Until(Accept, "Grid: DEMO");
                // Waits for a screen with the tacho's ClickTrip and without CONNECT, so the intro
                // is gone.
                var s = app.Until("tap DEMO", s => s.Contains("ClickTrip") && !s.Contains("CONNECT"));
                // Speed 0 in mph, the unit used while no CurrentUnit is saved; value and unit are
                // separate screen lines.
                Assert.Matches(@"\n0\nmph\n", s);
                // Prefs reads the file again, so this checks what reached the disk; a missing key
                // fails the test as well.
                Assert.True((bool)app.Prefs["DemoMode"]);
            }
            using (var app = Start())
            {
                Assert.Contains("WARNING", app.Screen);
                var s = app.Until(Accept, "ClickTrip"); // no intro, no CONNECT or DEMO to tap first
                Assert.DoesNotContain("CONNECT", s);
            }
        }

        [Fact]
        public void Search_ListsBothSensors_StopRestartSkip()
        {
            using var app = Start();
            app.Until(Accept, "buttonConnect");
            var s = app.Until("tap buttonConnect", s => Count(s, "Grid: CALNORA | off") == 2);
            Assert.Contains("Available Devices", s);
            Assert.DoesNotContain("Connected Devices", s);
            Assert.DoesNotContain("Headset", s);

            // Stopping brings back the button that starts a new search, and tapping it lists both
            // sensors again while searching.
            app.Until("tap Stop search", "Search CALNORA Speedometers");
            app.Until("tap Search CALNORA Speedometers", s => s.Contains("Stop search") && Count(s, "CALNORA | off") == 2);

            s = app.Until("tap Skip", "ClickTrip");
            Assert.DoesNotContain("Available Devices", s);

            // The menu's first item opens the list again.
            OpenMenu(app);
            // Troubleshooting reopens the list, which fills with both sensors again.
            app.Until("tap Troubleshooting", s => Count(s, "Grid: CALNORA | off") == 2);
        }

        [Fact]
        public void Connect_AsksName_RefusesEmptyOrUsedName()
        {
            using var app = Start();
            app.Until(Accept, "buttonConnect");
            app.Until("tap buttonConnect", s => Count(s, "Grid: CALNORA | off") == 2);

            // Tapping a sensor that is not saved yet asks for a name before any connecting.
            app.Until("tap CALNORA", s => s.StartsWith("PROMPT Change name"));
            app.Until("answer", s => s.StartsWith("ALERT ")); // empty name
            // ok closes the alert and returns to the list; nothing is connecting and no sensor
            // with a DeviceUid was saved.
            var s = app.Until("ok", s => Count(s, "Grid: CALNORA | off") == 2);
            Assert.DoesNotContain("Connecting", s);
            Assert.DoesNotContain(AppProcess.Devices(app.Prefs), d => (string)d["DeviceUid"] != "");

            app.Until("tap CALNORA", s => s.StartsWith("PROMPT Change name"));
            // Entered as mybike, the name is saved and shown as MYBIKE.
            s = app.Until("answer mybike", "Connecting...");
            // Reads the first countdown value; the next wait passes only once a smaller number
            // shows, so the countdown must really run.
            var seconds = int.Parse(Regex.Match(s, @"Connecting...\n(\d+) sec").Groups[1].Value);
            app.Until("wait 0.5", s => Regex.Match(s, @"(\d+) sec") is var m && m.Success && int.Parse(m.Groups[1].Value) < seconds);
            app.Until("wait 0.5", s => s.Contains("ClickTrip") && !s.Contains("Connecting"));
            var bike = app.Device("MYBIKE");
            Assert.True((bool)bike["LastDevice"]);
            Assert.Equal(6, bike["ModeInfoModels"].AsArray().Count);

            // The other sensor cannot take the name now in use.
            OpenMenu(app);
            app.Until("tap Troubleshooting", s => s.Contains("Grid: CALNORA | off") && s.Contains("Grid: MYBIKE | on"));
            app.Until("tap CALNORA", s => s.StartsWith("PROMPT Change name"));
            // MyBike differs from the saved MYBIKE only in case and is still refused.
            app.Until("answer MyBike", s => s.StartsWith("ALERT "));
            s = app.Until("ok", "Grid: CALNORA | off");
            Assert.DoesNotContain("Connecting", s);
            Assert.Single(AppProcess.Devices(app.Prefs), d => (string)d["DeviceUid"] != "");
            Assert.True((bool)app.Device("MYBIKE")["LastDevice"]);
        }

        [Fact]
        public void Disconnect_ForgetsModes()
        {
            // A saved last-used sensor, which the app connects again by itself; this test sends no
            // Accept or search before using the menu.
            SavePrefs(new { }, Sensor("MYBIKE"));
            using var app = Start();
            WaitForModes(app, "MYBIKE");
            OpenMenu(app);
            var s = app.Until("tap Troubleshooting", "Grid: MYBIKE | on");
            // A connected sensor is listed under Connected Devices with a [n] number in front of
            // its target.
            Assert.Matches(@"Connected Devices\n\[\d+\] Grid: MYBIKE \| on", s);

            // Tapping the connected sensor disconnects it: it shows as off and the Connected
            // Devices heading goes.
            s = app.Until("tap MYBIKE", s => s.Contains("Grid: MYBIKE | off") && !s.Contains("Connected Devices"));
            Assert.Contains("Shutdown device", s);
            var bike = app.Device("MYBIKE");
            // Disconnecting clears LastDevice and empties the saved modes.
            Assert.False((bool)bike["LastDevice"]);
            Assert.Empty(bike["ModeInfoModels"].AsArray());
        }

        [Fact]
        public void Rename_LongPressOnKnownSensor()
        {
            // lastDevice false, so the app does not connect it by itself and the test goes through
            // the warning and the search.
            SavePrefs(new { }, Sensor("OLDBIKE", lastDevice: false));
            using var app = Start();
            app.Until(Accept, "buttonConnect");
            app.Until("tap buttonConnect", s => s.Contains("Grid: OLDBIKE | off") && s.Contains("Grid: CALNORA | off"));

            // hold is a long press; on a saved sensor it asks for a new name instead of
            // connecting.
            app.Until("hold OLDBIKE", s => s.StartsWith("PROMPT Change name"));
            var s = app.Until("answer racer", "Grid: RACER | off");
            Assert.DoesNotContain("OLDBIKE", s);
            // The saved entry is renamed, not copied: RACER exists and OLDBIKE does not.
            Assert.NotNull(app.Device("RACER"));
            Assert.Null(app.Device("OLDBIKE"));
        }

        [Fact]
        public void Modes_SwitchOnAndBackToOff()
        {
            SavePrefs(new { DemoMode = true });
            using (var demo = StartDemo())
            {
                // In demo mode the modes screen has no SwitchM targets.
                var s = demo.Until("tap clickModeGrid", "Shutdown device");
                Assert.DoesNotContain("SwitchM0", s);
            }

            SavePrefs(new { }, Sensor("MYBIKE"));
            using var app = Start();
            WaitForModes(app, "MYBIKE");
            // Right after connecting mode 0, the OFF level, is on; the loop checks modes 1 to 5,
            // all off, in 20% steps.
            var screen = app.Until("tap clickModeGrid", "SwitchM0: on | OFF");
            foreach (var (mode, level) in new[] { (1, "20%"), (2, "40%"), (3, "60%"), (4, "80%"), (5, "100%") })
                Assert.Contains($"SwitchM{mode}: off | {level}", screen);

            // Numbered again once the sensor has answered and the tap is confirmed.
            screen = app.Until("tap SwitchM3", s => Regex.IsMatch(s, @"\] SwitchM3: on \| 60%"));
            // Turning mode 3 on has turned mode 0 off.
            Assert.Contains("SwitchM0: off | OFF", screen);
            // Lines holds the output outside the screens; Contains on the array needs one whole
            // line equal to this text.
            Assert.Contains("23-31-32-33-31-2A-30-30-33", app.Lines); // the app's echo of "#1231*003" written

            // Tapping the mode that is on goes back to mode 0, OFF.
            screen = app.Until("tap SwitchM3", s => Regex.IsMatch(s, @"\] SwitchM0: on \| OFF"));
            Assert.Contains("SwitchM3: off | 60%", screen);
        }

        [Fact]
        public void Speedometer_ShowsGpsSpeedInChosenUnit()
        {
            // 300 readings at 5 m/s, more than the test rides through.
            AppProcess.WriteTrack(TrackFile, 300, speed: 5);
            SavePrefs(new { DemoMode = true });
            using var app = StartDemo(TrackFile);
            // 5 m/s is 18 km/h (5 × 3.6), and 18 / 1.609344 ≈ 11.18 mph, shown as 11 in the
            // default mph.
            app.Until("wait 0.5", s => s.Contains("\n11\nmph\n"));
            app.Until("tap ClickSettings", "unit: Speed units | off | mph");
            app.Until("tap unit", s => s.Contains("\n18\nkm/h\n"));
        }

        [Fact]
        public void Settings_SavedAndGermanAfterRestart()
        {
            SavePrefs(new { DemoMode = true });
            using (var app = StartDemo())
            {
                app.Until("tap ClickSettings", "unit: Speed units | off | mph");
                // Each toggle is written to the settings file at once, which the Prefs check after
                // it reads.
                app.Until("tap unit", "unit: Speed units | on | km/h");
                Assert.Equal("km/h", (string)app.Prefs["CurrentUnit"]);
                app.Until("tap theme", "theme: Service agent settings | off | DARK");
                Assert.Equal("DARK", (string)app.Prefs["ThemeTitle"]);
                app.Until("tap notify", "notify: Notifications | on | ON");
                // Notifications are saved on the demo device entry NoDevice, as the string ON, not
                // as a top-level setting.
                Assert.Equal("ON", (string)app.Device("NoDevice")["NotifyEnable"]);
                // Slider value 2 is saved as the string 2000 in IntervalInMeter, and
                // ServiceIntervalTotal gets the same value.
                app.Until("slide slider 2", _ => (string)app.Device("NoDevice")["IntervalInMeter"] == "2000");
                Assert.Equal("2000", (string)app.Device("NoDevice")["ServiceIntervalTotal"]);
                // Switching the language raises a restart alert in German and saves DE.
                app.Until("tap lang", s => s.StartsWith("ALERT App neu starten"));
                Assert.Equal("DE", (string)app.Prefs["LanguageTitle"]);
                app.Send("ok");
            }
            using (var app = StartDemo())
            {
                // After the restart the labels are German and unit, theme, notifications and
                // slider are as saved.
                var s = app.Until("tap ClickSettings", "unit: Geschwindigkeitseinheit | on | km/h");
                Assert.Contains("lang: Sprache", s);
                Assert.Contains("| DARK", s);
                Assert.Contains("notify: Benachrichtigungen | on | ON", s);
                // The trailing space keeps this from also matching a slider at 20 or more.
                Assert.Contains("slider: 2 ", s);
            }
        }

        [Fact]
        public void TripPanel_EditAddsMileage_ResetClearsDayTrip()
        {
            // Distances are saved in metres; with km/h chosen, 3000 and 2000 show as 3 and 2 km.
            SavePrefs(new { DemoMode = true, CurrentUnit = "km/h" }, DemoDevice(total: 3000, dayTrip: 2000));
            using var app = StartDemo();
            var s = app.Until("tap ClickTrip", "Total | 3");
            Assert.True(HasLine(s, "Total | 3") && HasLine(s, "Day Ride | 2"), s);

            app.Until("tap Edit", s => s.StartsWith("PROMPT "));
            // A non-number is refused with an error alert, after which ok returns to the same
            // prompt.
            app.Until("answer abc", s => s.StartsWith("ALERT Add New MarkerTrip Error"));
            app.Until("ok", s => s.StartsWith("PROMPT "));
            // cancel leaves the total at 3000 m.
            s = app.Send("cancel");
            Assert.True(HasLine(s, "Total | 3"), s);
            Assert.Equal(3000, (double)app.Device("NoDevice")["CurrentTotalTrip"]);

            app.Until("tap Edit", s => s.StartsWith("PROMPT "));
            // 12.5 is taken in the shown unit: 3 + 12.5 = 15.5 km, saved as 15500 m.
            app.Until("answer 12.5", s => HasLine(s, "Total | 15.5"));
            Assert.Equal(15500, (double)app.Device("NoDevice")["CurrentTotalTrip"], 3);

            // Reset clears only the day trip; the total stays 15.5 km.
            s = app.Until("tap Reset", s => HasLine(s, "Day Ride | 0"));
            Assert.True(HasLine(s, "Total | 15.5"), s);
            Assert.Equal(0, (double)app.Device("NoDevice")["CurrentMerkerTrip"]);
        }

        [Fact]
        public void TripMode_KeptAcrossRestart_BluetoothNeedsSensor()
        {
            SavePrefs(new { DemoMode = true });
            using (var app = StartDemo())
            {
                // The buttom target shows the current mode, Off when none is saved.
                app.Until("tap ClickTrip", "buttom: OFF");
                app.Until("tap OFF", "offRadioBt: (o) Off");
                app.Until("tap liveRadioBt", "buttom: Live");
                Assert.Equal("LiveMode", (string)app.Prefs["LastTripMode"]);

                app.Until("tap Live", "liveRadioBt: (o) Live Mode");
                // In demo mode no sensor is connected, so Bluetooth is refused with an alert.
                app.Until("tap bluetoothRadioBt", s => s.StartsWith("ALERT Ride Mode Wheel"));
                app.Until("ok", "buttom: Live"); // the choice closes, the old mode stays
                Assert.Equal("LiveMode", (string)app.Prefs["LastTripMode"]);
            }
            using (var app = StartDemo())
            {
                app.Until("tap ClickTrip", "buttom: Live");
                app.Until("tap Live", "offRadioBt");
                app.Until("tap offRadioBt", "buttom: OFF");
                Assert.Equal("Off", (string)app.Prefs["LastTripMode"]);
            }
        }

        [Fact]
        public void TripTracking_LiveAndBluetooth_Reminder_DebugNotifications()
        {
            // Default speed 5 m/s, each reading about 55.6 m further north.
            AppProcess.WriteTrack(TrackFile, 300);
            // Live mode, 900 m ridden, service due at 1000 m (every 1000 m), reminders and debug notifications on.
            SavePrefs(new { DemoMode = true, CurrentUnit = "km/h", LastTripMode = "LiveMode", UseNotifyDebug = true },
                new { Name = "NoDevice", DeviceUid = "", CurrentTotalTrip = 900.0, IntervalInMeter = "1000", ServiceIntervalTotal = "1000", NotifyEnable = "ON", ModeInfoModels = new object[0] });
            // LiveMode is saved, so the trip runs as soon as the tacho shows.
            using (var app = StartDemo(TrackFile))
            {
                // 900 m plus the first steps of about 55.6 m passes the 1000 m due total, which
                // raises the service reminder.
                app.Until("wait 0.5", _ => app.Notifications.Any(n => n.StartsWith("NOTIFICATION Service Interval")));
                // Total is shown in km, so at least 1 means the 1000 m were passed, and the day
                // trip grew as well.
                var s = app.Until("tap ClickTrip", s => Number(s, "Total") >= 1 && Number(s, "Day Ride") > 0);
                // Two more seconds of riding must not bring a second reminder, as the due total
                // has moved on by the interval.
                app.Send("wait 2");
                Assert.Single(app.Notifications, n => n.StartsWith("NOTIFICATION Service Interval"));
                // The next service is due at the total then (900 m and two 55.6 m steps) plus the interval.
                Assert.Equal(2011.19, double.Parse((string)app.Device("NoDevice")["ServiceIntervalTotal"], CultureInfo.InvariantCulture), 0.01);
                // With UseNotifyDebug on, starting the trip gives exactly one debug notification,
                // naming the mode.
                Assert.Equal(new[] { "NOTIFICATION Trip: Trip started (LiveMode)" }, app.Notifications.Where(n => n.Contains("Trip:")));

                app.Until("tap Live", "offRadioBt");
                // Stopping gives its own debug notification, and two seconds later still only one.
                app.Until("tap offRadioBt", _ => app.Notifications.Any(n => n.Contains("Trip stopped")));
                app.Send("wait 2");
                Assert.Single(app.Notifications, n => n.Contains("Trip stopped"));
            }

            // Bluetooth mode with the sensor connected.
            SavePrefs(new { }, Sensor("MYBIKE"));
            using (var app = Start(TrackFile))
            {
                WaitForModes(app, "MYBIKE");
                app.Until("tap ClickTrip", "buttom: OFF");
                app.Until("tap OFF", "bluetoothRadioBt");
                app.Until("tap bluetoothRadioBt", "buttom: Bluet");
                Assert.Equal("BluetoothMode", (string)app.Prefs["LastTripMode"]);
                // This sensor starts at 0, so both values above 0 mean distance is counted in
                // Bluetooth mode.
                app.Until("wait 0.5", s => Number(s, "Total") > 0 && Number(s, "Day Ride") > 0);
            }
        }

        [Fact]
        public void InfoPage_ShopByLanguage()
        {
            SavePrefs(new { DemoMode = true });
            using (var app = StartDemo())
            {
                var s = app.Until("tap ClickInfo", "=== InfoPage ===");
                Assert.Contains("FIRST CONNECTION", s);
                Assert.Contains("INFORMATION FOR CONNECTION", s);
                // SHOP NOW opens the web page at the English shop address.
                s = app.Until("tap SHOP NOW", "=== WebShopPage ===");
                Assert.Contains("web https://speedvendor.example/en/shop", s);
                app.Until("back", "=== InfoPage ===");
                app.Until("back", "ClickTrip");
            }
            // With DE saved the shop button opens the German address.
            SavePrefs(new { DemoMode = true, LanguageTitle = "DE" });
            using (var app = StartDemo())
            {
                app.Until("tap ClickInfo", "=== InfoPage ===");
                var s = app.Until("tap Button", "=== WebShopPage ===");
                Assert.Contains("web https://speedvendor.example/de/shop", s);
            }
        }

        [Fact]
        public void SideMenu_OpensClosesAndPages()
        {
            SavePrefs(new { DemoMode = true });
            using var app = StartDemo();
            OpenMenu(app);
            // Tapping the BoxView target also closes the menu.
            app.Until("tap BoxView", s => !s.Contains("Troubleshooting"));
            OpenMenu(app);
            app.Until("tap CloseSwipe", s => !s.Contains("Troubleshooting")); // the first of that name: the close button

            // Each menu item opens the web page at its English path on the shop site.
            foreach (var (item, address) in new[]
            {
                ("CALNORA store", "/en/shop"),
                ("Technical Support", "/en/support/technical-support/"),
                ("Installation Support", "/en/support/installation-support/"),
                ("Customer Contact Form", "/en/support/customer-center/"),
                ("About us", "/en/about-us"),
            })
            {
                // The menu is opened again each round; tapping an item that is not on screen would
                // make Send fail on the refusal.
                OpenMenu(app);
                var s = app.Until("tap " + item, "=== WebShopPage ===");
                Assert.Contains("web https://speedvendor.example" + address, s);
                app.Until("back", "=== MainPage ===");
            }
            OpenMenu(app);
            app.Until("tap Settings", "=== AdminSettings ===");
        }

        [Fact]
        public void AdminPage_TogglesSaved_ResetResets()
        {
            SavePrefs(new { DemoMode = true });
            using var app = StartDemo();
            OpenMenu(app);
            app.Until("tap Settings", "MotionSwitchButton: off");
            // Each switch is saved under its own key as soon as it is turned on.
            foreach (var (toggle, key) in new[] { ("MotionSwitchButton", "UseMotionSensor"), ("NotifySwitchButton", "UseNotifyDebug"), ("LiveAndBluetSwitchButton", "UseLiveAndBluet") })
            {
                app.Until("tap " + toggle, toggle + ": on");
                Assert.True((bool)app.Prefs[key], key);
            }

            // All three switch names end in SwitchButton, so a count of 3 means every one is off
            // again.
            app.Until("tap ResetButton", s => Count(s, "SwitchButton: off") == 3);
            var prefs = app.Prefs;
            Assert.False((bool)prefs["UseMotionSensor"]);
            Assert.False((bool)prefs["UseNotifyDebug"]);
            Assert.False((bool)prefs["UseLiveAndBluet"]);
        }

        [Fact]
        public void RestartAndResume_ReconnectAndSettingsComeBack()
        {
            // German, dark, km/h, LiveMode and a last-used sensor with 12000 m are saved.
            SavePrefs(new { LanguageTitle = "DE", ThemeTitle = "DARK", CurrentUnit = "km/h", LastTripMode = "LiveMode" },
                Sensor("MYBIKE", total: 12000));
            using var app = Start();
            WaitForModes(app, "MYBIKE");
            app.Until("tap clickModeGrid", "SwitchM0: on | OFF");

            var s = app.Until("tap ClickTrip", "buttom: Live");
            // 12000 m shown as 12 km under the German label for Total.
            Assert.True(HasLine(s, "Gesamt | 12"), s);
            s = app.Until("tap ClickSettings", "unit: Geschwindigkeitseinheit | on | km/h");
            Assert.Contains("lang: Sprache", s);
            Assert.Contains("| DE", s);
            Assert.Contains("| DARK", s);

            // After sleep and resume the sensor still takes mode changes.
            app.Send("sleep");
            app.Send("resume");
            app.Until("tap clickModeGrid", "SwitchM0: on | OFF");
            // A confirmed change to mode 2 shows that the sensor still takes commands after
            // resume.
            app.Until("tap SwitchM2", s => Regex.IsMatch(s, @"\] SwitchM2: on \| 40%"));
        }
    }
}
