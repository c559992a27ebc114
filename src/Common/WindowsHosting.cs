using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Melvavel.LocalApi.Common;

// Hébergement Windows de l'hôte Melvavel : chemins ProgramData et adresse réseau du poste.
public static class WindowsHosting
{
    // C:\ProgramData\MELVAVEL sous Windows ; ailleurs, le dossier commun de données de l'OS.
    public static string ProgramData => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "MELVAVEL");

    // Chemin de melvavel.json : override MELVAVEL_CONFIG si présent, sinon ProgramData.
    // null si l'OS n'est pas Windows et que MELVAVEL_CONFIG n'est pas fourni.
    public static string? ConfigFile()
    {
        string? explicitPath = Environment.GetEnvironmentVariable("MELVAVEL_CONFIG");
        // A blank or whitespace-only MELVAVEL_CONFIG is treated as absent.
        if (!string.IsNullOrWhiteSpace(explicitPath))
            return explicitPath;

        if (!OperatingSystem.IsWindows())
            return null;

        return Path.Combine(ProgramData, "config", "melvavel.json");
    }

    // Adresse LAN IPv4 privée du poste. Interfaces en service, hors tunnel et bouclage ;
    // priorité à celles dotées d'une passerelle, puis à l'Ethernet. null si aucune.
    public static string? DetectLanAddress()
    {
        try
        {
            // Interfaces with a non-zero gateway come first, then Ethernet. The result is the
            // first private IPv4 address in that order.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                            && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                            && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                .OrderByDescending(n => n.GetIPProperties().GatewayAddresses
                    .Any(g => !g.Address.Equals(IPAddress.Any)))
                .ThenBy(n => n.NetworkInterfaceType == NetworkInterfaceType.Ethernet ? 0 : 1)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses.Select(a => a.Address))
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && IsPrivate(a))
                ?.ToString();
        }
        catch (NetworkInformationException)
        {
            // An enumeration failure gives null, the same answer as finding no private address.
            return null;
        }
    }

    internal static bool IsPrivate(IPAddress a)
    {
        byte[] octets = a.GetAddressBytes();
        return octets[0] == 10
            || (octets[0] == 172 && octets[1] >= 16 && octets[1] <= 31)
            || (octets[0] == 192 && octets[1] == 168);
    }
}
