/*
 * Wraps the IP Helper API to report three facts about the local machine: the next-hop gateway of
 * the default route, the IPv4 address of the interface that route leaves through, and the MAC of
 * the first adapter with a nonzero leading byte. The private structs mirror the native layouts so
 * Marshal.PtrToStructure can read the buffer GetAdaptersInfo fills, and their field order and
 * fixed sizes must not change. Both adapter lookups size a buffer for one entry, grow it once when
 * the call reports overflow, then walk the linked list the API writes into that buffer. Each
 * method returns an empty string when a call fails or nothing matches.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;

namespace dnschooser_winclient
{
    class IPHelper
    {
        private const int MAX_ADAPTER_DESCRIPTION_LENGTH = 128;
        /// <summary>
        /// GetAdaptersInfo returns this when the buffer is too small, and it also writes the
        /// required size into its length argument.
        /// </summary>
        private const int ERROR_BUFFER_OVERFLOW = 111;
        private const int MAX_ADAPTER_NAME_LENGTH = 256;
        private const int MAX_ADAPTER_ADDRESS_LENGTH = 8;

        /// <summary>
        /// PtrToStructure copies this record field by field, so reordering or resizing any field
        /// would misread every field after it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct IP_ADAPTER_INFO
        {
            public IntPtr Next;
            public int ComboIndex;
            /// <summary>
            /// This is an inline ANSI char array of 260 bytes (256 + 4), not a pointer, matching
            /// the native declaration's size.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_ADAPTER_NAME_LENGTH + 4)]
            public string AdapterName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_ADAPTER_DESCRIPTION_LENGTH + 4)]
            public string AdapterDescription;
            public uint AddressLength;
            
            /// <summary>
            /// Raw hardware address bytes; AddressLength tells how many of the eight are in use.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_ADAPTER_ADDRESS_LENGTH)]
            public byte[] Address;
            public int Index;

            public uint Type;
            public uint DhcpEnabled;
            public IntPtr CurrentIpAddress;

            /// <summary>
            /// The first address entry is held inline, and any further entries hang off its Next
            /// pointer.
            /// </summary>
            public IP_ADDR_STRING IpAddressList;
            public IP_ADDR_STRING GatewayList;
            public IP_ADDR_STRING DhcpServer;

            public bool HaveWins;

            public IP_ADDR_STRING PrimaryWinsServer;
            public IP_ADDR_STRING SecondaryWinsServer;

            public int LeaseObtained;
            public int LeaseExpires;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct IP_ADDRESS_STRING
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
            public string Address;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct IP_ADDR_STRING
        {
            public IntPtr Next;
            public IP_ADDRESS_STRING IpAddress;
            public IP_ADDRESS_STRING IpMask;
            public Int32 Context;
        }

        [DllImport("Iphlpapi.dll", EntryPoint = "GetBestRoute")]
        static extern int GetBestRoute(UInt32 dwDestAddr, UInt32 dwSourceAddr, out MIB_IPFORWARDROW pBestRoute);

        /// <summary>
        /// This struct has no StructLayout attribute, but C# structs default to sequential layout,
        /// which lets GetBestRoute fill it as an out parameter.
        /// </summary>
        public struct MIB_IPFORWARDROW
        {
            public UInt32 dwForwardDest;
            public UInt32 dwForwardMask;
            public UInt32 dwForwardPolicy;
            public UInt32 dwForwardNextHop;
            public UInt32 dwForwardIfIndex;
            public MIB_IPFORWARD_TYPE dwForwardType;
            public MIB_IPPROTO dwForwardProto;
            public UInt32 dwForwardAge;
            public UInt32 dwForwardNextHopAS;
            public Int32 dwForwardMetric1;
            public Int32 dwForwardMetric2;
            public Int32 dwForwardMetric3;
            public Int32 dwForwardMetric4;
            public Int32 dwForwardMetric5;
        }

        public enum MIB_IPFORWARD_TYPE : uint
        {
            MIB_IPROUTE_TYPE_OTHER = 1,       // none of the following
            MIB_IPROUTE_TYPE_INVALID = 2,     // an invalidated route
            MIB_IPROUTE_TYPE_DIRECT = 3,      // route to directly connected interface
            MIB_IPROUTE_TYPE_INDIRECT = 4     // route to remote destination
        }

        public enum MIB_IPPROTO : uint
        {
            MIB_IPPROTO_OTHER = 1,                                       // some other protocol
            MIB_IPPROTO_LOCAL = 2,                                       // local interface
            MIB_IPPROTO_NETMGMT = 3,                                     // static route set through network management
            MIB_IPPROTO_ICMP = 4,                                        // result of ICMP redirect
            MIB_IPPROTO_EGP = 5,                                         // Exterior Gateway Protocol
            MIB_IPPROTO_GGP = 6,                                         // Gateway-to-Gateway Protocol
            MIB_IPPROTO_HELLO = 7,                                       // Hello protocol
            MIB_IPPROTO_RIP = 8,                                         // Routing Information Protocol
            MIB_IPPROTO_IS_IS = 9,                                       // Intermediate System-to-Intermediate System protocol
            MIB_IPPROTO_ES_IS = 10,                                      // End System-to-Intermediate System protocol
            MIB_IPPROTO_CISCO = 11,                                      // Cisco Interior Gateway Routing Protocol
            MIB_IPPROTO_BBN = 12,                                        // BBN Interior Gateway Protocol
            MIB_IPPROTO_OSPF = 13,                                       // Open Shortest Path First
            MIB_IPPROTO_BGP = 14,                                        // Border Gateway Protocol
            MIB_IPPROTO_NT_AUTOSTATIC = 10002,                           // special Windows auto static route
            MIB_IPPROTO_NT_STATIC = 10006,                               // special Windows static route
            MIB_IPPROTO_NT_STATIC_NON_DOD = 10007                        // special Windows non-DoD static route
        }

        [DllImport("iphlpapi.dll", CharSet = CharSet.Auto)]
        private static extern int GetBestInterface(UInt32 DestAddr, out UInt32 BestIfIndex);
        [DllImport("iphlpapi.dll")]
        private static extern int GetAdaptersInfo(IntPtr pAdapterInfo, ref Int64 pBufOutLen);

        public static string getDefaultRouteIP()
        {
	      MIB_IPFORWARDROW m;
	      int Result = GetBestRoute(0, 0, out m);
          if(Result != 0)
          {
              return "";
          }
          // The next hop is stored in network byte order, and IPAddress(long) takes its low byte
          // as the first octet, so 0x0101A8C0 prints as 192.168.1.1.
          return new IPAddress(m.dwForwardNextHop).ToString();
        }

        public static string getBestInterfaceIP()
        {
            UInt32 BestIfIndex;
            int Result = GetBestInterface(0, out BestIfIndex);
            if(Result != 0)
            {
                return "";
            }

            // The buffer starts with room for one record. With several adapters the first call
            // returns ERROR_BUFFER_OVERFLOW and len then holds the full size.
            Int64 len = Marshal.SizeOf(typeof(IP_ADAPTER_INFO));
            IntPtr pAdapterInfo = Marshal.AllocHGlobal((int)len);
            int ret = GetAdaptersInfo(pAdapterInfo, ref len);
            if (ret == ERROR_BUFFER_OVERFLOW) // ERROR_BUFFER_OVERFLOW == 111
            {
                // ReAllocHGlobal may move the block, so the returned pointer replaces the old one
                // before the second call.
                pAdapterInfo = Marshal.ReAllocHGlobal(pAdapterInfo,
                          (IntPtr)len);
                ret = GetAdaptersInfo(pAdapterInfo, ref len);
            }

            if (ret == 0)
            {
                // The Next pointers point into this same buffer, so it is freed only after the
                // walk ends or a match is found.
                IntPtr pEntry = pAdapterInfo;

                do
                {
                    IP_ADAPTER_INFO AdapterInfo =
                      (IP_ADAPTER_INFO)Marshal.PtrToStructure(
                      pEntry,
                      typeof(IP_ADAPTER_INFO));

                    if(AdapterInfo.Index == BestIfIndex)
                    {
                        // Only the inline first entry is read, so an adapter with several IPv4
                        // addresses reports just its first.
                        string ip = AdapterInfo.IpAddressList.IpAddress.Address;
                        Marshal.FreeHGlobal(pAdapterInfo);
                        return ip;
                    }
                    
                    pEntry = AdapterInfo.Next;
                    
                } while (pEntry != IntPtr.Zero);
                Marshal.FreeHGlobal(pAdapterInfo);
            }
            else
            {
                Marshal.FreeHGlobal(pAdapterInfo);
            }
            // Reached when either API call fails or no adapter carries the best interface's index.
            return "";
        }

        public static string getFirstMAC()
        {
            // Same grow-once buffer pattern and linked-list walk as getBestInterfaceIP.
            Int64 len = Marshal.SizeOf(typeof(IP_ADAPTER_INFO));
            IntPtr pAdapterInfo = Marshal.AllocHGlobal((int)len);
            int ret = GetAdaptersInfo(pAdapterInfo, ref len);
            if (ret == ERROR_BUFFER_OVERFLOW) // ERROR_BUFFER_OVERFLOW == 111
            {
                pAdapterInfo = Marshal.ReAllocHGlobal(pAdapterInfo,
                          (IntPtr)len);
                ret = GetAdaptersInfo(pAdapterInfo, ref len);
            }

            if (ret == 0)
            {
                IntPtr pEntry = pAdapterInfo;

                do
                {
                    IP_ADAPTER_INFO AdapterInfo =
                      (IP_ADAPTER_INFO)Marshal.PtrToStructure(
                      pEntry,
                      typeof(IP_ADAPTER_INFO));

                    // Entries whose first address byte is zero are skipped, so the result is the
                    // first adapter in list order with a nonzero leading byte.
                    if (AdapterInfo.Address[0] != 0)
                    {
                        // Six bytes become uppercase two-digit hex joined by hyphens; for example,
                        // bytes 1C 6F 65 0A B2 33 give 1C-6F-65-0A-B2-33.
                        string mac = string.Format("{0:X2}-{1:X2}-{2:X2}-{3:X2}-{4:X2}-{5:X2}",
                            AdapterInfo.Address[0],
                            AdapterInfo.Address[1],
                            AdapterInfo.Address[2],
                            AdapterInfo.Address[3],
                            AdapterInfo.Address[4],
                            AdapterInfo.Address[5]);
                        Marshal.FreeHGlobal(pAdapterInfo);
                        return mac;
                    }
                    pEntry = AdapterInfo.Next;

                } while (pEntry != IntPtr.Zero);
                Marshal.FreeHGlobal(pAdapterInfo);
            }
            else
            {
                Marshal.FreeHGlobal(pAdapterInfo);
            }
            return "";
        }
    }

}
