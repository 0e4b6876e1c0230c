/* Stand-in for the Windows DLLs the client calls through DllImport (user32.dll, wtsapi32.dll,
 * iphlpapi.dll). The build compiles this one file into libuser32.so, libwtsapi32.so and
 * libiphlpapi.so beside the client, where Mono looks for them. */
#include <arpa/inet.h>
#include <ifaddrs.h>
#include <net/if.h>
#include <netpacket/packet.h>
#include <stdio.h>
#include <string.h>

/* This host has no message filter and no terminal sessions: both succeed. */
int ChangeWindowMessageFilter(unsigned int message, unsigned int flag) { return 1; }
int WTSRegisterSessionNotification(void *hwnd, unsigned int flags) { return 1; }

/* The interface of the default route in /proc/net/route. */
int GetBestInterface(unsigned int destAddr, unsigned int *bestIfIndex)
{
    char line[256], name[64];
    unsigned int dest;
    FILE *routes = fopen("/proc/net/route", "r");
    if (!routes)
        return 1;
    while (fgets(line, sizeof line, routes)) {
        if (sscanf(line, "%63s %x", name, &dest) == 2 && dest == 0 && (*bestIfIndex = if_nametoindex(name))) {
            fclose(routes);
            return 0;
        }
    }
    fclose(routes);
    return 1;
}

/* Laid out as IP_ADAPTER_INFO and IP_ADDR_STRING in src/IPHelper.cs. */
typedef struct IP_ADDR_STRING {
    struct IP_ADDR_STRING *Next;
    char IpAddress[16];
    char IpMask[16];
    int Context;
} IP_ADDR_STRING;

typedef struct IP_ADAPTER_INFO {
    struct IP_ADAPTER_INFO *Next;
    int ComboIndex;
    char AdapterName[260];
    char AdapterDescription[132];
    unsigned int AddressLength;
    unsigned char Address[8];
    int Index;
    unsigned int Type;
    unsigned int DhcpEnabled;
    IP_ADDR_STRING *CurrentIpAddress;
    IP_ADDR_STRING IpAddressList;
    IP_ADDR_STRING GatewayList;
    IP_ADDR_STRING DhcpServer;
    int HaveWins;
    IP_ADDR_STRING PrimaryWinsServer;
    IP_ADDR_STRING SecondaryWinsServer;
    int LeaseObtained;
    int LeaseExpires;
} IP_ADAPTER_INFO;

/* One record for each interface with a hardware address; 111 (ERROR_BUFFER_OVERFLOW) and the
 * size needed when the buffer is too small, 232 (ERROR_NO_DATA) when there is none. */
int GetAdaptersInfo(IP_ADAPTER_INFO *buffer, long long *size)
{
    struct ifaddrs *all, *hw, *ip;
    long long count = 0;
    IP_ADAPTER_INFO *record = buffer;
    if (getifaddrs(&all) != 0)
        return 232;
    for (hw = all; hw; hw = hw->ifa_next)
        if (hw->ifa_addr && hw->ifa_addr->sa_family == AF_PACKET && ((struct sockaddr_ll *)hw->ifa_addr)->sll_halen > 0)
            count++;
    if (count == 0 || *size < count * (long long)sizeof(IP_ADAPTER_INFO)) {
        freeifaddrs(all);
        *size = count * (long long)sizeof(IP_ADAPTER_INFO);
        return count == 0 ? 232 : 111;
    }
    memset(buffer, 0, count * sizeof(IP_ADAPTER_INFO));
    for (hw = all; hw; hw = hw->ifa_next) {
        struct sockaddr_ll *link = (struct sockaddr_ll *)hw->ifa_addr;
        if (!link || link->sll_family != AF_PACKET || link->sll_halen == 0)
            continue;
        strncpy(record->AdapterName, hw->ifa_name, sizeof record->AdapterName - 1);
        strncpy(record->AdapterDescription, hw->ifa_name, sizeof record->AdapterDescription - 1);
        record->AddressLength = link->sll_halen > 8 ? 8 : link->sll_halen;
        memcpy(record->Address, link->sll_addr, record->AddressLength);
        record->Index = if_nametoindex(hw->ifa_name);
        for (ip = all; ip; ip = ip->ifa_next) {
            if (ip->ifa_addr && ip->ifa_addr->sa_family == AF_INET && strcmp(ip->ifa_name, hw->ifa_name) == 0) {
                inet_ntop(AF_INET, &((struct sockaddr_in *)ip->ifa_addr)->sin_addr, record->IpAddressList.IpAddress, 16);
                inet_ntop(AF_INET, &((struct sockaddr_in *)ip->ifa_netmask)->sin_addr, record->IpAddressList.IpMask, 16);
                break;
            }
        }
        if (--count > 0)
            record->Next = record + 1;
        record++;
    }
    freeifaddrs(all);
    return 0;
}
