// Stand-in for Xamarin.Essentials Preferences: key/value settings kept in a JSON file.
// The file is named by the PREFERENCES_FILE environment variable, by default
// <LocalApplicationData>/CallaVik/preferences.json. It is read on first use and written on every Set.
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Xamarin.Essentials
{
    public static class Preferences
    {
        static readonly object gate = new object();
        static JObject values;
        static string filePath;

        public static bool Get(string key, bool defaultValue) => GetValue(key, defaultValue);

        public static string Get(string key, string defaultValue) => GetValue(key, defaultValue);

        public static void Set(string key, bool value) => SetValue(key, new JValue(value));

        /// <summary>
        /// A null string is kept as a JSON null, which Get then answers with the default;
        /// Xamarin.Essentials removes the key on a null value instead.
        /// </summary>
        public static void Set(string key, string value) => SetValue(key, value == null ? JValue.CreateNull() : new JValue(value));

        static T GetValue<T>(string key, T defaultValue)
        {
            lock (gate)
            {
                Load();
                if (!values.TryGetValue(key, out JToken token) || token.Type == JTokenType.Null)
                    return defaultValue;
                try
                {
                    return token.ToObject<T>();
                }
                catch (Exception ex) when (ex is JsonException || ex is FormatException || ex is InvalidCastException)
                {
                    return defaultValue;
                }
            }
        }

        static void SetValue(string key, JToken value)
        {
            lock (gate)
            {
                Load();
                values[key] = value;
                string directory = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(directory))
                    Directory.CreateDirectory(directory);
                File.WriteAllText(filePath, values.ToString(Formatting.Indented));
            }
        }

        // Called under the lock.
        static void Load()
        {
            if (values != null)
                return;

            filePath = Environment.GetEnvironmentVariable("PREFERENCES_FILE");
            if (string.IsNullOrEmpty(filePath))
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                filePath = Path.Combine(appData, "CallaVik", "preferences.json");
            }

            values = new JObject();
            if (!File.Exists(filePath))
                return;
            try
            {
                if (JToken.Parse(File.ReadAllText(filePath)) is JObject saved)
                    values = saved;
            }
            catch (JsonException)
            {
                // An unreadable file counts as empty; the next Set overwrites it.
            }
        }
    }
}
