/*
 * Reads the plain-text greeting packet that a MySQL server sends before any login, to learn its
 * version and whether it advertises SSL. ProbeAsync opens a TCP connection under a linked timeout,
 * reads up to one packet, and hands the bytes to ParseGreeting. ParseGreeting checks the header,
 * protocol byte and version text, then reads the capability flags. Malformed input and any failure
 * give UnknownInfo. Label and BuildLogExtra turn the result into log fields.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace sistemaStock.Helpers;

internal sealed record TlsGreetingInfo(LanTlsSupport Support, string? ServerVersion);

/// <summary>
/// Pregunta, con un solo paquete previo al login, si un MySQL soporta TLS.
/// </summary>
/// <remarks>
/// El saludo de MySQL es texto plano: versión, flags y un bit explícito de SSL. Este dato sirve para
/// reportar la falla.
/// </remarks>
internal static class TlsTelemetry
{
    internal static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(3);
    internal static readonly TlsGreetingInfo UnknownInfo = new(LanTlsSupport.Unknown, null);

    /// <summary>
    /// Bit 11 of the greeting's low capability word is the server's SSL capability flag in the
    /// MySQL protocol.
    /// </summary>
    internal const int ClientSslFlag = 1 << 11;

    internal static TlsGreetingInfo ParseGreeting(ReadOnlySpan<byte> data)
    {
        if (data.Length < 5) return UnknownInfo;

        // The header holds a 3-byte little-endian payload length, then a sequence id that must be
        // 0 in the first packet; bytes 4A 00 00 00 give payload 74.
        var payload = data[0] | (data[1] << 8) | (data[2] << 16);
        if (data[3] != 0 || payload is < 1 or > 1024 || data.Length < 4 + payload) return UnknownInfo;

        var body = data.Slice(4, payload);
        if (body[0] != 10) return UnknownInfo; // solo el protocolo de saludo versión 10

        var terminator = body.Slice(1).IndexOf((byte)0);
        // IndexOf returns -1 when there is no NUL, so the range check also rejects an unterminated
        // version.
        if (terminator is < 1 or > 60) return UnknownInfo;

        var versionBytes = body.Slice(1, terminator);
        foreach (var b in versionBytes)
            if (b is < 32 or > 126) return UnknownInfo; // no tiene forma de versión
        var version = Encoding.ASCII.GetString(versionBytes);

        // Skips the protocol byte, the version and its NUL, a 4-byte connection id, 8 auth bytes
        // and 1 filler byte; version "8.0.36" gives 1+6+1+4+8+1 = 21.
        var offset = 1 + terminator + 1 + 4 + 8 + 1;
        if (body.Length < offset + 2) return new(LanTlsSupport.Unknown, version);

        var flags = body[offset] | (body[offset + 1] << 8);
        return new(((flags & ClientSslFlag) != 0) ? LanTlsSupport.Supported : LanTlsSupport.NotSupported, version);
    }

    internal static async Task<TlsGreetingInfo> ProbeAsync(string host, int port, TimeSpan timeout, CancellationToken ct)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeout);
            using var client = new TcpClient();
            await client.ConnectAsync(host, port, cts.Token).ConfigureAwait(false);

            var stream = client.GetStream();
            var buffer = new byte[512];
            var read = 0;
            while (read < buffer.Length)
            {
                var n = await stream.ReadAsync(buffer.AsMemory(read), cts.Token).ConfigureAwait(false);
                if (n == 0) break;
                read += n;
                // Stops once the header plus the declared payload has arrived, without waiting for
                // more data.
                if (read >= 4 && read >= 4 + (buffer[0] | (buffer[1] << 8) | (buffer[2] << 16))) break;
            }
            return ParseGreeting(buffer.AsSpan(0, read));
        }
        catch
        {
            // A refused connection, the timeout and read errors all end here.
            return UnknownInfo;
        }
    }

    internal static string Label(LanTlsSupport support) => support switch
    {
        LanTlsSupport.Supported => "SI",
        LanTlsSupport.NotSupported => "NO",
        _ => "DESCONOCIDO"
    };

    internal static Dictionary<string, string> BuildLogExtra(string origin, int port, TlsGreetingInfo info) =>
        new()
        {
            ["Origen"] = origin,
            ["Puerto"] = port.ToString(),
            ["SoportaTls"] = Label(info.Support),
            ["VersionServidor"] = info.ServerVersion!
        };
}
