using System.Net;
using System.Net.Sockets;

namespace Melvavel.LocalApi.Common;

/// <summary>Adresses du réseau local : bouclage, plages privées IPv4, IPv6 locales.</summary>
public static class LocalNetwork
{
    public static bool IsPrivateOrLoopback(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        return IPAddress.IsLoopback(address)
            || (address.AddressFamily == AddressFamily.InterNetwork && WindowsHosting.IsPrivate(address))
            || address.IsIPv6UniqueLocal || address.IsIPv6LinkLocal;
    }
}
