/*
 * Data classes for the persisted device list: each DeviceInfoModel holds one device's identity,
 * trip counters, settings strings and its list of ModeInfoModel entries. AppSettingsService
 * serializes the whole list to JSON.
 */
using System;
using System.Collections.Generic;

namespace ZalteVo.Model
{
    public class DeviceInfoModel
    {
        /// <summary>
        /// Sets only the five identity values; every other property keeps its initializer or type
        /// default. Json.NET builds instances through this single public constructor, matching
        /// parameters to stored properties by name.
        /// </summary>
        public DeviceInfoModel(string name, string deviceUid, bool lastDevice, int reserveModisIndex, List<ModeInfoModel> modeInfoModels)
        {
            Name = name;
            DeviceUid = deviceUid;
            LastDevice = lastDevice;
            ReserveModisIndex = reserveModisIndex;
            ModeInfoModels = modeInfoModels;
        }
        public string Name { get; set; }
        public string DeviceUid { get; set; }
        /// <summary>
        /// AppSettingsService.GetCurrentDevice returns the first device with this flag set as the
        /// current device.
        /// </summary>
        public bool LastDevice { get; set; }
        public double CurrentTotalTrip { get; set; }
        public double CurrentMerkerTrip { get; set; }
        public string IntervalInMeter { get; set; }

        public string ServiceIntervalTotal { get; set; }

        public bool TripRun { get; set; }

        public int ReserveModisIndex { get; set; }

        public string NotifyEnable { get; set; } = "OFF";

        /// <summary>
        /// Kept as text; the default holds two zero parts joined by a colon.
        /// </summary>
        public string LastPosition { get; set; } = "0:0";

        public string TripMode { get; set; } = "Undecided";

        public List<ModeInfoModel> ModeInfoModels { get; set; }
    }

    public class ModeInfoModel
    {
        public int CommandIndex { get; set; }
        public int Index { get; set; }
        public string Title { get; set; }
        public bool Aktiv { get; set; }
        public bool Speed { get; set; }
        public bool Visible { get; set; }
        /// <summary>
        /// Parameter order (index before commandIndex) differs from the property order. Aktiv
        /// defaults to false when omitted.
        /// </summary>
        public ModeInfoModel(int index, int commandIndex, string title, bool speed, bool visible, bool aktiv = false)
        {
            Index = index;
            CommandIndex = commandIndex;
            Title = title;
            Speed = speed;
            Visible = visible;
            Aktiv = aktiv;
        }
    }

}
