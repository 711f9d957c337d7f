// Stand-in for the WindowsDeviceManager library (SetupAPI device properties), which no
// registry serves. It answers from the stand-in machine's WMI data: the devices are
// Win32_PnPEntity, their driver versions Win32_PnPSignedDriver.
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace WindowsDeviceManager
{
    public class DevicePropertyKey
    {
        internal DevicePropertyKey(string wmiProperty)
        {
            WmiProperty = wmiProperty;
        }

        internal string WmiProperty { get; private set; }
    }

    public static class DevicePropertyKeys
    {
        public static class Device
        {
            public static readonly DevicePropertyKey HardwareIds = new DevicePropertyKey("HardwareID");
            public static readonly DevicePropertyKey DriverVersion = new DevicePropertyKey("DriverVersion");
        }
    }

    public class DeviceProperty
    {
        internal DeviceProperty(object value)
        {
            Value = value;
        }

        public object Value { get; private set; }
    }

    public class DeviceInfo
    {
        private readonly IDictionary<string, object> properties;

        internal DeviceInfo(string instanceId, IDictionary<string, object> properties)
        {
            InstanceId = instanceId;
            this.properties = properties;
        }

        public string InstanceId { get; private set; }

        public DeviceProperty GetProperty(DevicePropertyKey key)
        {
            object value;
            properties.TryGetValue(key.WmiProperty, out value);
            return new DeviceProperty(value);
        }
    }

    public class DeviceInfoSet
    {
        private readonly List<DeviceInfo> devices;

        internal DeviceInfoSet(List<DeviceInfo> devices)
        {
            this.devices = devices;
        }

        public IEnumerable<DeviceInfo> GetDevices()
        {
            return devices;
        }
    }

    public static class DeviceManager
    {
        public static DeviceInfoSet GetDevices()
        {
            Dictionary<string, object> driverVersions = Query("SELECT DeviceID, DriverVersion FROM Win32_PnPSignedDriver")
                .Where(d => d["DeviceID"] != null)
                .GroupBy(d => d["DeviceID"].ToString())
                .ToDictionary(g => g.Key, g => g.First()["DriverVersion"]);

            List<DeviceInfo> devices = new List<DeviceInfo>();
            foreach (ManagementObject entity in Query("SELECT DeviceID, HardwareID FROM Win32_PnPEntity"))
            {
                string instanceId = (string)entity["DeviceID"];
                object driverVersion;
                driverVersions.TryGetValue(instanceId, out driverVersion);
                devices.Add(new DeviceInfo(instanceId, new Dictionary<string, object>
                {
                    { "HardwareID", entity["HardwareID"] },
                    { "DriverVersion", driverVersion },
                }));
            }
            return new DeviceInfoSet(devices);
        }

        private static IEnumerable<ManagementObject> Query(string query)
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\CIMV2", query))
                return searcher.Get().Cast<ManagementObject>().ToList();
        }
    }
}
