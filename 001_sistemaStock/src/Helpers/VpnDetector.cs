using System.Net.NetworkInformation;

namespace sistemaStock.Helpers;

/// <summary>
/// Detecta si esta PC sale a Internet por una VPN: un adaptador PPP activo (las VPN de Windows) o
/// uno cuyo nombre o descripción es la de un cliente de VPN conocido. Los túneles propios de
/// Windows (Teredo, ISATAP) no cuentan.
/// </summary>
internal static class VpnDetector
{
    private static readonly string[] KnownClients =
    {
        "WireGuard", "OpenVPN", "TAP-Windows", "Wintun", "AnyConnect", "FortiClient", "Fortinet",
        "GlobalProtect", "PANGP", "ZeroTier", "Tailscale", "NordLynx", "Hamachi", "SonicWall", "Pulse Secure"
    };

    /// <summary>Nombre del adaptador de VPN activo, o null si no hay ninguno.</summary>
    internal static Task<string?> DetectAsync() => Task.Run(() =>
    {
        try
        {
            return Detect(NetworkInterface.GetAllNetworkInterfaces()
                .Where(ni => ni.OperationalStatus == OperationalStatus.Up)
                .Select(ni => (ni.NetworkInterfaceType, ni.Name, ni.Description)));
        }
        catch (NetworkInformationException)
        {
            return null;
        }
    });

    internal static string? Detect(IEnumerable<(NetworkInterfaceType Type, string Name, string Description)> activeAdapters)
    {
        foreach (var (type, name, description) in activeAdapters)
        {
            var known = KnownClients.FirstOrDefault(client =>
                description.Contains(client, StringComparison.OrdinalIgnoreCase) ||
                name.Contains(client, StringComparison.OrdinalIgnoreCase));
            if (known != null || type == NetworkInterfaceType.Ppp)
                return string.IsNullOrWhiteSpace(description) ? name : description;
        }
        return null;
    }
}
