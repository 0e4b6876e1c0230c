// Stand-in for WMI (System.Management), which Mono does not provide on Linux. It answers the one
// query the client runs, Win32_NetworkAdapterConfiguration with IPEnabled, from this machine's
// interfaces. An adapter's DNS servers are the NameServer value of its key under
// HKLM\SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces, as on Windows, and
// SetDNSServerSearchOrder writes that value only: the machine's own resolver is never touched.
using Microsoft.Win32;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace System.Management
{
    public class ManagementBaseObject : IDisposable
    {
        protected readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            get { object value; return properties.TryGetValue(propertyName, out value) ? value : null; }
            set { properties[propertyName] = value; }
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        const string InterfacesKey = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\";

        internal ManagementObject(NetworkInterface nic)
        {
            IPInterfaceProperties ip = nic.GetIPProperties();
            properties["Caption"] = nic.Name;
            properties["SettingID"] = nic.Name;
            properties["IPAddress"] = ip.UnicastAddresses.Select(a => a.Address.ToString()).ToArray();
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(InterfacesKey + nic.Name))
            {
                properties["DHCPEnabled"] = (key?.GetValue("EnableDHCP") as int? ?? 0) != 0;
                string nameServer = key?.GetValue("NameServer") as string;
                string[] osServers = ip.DnsAddresses.Select(a => a.ToString()).ToArray();
                properties["DNSServerSearchOrder"] = !string.IsNullOrEmpty(nameServer) ? nameServer.Split(',') : osServers.Length > 0 ? osServers : null;
            }
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject();
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, object options)
        {
            if (methodName != "SetDNSServerSearchOrder")
                throw new NotImplementedException(methodName);
            string[] servers = inParameters["DNSServerSearchOrder"] as string[];
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(InterfacesKey + this["SettingID"]))
            {
                key.SetValue("NameServer", servers == null ? "" : string.Join(",", servers));
            }
            ManagementBaseObject result = new ManagementBaseObject();
            result["ReturnValue"] = 0u;
            return result;
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        public ManagementObjectSearcher(string queryString)
        {
        }

        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection(NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback
                    && nic.GetIPProperties().UnicastAddresses.Any(a => a.Address.AddressFamily == AddressFamily.InterNetwork))
                .Select(nic => new ManagementObject(nic)).ToList());
        }

        public void Dispose()
        {
        }
    }
}
