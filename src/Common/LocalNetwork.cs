using System.Net;

namespace Melvavel.LocalApi.Common;

/// <summary>Adresses du réseau local : bouclage, plages privées IPv4.</summary>
public static class LocalNetwork
{
    public static bool IsPrivateOrLoopback(IPAddress address)
    {
        return IPAddress.IsLoopback(address) || WindowsHosting.IsPrivate(address);
    }
}
