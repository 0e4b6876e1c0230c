using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net;
using System.Security.Principal;
using System.Windows.Forms;

namespace dnschooser_winclient
{
    class NetworkManager
    {
        /// <summary>
        /// These are caption substrings that exclude an adapter; the match is ordinal and
        /// case-sensitive, so any caption containing TAP anywhere is dropped.
        /// </summary>
        private static readonly string[] NetworkInterfaceBlackArray = {
                "Apple Mobile Device Ethernet",
                "Bluetooth Device (RFCOMM Protocol TDI)",
                "Microsoft Virtual",
                "Microsoft ISATAP",
                "Microsoft-ISATAP",
                "Microsoft Wi-Fi Direct Virtual",
                "Microsoft Teredo Tunneling Adapter",
                "Microsoft hosted",
                "Microsoft Kernel Debug Network Adapter",
                "WAN Miniport",
                "Hamachi Network",
                "RAS Async Adapter",
                "Software Loopback",
                "TAP",
                "Teredo Tunneling Pseudo-Interface",
                "Von Microsoft gehosteter",
                "Virtueller Microsoft-Adapter",
                "VMware Virtual",
                "VirtualBox"
            };

          
        /// <summary>
        /// NICName is the adapter's SettingID, which names its key under the IPv4 Tcpip interfaces
        /// tree; the value used is NameServer.
        /// </summary>
        public static string getDNSFromRegistry(string NICName)
        {
            string localSubKey = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + NICName;
            return Program.RegistryReadString(Registry.LocalMachine, localSubKey, "NameServer");
        }

        public static void setDNSToRegistry(string NICName, string DNS)
        {
            string localSubKey = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + NICName;
            Program.RegistryWriteString(Registry.LocalMachine, localSubKey, "NameServer", DNS);
        }

        /// <summary>
        /// This does the same lookup as getDNSFromRegistry, but under the Tcpip6 tree for IPv6.
        /// </summary>
        public static string getDNSv6FromRegistry(string NICName)
        {
            string localSubKey = @"SYSTEM\CurrentControlSet\Services\Tcpip6\Parameters\Interfaces\" + NICName;
            return Program.RegistryReadString(Registry.LocalMachine, localSubKey, "NameServer");
        }

        public static void setDNSv6ToRegistry(string NICName, string DNS)
        {
            string localSubKey = @"SYSTEM\CurrentControlSet\Services\Tcpip6\Parameters\Interfaces\" + NICName;
            Program.RegistryWriteString(Registry.LocalMachine, localSubKey, "NameServer", DNS);
        }

        public static Dictionary<string, NetworkListItem> GetNICs()
        {
            Dictionary<string, NetworkListItem> NICs = new Dictionary<string, NetworkListItem>();
            using (ManagementObjectSearcher search = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapterConfiguration Where IPEnabled = 'True'"))
            using (ManagementObjectCollection results = search.Get())
            foreach (ManagementObject mo in results)
            {  
                bool KeepManagementObject = false;
    
                string nicCaption = mo["Caption"] as string;
                if (nicCaption != null)
                {
                    bool blackFound = false;
                    foreach (string blackItem in NetworkInterfaceBlackArray)
                    {
                        // One matching substring is enough to drop the adapter.
                        if (nicCaption.Contains(blackItem))
                        {
                            blackFound = true;
                            break;
                        }
                    }

                    if (!blackFound)
                    {
                        try
                        {
                            // Captions are the keys, so a second adapter with the same caption
                            // makes Add throw; the catch leaves it out, and it is disposed below.
                            NICs.Add(nicCaption, new NetworkListItem(mo));
                            KeepManagementObject = true;
                        }
                        catch (ArgumentException)
                        {

                        }
                    }
                }
                // Objects not handed to a NetworkListItem are released here; the kept ones are
                // released later through ReleaseNICs.
                if (!KeepManagementObject)
                    mo.Dispose();
            }
            return NICs;
        }

        /// <summary>
        /// The items from GetNICs are released once every adapter is restored.
        /// </summary>
        public static void RestoreAllNICconfig()
        {
            Dictionary<string,NetworkListItem> NICs = GetNICs();
            foreach (KeyValuePair<string, NetworkListItem> NIC in NICs )
            {
                // The restart flag each call returns is ignored here.
                NIC.Value.DeactiveDNSChooser();
            }
            ReleaseNICs(NICs);
        }

        public static void ReleaseNICs(Dictionary<string, NetworkListItem> NICs)
        {
            if (NICs != null)
            {
                foreach (KeyValuePair<string, NetworkListItem> NIC in NICs)
                {
                    NIC.Value.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Wraps one Win32_NetworkAdapterConfiguration object and holds it until Dispose.
    /// </summary>
    public class NetworkListItem
    {
        private ManagementObject NICconfig;

        public NetworkListItem(ManagementObject NICconfig)
        {
            this.NICconfig = NICconfig;
        }

        public string Name()
        {
            if (NICconfig != null)
            {
                // SettingID is the key used for both the Tcpip registry path and the saved-DNS
                // value.
                return NICconfig["SettingID"] as string;
            }
            return null;
        }
        public override string ToString()
        {
            return NICconfig["Caption"].ToString();
        }     

        public bool IsDefaultNIC(string bestIp)
        {
            // getBestInterfaceIP returns an empty string on failure, which counts as no match.
            if (bestIp == "")
                return false;
            string[] IPs = NICconfig["IPAddress"] as string[];
            // This is an exact string match against every address WMI lists for this adapter.
            return IPs != null && IPs.Contains(bestIp);
        }

        public bool IsDNSChooserActive()
        {
            string[] searchorders = DNSSearchOrders();
            if( searchorders != null )
            {
                return (searchorders[0] == "127.0.0.1");
            } 
            else
            {   //if DHCP is disabled and DNS is not set, DNSSearchOrders will return null
                string registryDNS = NetworkManager.getDNSFromRegistry(this.Name());
                return (registryDNS != null && registryDNS.Contains("127.0.0.1"));
            }
        }

        public bool IsDHCPEnabled()
        {
            return (bool)NICconfig["DHCPEnabled"];
        }

        public string[] DNSSearchOrders()
        {
            return NICconfig["DNSServerSearchOrder"] as string[];
        }

        public void ActiveDNSChooser()
        {
            // Returning when already active keeps the saved value from being overwritten with the
            // loopback setting.
            if (this.Name() == null || this.IsDNSChooserActive())
                return;

            // The backup is read before setDNS changes the adapter and is stored under the cowork
            // key as a value named by SettingID.
            string oldDNS = NetworkManager.getDNSFromRegistry(this.Name());
            Program.RegistryWriteString(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Services\dnschooser\cowork", this.Name(), oldDNS);
            setDNS("127.0.0.1");
        }

        public bool DeactiveDNSChooser()
        {
            if (this.Name() == null || !this.IsDNSChooserActive())
            {
                return true;
            }

            // needRestart stays true on every path except the fixed-server fallback below.
            bool needRestart = true;
            string oldDNS = Program.RegistryReadString(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Services\dnschooser\cowork", this.Name());
            // A saved loopback value would restore the active state, so it is treated as no saved
            // value.
            if(oldDNS == "127.0.0.1")
            {
                oldDNS = "";
            }

            // With no saved servers and DHCP off, a fixed server address is set and needRestart
            // becomes false. With DHCP on, the empty value reaches setDNS, which turns it into a
            // null list.
            if(string.IsNullOrEmpty(oldDNS) && !this.IsDHCPEnabled())
            {
                oldDNS = "1.2.4.8";
                needRestart = false;
            }

            setDNS(oldDNS);
            // Null is written over the saved value once it has been applied.
            Program.RegistryWriteString(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Services\dnschooser\cowork", this.Name(), null);
            return needRestart;
        }

        public UInt32 setDNS(string DNS)
        {
            string[] DNSs = null;
            if (DNS != null && DNS != "")
            {
                DNSs = DNS.Split(',');
            }

            ManagementBaseObject DNS_Property = NICconfig.GetMethodParameters("SetDNSServerSearchOrder");
            DNS_Property["DNSServerSearchOrder"] = DNSs;

            ManagementBaseObject Ret = NICconfig.InvokeMethod("SetDNSServerSearchOrder", DNS_Property, null);
            // The input and output parameter objects are disposed as soon as they have been used.
            DNS_Property.Dispose();
            UInt32 ret = (uint)Ret["ReturnValue"];
            Ret.Dispose();
            // For WMI return code 84 the string is also written straight to the NameServer
            // registry value; every code is still returned to the caller.
            if(ret == 84)
            {
                NetworkManager.setDNSToRegistry(this.Name(), DNS);
            }
            return ret;
        }

        /// <summary>
        /// The delete runs before the adds so that only the listed servers remain. Each process
        /// is awaited, so they run in that order.
        /// </summary>
        public void setDNSv6(List<string> IPs)
        {
            string NICName = this.Name();
            Process process = new Process();
            // The quoted SettingID names the adapter for netsh, and all removes every configured
            // IPv6 DNS server.
            ProcessStartInfo startInfo = new ProcessStartInfo("netsh", "interface ipv6 delete dns \"" + NICName + "\" all");
            startInfo.WindowStyle = ProcessWindowStyle.Minimized;

            process.StartInfo = startInfo;
            process.Start();
            process.WaitForExit();
            foreach (var IP in IPs)
            {
                IPAddress parsedIP;
                // Null or unparsable entries are skipped, and ToString writes the parsed form, so
                // netsh receives a normalized address.
                if (IP == null || !IPAddress.TryParse(IP, out parsedIP))
                    continue;
                // validate=no tells netsh not to check the server before adding it.
                startInfo = new ProcessStartInfo("netsh", "interface ipv6 add dns \"" + NICName + "\" " + parsedIP.ToString() + " validate=no");
                startInfo.WindowStyle = ProcessWindowStyle.Minimized;
                // One Process object is reused, and each Start launches a new netsh with the
                // replaced StartInfo.
                process.StartInfo = startInfo;
                process.Start();
                process.WaitForExit();
            }
        }

        /// <summary>
        /// Releases the wrapped WMI object; NetworkManager.ReleaseNICs calls this for every item
        /// GetNICs returned.
        /// </summary>
        public void Dispose()
        {
            if (NICconfig != null)
            {
                NICconfig.Dispose();
            }
        }

    }

}
