/*
 * Turns a sale id into a short scannable code or a deep link, and reads either back along with two
 * older formats. Creation emits SV2 codes: the prefix, the id in base 36, and one checksum
 * character from a 32-symbol alphabet without I, L, O and U. TryParseVentaPayload is the single
 * reading entry point: it dispatches on the SV2 or SV1 prefix, then on an absolute URI, and
 * otherwise falls back to the pipe-separated legacy form. The base-32 decoding map and the
 * checksum normalizer read lookalike letters as the symbols they resemble.
 */
using System;
using System.Collections.Generic;

namespace sistemaStock.Helpers;

/// <summary>
/// Genera y analiza los códigos compactos y deep links que usa el escaneo de tickets
/// para navegar directo al detalle de una venta en el historial.
/// </summary>
public static class HistorialBarcodeHelper
{
    private const string Scheme = "prirato";
    private const string HostHistorial = "historial";
    private const string VentaSegment = "venta";
    private const string TicketQueryKey = "ticket";

    private const string BarcodePrefixV1 = "SV1";
    private const string BarcodePrefixV2 = "SV2";
    private const string Base36Alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
    private const string Base32Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    private const string ChecksumAlphabet = Base32Alphabet;
    /// <summary>
    /// Built once from Base32Alphabet plus the lookalike aliases; it holds only uppercase keys,
    /// which is why TryDecodeBase32 retries with the uppercased character.
    /// </summary>
    private static readonly IReadOnlyDictionary<char, int> Base32DecodingMap = CreateBase32DecodingMap();

    public static string CreatePayload(long ventaId, string? numeroInterno)
        => CreateBarcodePayload(ventaId, numeroInterno);

    /// <summary>
    /// The result carries only the id; numeroInterno does not reach the code. Example: ventaId 100
    /// gives base-36 "2S" and checksum 'D', so "SV22SD".
    /// </summary>
    public static string CreateBarcodePayload(long ventaId, string? numeroInterno)
    {
        if (ventaId <= 0)
            throw new ArgumentOutOfRangeException(nameof(ventaId));

        return CreateCompactPayloadV2(ventaId);
    }

    public static string CreateDeepLink(long ventaId, string? numeroInterno)
    {
        if (ventaId <= 0)
            throw new ArgumentOutOfRangeException(nameof(ventaId));

        var builder = new UriBuilder
        {
            Scheme = Scheme,
            Host = HostHistorial,
            Path = $"/{VentaSegment}/{ventaId}"
        };

        // A blank ticket number leaves the query empty, so the link is just the venta path with
        // the id.
        if (!string.IsNullOrWhiteSpace(numeroInterno))
        {
            var escaped = Uri.EscapeDataString(numeroInterno.Trim());
            builder.Query = TicketQueryKey + "=" + escaped;
        }

        return builder.Uri.ToString();
    }

    public static bool TryParseVentaPayload(string? payload, out long ventaId, out string? numeroInterno)
    {
        ventaId = 0;
        numeroInterno = null;

        if (string.IsNullOrWhiteSpace(payload))
            return false;

        payload = payload.Trim();

        // The prefixes are compared ignoring case, so "sv2..." is also taken as a compact code.
        if (payload.StartsWith(BarcodePrefixV2, StringComparison.OrdinalIgnoreCase))
            return TryParseCompactPayloadV2(payload, out ventaId, out numeroInterno);

        if (payload.StartsWith(BarcodePrefixV1, StringComparison.OrdinalIgnoreCase))
            return TryParseCompactPayloadV1(payload, out ventaId, out numeroInterno);

        if (Uri.TryCreate(payload, UriKind.Absolute, out var uri))
        {
            if (!uri.Scheme.Equals(Scheme, StringComparison.OrdinalIgnoreCase))
            {
                // Intentamos interpretar formato legacy si la url no es el esquema esperado.
                return TryParseLegacy(payload, out ventaId, out numeroInterno);
            }

            if (!uri.Host.Equals(HostHistorial, StringComparison.OrdinalIgnoreCase))
                return false;

            // Empty and padded segments are dropped, so "/venta/42/" and "//venta/42" both yield
            // ["venta", "42"]; any segments after the id are ignored.
            var segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (segments.Length >= 2 && segments[0].Equals(VentaSegment, StringComparison.OrdinalIgnoreCase) &&
                long.TryParse(segments[1], out var parsedId) && parsedId > 0)
            {
                ventaId = parsedId;
                // The ticket is optional: a link without a ticket query still succeeds, with
                // numeroInterno null.
                numeroInterno = TryExtractTicket(uri.Query);
                return true;
            }

            return false;
        }

        return TryParseLegacy(payload, out ventaId, out numeroInterno);
    }

    /// <summary>
    /// Returns the value of the first pair whose key is "ticket" in any case; pairs without '=' are
    /// skipped.
    /// </summary>
    private static string? TryExtractTicket(string? query)
    {
        if (string.IsNullOrWhiteSpace(query))
            return null;

        var trimmed = query.TrimStart('?');
        var pairs = trimmed.Split('&', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var pair in pairs)
        {
            var parts = pair.Split('=', 2, StringSplitOptions.TrimEntries);
            if (parts.Length == 2 && parts[0].Equals(TicketQueryKey, StringComparison.OrdinalIgnoreCase))
            {
                // '+' becomes a space before unescaping, so a literal plus only survives when sent
                // as %2B.
                return Uri.UnescapeDataString(parts[1].Replace('+', ' '));
            }
        }

        return null;
    }

    private static bool TryParseLegacy(string payload, out long ventaId, out string? numeroInterno)
    {
        ventaId = 0;
        numeroInterno = null;

        // Empty segments are dropped, so "PRIRATO||HISTORIAL|VENTA|5" parses the same as the
        // single-pipe form.
        var segments = payload.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (segments.Length >= 4 &&
            segments[0].Equals("PRIRATO", StringComparison.OrdinalIgnoreCase) &&
            segments[1].Equals("HISTORIAL", StringComparison.OrdinalIgnoreCase) &&
            segments[2].Equals("VENTA", StringComparison.OrdinalIgnoreCase) &&
            long.TryParse(segments[3], out var id) && id > 0)
        {
            ventaId = id;
            // A fifth segment is the ticket number; anything after it is ignored.
            if (segments.Length >= 5)
                numeroInterno = segments[4];
            return true;
        }

        return false;
    }

    private static bool TryParseCompactPayloadV1(string payload, out long ventaId, out string? numeroInterno)
    {
        ventaId = 0;
        numeroInterno = null;

        var content = payload.AsSpan(BarcodePrefixV1.Length);
        if (content.IsEmpty)
            return false;

        var dashIndex = content.IndexOf('-');
        var idPart = dashIndex >= 0 ? content[..dashIndex] : content;
        // Only the first dash splits the content; a trailing dash with nothing after it is read as
        // having no ticket.
        var extraPart = dashIndex >= 0 && dashIndex < content.Length - 1 ? content[(dashIndex + 1)..] : ReadOnlySpan<char>.Empty;

        if (!TryDecodeBase36(idPart, out var id) || id <= 0)
            return false;

        string? extra = null;
        if (!extraPart.IsEmpty)
        {
            // The text after the dash is base 32 over UTF-8 bytes; one invalid character rejects
            // the whole payload rather than dropping only the ticket.
            if (!TryDecodeBase32(extraPart, out var decodedBytes))
                return false;
            extra = System.Text.Encoding.UTF8.GetString(decodedBytes);
        }

        ventaId = id;
        numeroInterno = extra;
        return true;
    }

    private static bool TryParseCompactPayloadV2(string payload, out long ventaId, out string? numeroInterno)
    {
        ventaId = 0;
        numeroInterno = null;

        var content = payload.AsSpan(BarcodePrefixV2.Length);
        // At least one id character plus the checksum character are required, which also keeps
        // idPart non-empty for ComputeChecksum.
        if (content.Length < 2)
            return false;

        var checksumChar = content[^1];
        var idPart = content[..^1];

        if (!TryNormalizeChecksumChar(checksumChar, out var normalizedChecksum))
            return false;

        // The checksum is recomputed from the id characters exactly as scanned and must equal the
        // normalized last character before the id is decoded.
        var computedChecksum = ComputeChecksum(idPart);
        if (computedChecksum != normalizedChecksum)
            return false;

        if (!TryDecodeBase36(idPart, out var id) || id <= 0)
            return false;

        ventaId = id;
        // Compact V2 codes carry no ticket number, so numeroInterno stays null on success.
        return true;
    }

    private static string CreateCompactPayloadV2(long ventaId)
    {
        var idPart = EncodeBase36(ventaId);
        var checksum = ComputeChecksum(idPart);
        return BarcodePrefixV2 + idPart + checksum;
    }

    /// <summary>
    /// A rolling hash modulo 32 over character codes. Example "2S": '2' is 50, so acc = 50 % 32 =
    /// 18; 'S' is 83, so acc = (18*37 + 83) % 32 = 749 % 32 = 13, which is 'D'.
    /// </summary>
    private static char ComputeChecksum(ReadOnlySpan<char> text)
    {
        if (text.IsEmpty)
            return Base32Alphabet[0];

        var length = ChecksumAlphabet.Length;
        var acc = 0;
        foreach (var ch in text)
        {
            acc = (acc * 37 + ch) % length;
        }

        return Base32Alphabet[acc];
    }

    /// <summary>
    /// Applies the same lookalike substitutions as the decoding map, so a checksum scanned as 'O'
    /// matches a computed '0'.
    /// </summary>
    private static bool TryNormalizeChecksumChar(char value, out char normalized)
    {
        var upper = char.ToUpperInvariant(value);
        if (upper == 'O')
            upper = '0';
        else if (upper == 'I' || upper == 'L')
            upper = '1';
        else if (upper == 'U')
            upper = 'V';

        if (Base32Alphabet.IndexOf(upper) >= 0)
        {
            normalized = upper;
            return true;
        }

        normalized = default;
        return false;
    }

    private static string EncodeBase36(long value)
    {
        if (value <= 0)
            return "0";

        Span<char> buffer = stackalloc char[13]; // Long max = 9223372036854775807 -> base36 ~ 13 digits
        var position = buffer.Length;
        var remaining = value;
        while (remaining > 0)
        {
            // Digits come out least significant first and fill the buffer from the end. Example
            // 100: 100 = 2*36 + 28, giving 'S', then 2 gives '2', so the result is "2S".
            remaining = Math.DivRem(remaining, 36, out var remainder);
            buffer[--position] = Base36Alphabet[(int)remainder];
        }

        return new string(buffer[position..]);
    }

    /// <summary>
    /// Decoding ignores case and accepts all 36 symbols; any other character, or a value that
    /// overflows long, returns false instead of throwing.
    /// </summary>
    private static bool TryDecodeBase36(ReadOnlySpan<char> text, out long value)
    {
        value = 0;
        if (text.IsEmpty)
            return false;

        long result = 0;
        foreach (var ch in text)
        {
            var upper = char.ToUpperInvariant(ch);
            int digit;
            if (upper >= '0' && upper <= '9')
            {
                digit = upper - '0';
            }
            else if (upper >= 'A' && upper <= 'Z')
            {
                digit = upper - 'A' + 10;
            }
            else
            {
                return false;
            }

            try
            {
                result = checked(result * 36 + digit);
            }
            catch (OverflowException)
            {
                return false;
            }
        }

        value = result;
        return true;
    }

    private static bool TryDecodeBase32(ReadOnlySpan<char> text, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();

        if (text.IsEmpty)
            return true;

        // Each symbol adds 5 bits and a byte is emitted whenever 8 or more are pending. Example
        // "10": values 1 and 0 give buffer 32 with 10 bits, so one byte (32 >> 2) = 8 is emitted
        // and the 2 remaining bits are dropped.
        var byteList = new List<byte>(text.Length * 5 / 8 + 1);
        int buffer = 0;
        int bitsLeft = 0;

        foreach (var raw in text)
        {
            // Whitespace is skipped, so spaces inside the ticket part do not break decoding.
            if (char.IsWhiteSpace(raw))
                continue;

            if (!Base32DecodingMap.TryGetValue(raw, out int val))
            {
                var upper = char.ToUpperInvariant(raw);
                if (!Base32DecodingMap.TryGetValue(upper, out val))
                {
                    bytes = Array.Empty<byte>();
                    return false;
                }
            }

            // Bits shifted beyond the int are lost, but only the low 8 bits above bitsLeft are
            // read, so long inputs still decode correctly.
            buffer = (buffer << 5) | (val & 0x1F);
            bitsLeft += 5;

            if (bitsLeft >= 8)
            {
                bitsLeft -= 8;
                byte outputByte = (byte)((buffer >> bitsLeft) & 0xFF);
                byteList.Add(outputByte);
            }
        }

        bytes = byteList.ToArray();
        return true;
    }

    private static IReadOnlyDictionary<char, int> CreateBase32DecodingMap()
    {
        var map = new Dictionary<char, int>();
        for (var i = 0; i < Base32Alphabet.Length; i++)
        {
            var ch = Base32Alphabet[i];
            map[ch] = i;
        }

        // The aliases must be added after the main loop because they copy values the loop has
        // already stored.
        map['O'] = map['0'];
        map['I'] = map['1'];
        map['L'] = map['1'];
        map['U'] = map['V'];

        return map;
    }
}
