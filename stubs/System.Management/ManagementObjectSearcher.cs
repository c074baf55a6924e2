// Stand-in for WMI (System.Management), which Mono does not implement. It holds only what
// HidDeviceList.Load calls, and answers a "SELECT * FROM Win32_PnPEntity where PNPDeviceId Like '...'"
// query from its own table of this machine's PnP entities: the HID interfaces of the device
// stand-in in stubs/AtUsbHid and one HID device of another vendor.
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObject
    {
        string deviceId;

        public ManagementObject(string deviceId)
        {
            this.deviceId = deviceId;
        }

        public object this[string propertyName]
        {
            get { return propertyName == "DeviceID" || propertyName == "PNPDeviceID" ? deviceId : null; }
        }
    }

    public class ManagementObjectSearcher
    {
        static readonly string[] PnPEntities =
        {
            @"HID\VID_20C7&PID_0007&MI_00\7&1A2B3C4D&0&0000",
            @"HID\VID_20C7&PID_0007&MI_01\7&2B3C4D5E&0&0000",
            @"HID\VID_046D&PID_C52B&MI_01\7&3C4D5E6F&0&0000"
        };

        string query;

        public ManagementObjectSearcher(string queryString)
        {
            query = queryString;
        }

        public List<ManagementObject> Get()
        {
            List<ManagementObject> result = new List<ManagementObject>();
            Match m = Regex.Match(query, @"^\s*SELECT\s+\*\s+FROM\s+Win32_PnPEntity\s+where\s+PNPDeviceId\s+Like\s+'(?<pattern>[^']*)'\s*$", RegexOptions.IgnoreCase);
            if (!m.Success)
                throw new ArgumentException("Invalid query: " + query);

            // WQL LIKE: % any run, _ one character, \\ one backslash.
            string pattern = m.Groups["pattern"].Value;
            StringBuilder rx = new StringBuilder("^");
            for (int i = 0; i < pattern.Length; ++i)
            {
                char c = pattern[i];
                if (c == '%')
                    rx.Append(".*");
                else if (c == '_')
                    rx.Append('.');
                else if (c == '\\' && i + 1 < pattern.Length && pattern[i + 1] == '\\')
                    rx.Append(Regex.Escape(pattern[++i].ToString()));
                else
                    rx.Append(Regex.Escape(c.ToString()));
            }
            rx.Append('$');

            foreach (string id in PnPEntities)
                if (Regex.IsMatch(id, rx.ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline))
                    result.Add(new ManagementObject(id));
            return result;
        }
    }
}
