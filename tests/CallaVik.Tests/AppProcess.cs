// Runs the start program (the app on the phone stand-in) as its own process and uses it as a user would:
// each command goes to its console, and the screen it prints back is read. Also reads and writes the saved
// settings file (PREFERENCES_FILE) and writes GPS track files (GPS_TRACK_FILE).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Xunit;

namespace CallaVik.Tests
{
    public sealed class AppProcess : IDisposable
    {
        static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(60);

        readonly Process process;
        readonly string prefsFile;
        readonly BlockingCollection<string> screens = new BlockingCollection<string>();
        readonly List<string> lines = new List<string>();
        readonly StringBuilder errors = new StringBuilder();

        /// <summary>The screen printed last.</summary>
        public string Screen { get; private set; }

        public AppProcess(string prefsFile, string gpsTrackFile = null)
        {
            this.prefsFile = prefsFile;
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                WorkingDirectory = Path.GetDirectoryName(prefsFile),
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "CallaVik.Start.dll"));
            start.Environment["PREFERENCES_FILE"] = prefsFile;
            if (gpsTrackFile != null)
                start.Environment["GPS_TRACK_FILE"] = gpsTrackFile;
            process = Process.Start(start);
            process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (errors) errors.AppendLine(e.Data); };
            process.BeginErrorReadLine();
            new Thread(ReadOutput) { IsBackground = true }.Start();
            Screen = NextScreen("(start)");
        }

        /// <summary>The lines printed outside the screens (notifications, the app's own console lines).</summary>
        public string[] Lines { get { lock (lines) return lines.ToArray(); } }

        public string[] Notifications => Lines.Where(l => l.StartsWith("NOTIFICATION ")).ToArray();

        public string Errors { get { lock (errors) return errors.ToString(); } }

        /// <summary>Sends one command and returns the screen printed for it. Fails when the phone refuses
        /// the command (e.g. no such target) or the app reported an error on stderr.</summary>
        public string Send(string command)
        {
            process.StandardInput.WriteLine(command);
            process.StandardInput.Flush();
            Screen = NextScreen(command);
            if (Screen.StartsWith("? "))
                Assert.Fail($"the phone refused '{command}':\n{Screen}");
            if (Errors.Length > 0)
                Assert.Fail($"the app wrote errors (after '{command}'):\n{Errors}");
            return Screen;
        }

        /// <summary>Sends the command, then waits half a second at a time until the screen meets the
        /// condition; fails at the deadline.</summary>
        public string Until(string command, Func<string, bool> condition, double seconds = 30)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            Send(command);
            while (!condition(Screen))
            {
                if (DateTime.UtcNow > deadline)
                    Assert.Fail($"'{command}': not reached within {seconds} s. Last screen:\n{Screen}");
                Send("wait 0.5");
            }
            return Screen;
        }

        public string Until(string command, string text, double seconds = 30) =>
            Until(command, s => s.Contains(text), seconds);

        /// <summary>Sends a command after which the app should end; true when it ended in time.</summary>
        public bool EndsAfter(string command, double seconds = 20)
        {
            process.StandardInput.WriteLine(command);
            process.StandardInput.Flush();
            return process.WaitForExit(TimeSpan.FromSeconds(seconds));
        }

        public JsonObject Prefs => ReadPrefs(prefsFile);

        /// <summary>The saved device of that name (from the json string under "KnowDeviceList"), or null.</summary>
        public JsonObject Device(string name) =>
            Devices(Prefs).FirstOrDefault(d => (string)d["Name"] == name);

        public static JsonObject[] Devices(JsonObject prefs) =>
            JsonNode.Parse((string)prefs["KnowDeviceList"] ?? "[]").AsArray().Select(d => d.AsObject()).ToArray();

        public static JsonObject ReadPrefs(string file)
        {
            for (var tries = 0; ; tries++)
            {
                if (!File.Exists(file))
                    return new JsonObject();
                try
                {
                    using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    return JsonNode.Parse(stream).AsObject();
                }
                catch (Exception ex) when (tries < 20 && (ex is IOException || ex is JsonException))
                {
                    Thread.Sleep(100); // the app is writing it
                }
            }
        }

        /// <summary>Writes the saved settings: the settings' properties, and the devices as the json string
        /// under "KnowDeviceList".</summary>
        public static void WritePrefs(string file, object settings, params object[] devices)
        {
            var json = JsonSerializer.SerializeToNode(settings).AsObject();
            if (devices.Length > 0)
                json["KnowDeviceList"] = JsonSerializer.Serialize(devices);
            File.WriteAllText(file, json.ToJsonString());
        }

        /// <summary>A GPS track riding north: readings 0.0005° latitude (about 55 m) apart at the speed in m/s.</summary>
        public static void WriteTrack(string file, int readings, double speed = 5) =>
            File.WriteAllLines(file, Enumerable.Range(0, readings)
                .Select(i => FormattableString.Invariant($"{48 + i * 0.0005:F6} 11.000000 {speed}")));

        void ReadOutput()
        {
            // A screen is one block: an optional "? error", ALERT, PROMPT or SHEET line, "=== Page ===", ..., "=== end ===".
            var screen = new StringBuilder();
            string line;
            while ((line = process.StandardOutput.ReadLine()) != null)
            {
                if (screen.Length == 0 && !new[] { "=== ", "? ", "ALERT ", "PROMPT ", "SHEET " }.Any(line.StartsWith))
                {
                    lock (lines) lines.Add(line);
                    continue;
                }
                screen.Append(line).Append('\n');
                if (line == "=== end ===")
                {
                    screens.Add(screen.ToString());
                    screen.Clear();
                }
            }
            screens.CompleteAdding();
        }

        string NextScreen(string command)
        {
            if (!screens.TryTake(out var screen, ReplyTimeout))
                Assert.Fail($"no screen after '{command}' (app {(process.HasExited ? "ended" : "silent")}).\n{Errors}");
            return screen;
        }

        public void Dispose()
        {
            try
            {
                if (!process.HasExited)
                    process.Kill(true);
                process.WaitForExit(10000);
            }
            catch (InvalidOperationException)
            {
            }
            process.Dispose();
        }
    }
}
