/*
 * Static, process-wide settings store backed by Xamarin.Essentials Preferences. Each scalar
 * setting is saved under a key equal to its property name. The known-device list is saved
 * separately as one JSON string. LoadSettings must run before GetCurrentDevice, which returns null
 * while the list is still unloaded. SaveSettings and SaveJsonSettings each persist only their own
 * half.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using ZalteVo.Model;
using ZalteVo.RESX;
using System.Globalization;
using System.Threading.Tasks;
using Xamarin.Essentials;
using System.Runtime.CompilerServices;

namespace ZalteVo.Services
{
    public class AppSettingsService
    {
        #region consts

        /// <summary>
        /// Name given to the placeholder device that GetCurrentDevice creates when no device is
        /// marked as last used.
        /// </summary>
        public const string DemoDevice = "NoDevice";

        #endregion

        #region propertys

        /// <summary>
        /// Null until LoadJsonSettings has run. After a successful load it is never null, because
        /// an empty or missing stored value becomes an empty list.
        /// </summary>
        public static List<DeviceInfoModel> KnowDeviceList { get; set; }

        public static bool UseMotionSensor { get; set; }
        public static bool UseNotifyDebug { get; set; }
        public static bool UseLiveAndBluet { get; set; }
        public static bool LastGPSAccessUnknown { get; set; }
        public static string LanguageTitle { get; set; }
        public static string ThemeTitle { get; set; }
        public static bool DemoMode { get; set; }
        public static string CurrentUnit { get; set; }
        public static string LastTripMode { get; set; }
    
        #endregion

        #region Load/Save settings

        public static async Task LoadSettings()
        {
            UseMotionSensor = Preferences.Get("UseMotionSensor", false);
            UseNotifyDebug = Preferences.Get("UseNotifyDebug", false);
            UseLiveAndBluet = Preferences.Get("UseLiveAndBluet", false);
            LastGPSAccessUnknown = Preferences.Get("LastGPSAccessUnknown", false);
            LanguageTitle = Preferences.Get("LanguageTitle", "");
            ThemeTitle = Preferences.Get("ThemeTitle", "");
            DemoMode = Preferences.Get("DemoMode", false);
            CurrentUnit = Preferences.Get("CurrentUnit", "");
            // Unlike the other string settings, LastTripMode falls back to "Undecided", the same
            // default DeviceInfoModel.TripMode uses.
            LastTripMode = Preferences.Get("LastTripMode", "Undecided");
            await LoadJsonSettings();
        }

        private static async Task LoadJsonSettings()
        {
            // Deserialization runs on a thread-pool task. If it throws, the exception is swallowed
            // and KnowDeviceList keeps its previous value, which is null on first load.
            await Task.Run(() => {
                try
                {
                    // With no stored key the empty string is deserialized, which yields null and
                    // is replaced below by an empty list.
                    KnowDeviceList = JsonConvert.DeserializeObject<List<DeviceInfoModel>>(Preferences.Get("KnowDeviceList", ""));
                    if (KnowDeviceList == null)
                    {
                        KnowDeviceList = new List<DeviceInfoModel>();
                    }
                }
                catch (Exception)
                {
                }
            });

        }

        /// <summary>
        /// Writes the current in-memory list, including any demo device GetCurrentDevice has added.
        /// SaveSettings does not write this key.
        /// </summary>
        public static void SaveJsonSettings()
        {
            string sDeviceList = JsonConvert.SerializeObject(KnowDeviceList);
            Preferences.Set("KnowDeviceList", sDeviceList);
        }

        public static void SaveSettings()
        {
            Preferences.Set("UseMotionSensor", UseMotionSensor);
            Preferences.Set("UseNotifyDebug", UseNotifyDebug);
            Preferences.Set("UseLiveAndBluet", UseLiveAndBluet);
            Preferences.Set("LastGPSAccessUnknown", LastGPSAccessUnknown);
            Preferences.Set("LanguageTitle", LanguageTitle);
            Preferences.Set("ThemeTitle", ThemeTitle);
            Preferences.Set("DemoMode", DemoMode);
            Preferences.Set("CurrentUnit", CurrentUnit);
            Preferences.Set("LastTripMode", LastTripMode);
        }

        public static DeviceInfoModel GetCurrentDevice()
        {
            if (KnowDeviceList == null)
            {
                return null;
            }

            // When several devices carry LastDevice, the first in list order wins.
            DeviceInfoModel dim = KnowDeviceList.FirstOrDefault(d => d.LastDevice);
            if(dim == null)
            {
                dim = KnowDeviceList.FirstOrDefault(d => d.Name == DemoDevice);
                if (dim == null)
                {
                    // The new demo device is only added in memory; it is not persisted until
                    // SaveJsonSettings is called.
                    dim = new DeviceInfoModel(DemoDevice, "", false, 0, new List<ModeInfoModel>());
                    KnowDeviceList.Add(dim);
                }
            }

            return dim;
        }

        /// <summary>
        /// default settings after first install
        /// </summary>
        public static void LoadDefaultSettings()
        {
            // For example, a German UI culture gives "de", stored as "DE".
            string sLanguageIso = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            string sLanguage = sLanguageIso.ToUpper();
            // The unit is always set to the SMPH resource text. TripHelper treats any unit other
            // than SKMHText as miles.
            CurrentUnit = AppResources.SMPHText;
            LanguageTitle = sLanguage;
            SaveSettings();
        }

        /// <summary>
        /// Writes fixed values for six keys only. ThemeTitle, CurrentUnit, LastTripMode and the
        /// device list are left untouched. The static properties keep their values until
        /// LoadSettings reads the keys again.
        /// </summary>
        public static void ResetData()
        {
            Preferences.Set("UseMotionSensor", false);
            Preferences.Set("UseNotifyDebug", false);
            Preferences.Set("UseLiveAndBluet", false);
            Preferences.Set("LastGPSAccessUnknown", false);
            Preferences.Set("LanguageTitle", "EN");
            Preferences.Set("DemoMode", false);
        }

        #endregion
    }
}
