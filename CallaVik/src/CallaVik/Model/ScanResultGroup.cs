using System.Collections.Generic;

namespace CallaVik.Model
{
    /// <summary>
    /// One group of found devices in the scan list, such as available or connected devices.
    /// </summary>
    public class ScanResultGroup : List<BluetoothPeripheral>
    {
        public string GroupName { get; }

        public ScanResultGroup(string groupName, List<BluetoothPeripheral> bluetoothPeripherals) : base(bluetoothPeripherals)
        {
            GroupName = groupName;
        }
    }
}
