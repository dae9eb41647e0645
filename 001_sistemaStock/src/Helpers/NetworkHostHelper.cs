using System.Net;
using System.Net.Sockets;

namespace sistemaStock.Helpers;

/// <summary>
/// Reglas compartidas sobre el host configurado por el usuario en la red local (Modo Servidor / MySQL).
/// </summary>
internal static class NetworkHostHelper
{
    /// <summary>
    /// Devuelve <c>true</c> si el host apunta a esta PC o a la red local:
    /// vacío, <c>localhost</c>, loopback, el propio nombre de la máquina o cualquier IP de subred privada (RFC 1918),
    /// APIPA o IPv6 de enlace o sitio local. Un nombre que no se puede resolver se trata como externo.
    /// </summary>
    public static bool IsLocalNetworkHost(string? host)
    {
        // An empty host counts as this PC.
        if (string.IsNullOrWhiteSpace(host))
        {
            return true;
        }

        var value = host.Trim();
        if (value.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || value.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase)
            || value.Equals("::1", StringComparison.OrdinalIgnoreCase)
            || value.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // A literal IP address is classified directly, with no DNS lookup.
        if (IPAddress.TryParse(value, out var address))
        {
            return IsPrivateOrLoopback(address);
        }

        try
        {
            // One private or loopback address among those resolved is enough for the name to count
            // as local.
            foreach (var resolved in Dns.GetHostAddresses(value))
            {
                if (IsPrivateOrLoopback(resolved))
                {
                    return true;
                }
            }
        }
        catch
        {
            // Nombre no resoluble: no se considera local.
        }

        return false;
    }

    private static bool IsPrivateOrLoopback(IPAddress ip)
    {
        if (IPAddress.IsLoopback(ip))
        {
            return true;
        }

        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = ip.GetAddressBytes();
            // Covers 10/8, 172.16/12, 192.168/16 and the 169.254/16 link-local range.
            return b[0] == 10
                   || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                   || (b[0] == 192 && b[1] == 168)
                   || (b[0] == 169 && b[1] == 254);
        }

        // IPv6 unique-local addresses (fc00::/7) are not included in this check.
        return ip.AddressFamily == AddressFamily.InterNetworkV6 && (ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal);
    }
}
