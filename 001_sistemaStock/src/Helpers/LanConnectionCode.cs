/*
 * Packs the connection details of the main PC's database into a short, typeable code and unpacks
 * it on the second PC. Create writes a version byte, the IPv4 bytes, a two-byte port and three
 * length-prefixed UTF-8 texts. It then appends four bytes of SHA-256 as a checksum, encodes the
 * whole in base32 and splits it into dash-separated groups after a prefix and version digit.
 * TryParse reverses these steps in the same order and rejects the text at the first failed check
 * with a message for the user.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace sistemaStock.Helpers;

/// <summary>
/// Datos para conectarse a la base MySQL que está en la PC principal (modo En red).
/// </summary>
internal sealed record LanConnectionInfo(string Host, int Port, string Database, string User, string Password);

/// <summary>
/// Convierte los datos de conexión MySQL en un código corto para que la segunda
/// PC se configure sin tipear IP, puerto ni contraseña. Formato:
///
///   SICO1-XXXXX-XXXXX-...-XXXXX
///
/// Dentro viaja un cuerpo propio (versión, IP v4, puerto, base, usuario, contraseña)
/// codificado en Crockford base32, en grupos de 5 y con un checksum de 4 bytes.
/// Los textos llevan su longitud en un byte delante.
/// </summary>
internal static class LanConnectionCode
{
    private const int CurrentVersion = 1;
    private const string Prefix = "SICO";
    /// <summary>
    /// Database and user names equal to this value are written as empty texts and restored from it
    /// when read, which saves bytes; the password is never replaced this way.
    /// </summary>
    private const string DefaultName = "prirato";
    private const int DefaultPort = 3306;

    // Crockford base32 (sin I, L, O ni U). Al leer, I y L valen 1 y O vale 0.
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    private const string NotACode = "El texto no es un código de conexión de PRIRATO. Copialo completo desde la PC principal (empieza con «SICO1-»).";

    internal static string Create(LanConnectionInfo info)
    {
        // Only IPv4 is accepted because the body reserves exactly four bytes for the address;
        // hostnames and IPv6 addresses are rejected.
        if (!IPAddress.TryParse(info.Host, out var ip) || ip.AddressFamily != AddressFamily.InterNetwork)
        {
            throw new ArgumentException("El código solo admite la IPv4 de la PC principal.", nameof(info));
        }

        var body = new MemoryStream();
        body.WriteByte(CurrentVersion);
        body.Write(ip.GetAddressBytes());
        // Los valores por defecto viajan vacíos: el código queda más corto.
        var port = info.Port == DefaultPort ? 0 : info.Port;
        // The port is written high byte first: 3307 becomes 0x0C, 0xEB, and the default 3306
        // becomes 0, 0.
        body.WriteByte((byte)(port >> 8));
        body.WriteByte((byte)(port & 0xFF));

        WriteText(body, info.Database == DefaultName ? string.Empty : info.Database);
        WriteText(body, info.User == DefaultName ? string.Empty : info.User);
        WriteText(body, info.Password);

        // The checksum covers only the bytes written so far, so it is computed on this snapshot
        // before being appended to the same stream.
        var payload = body.ToArray();
        body.Write(Checksum(payload));
        var encoded = Encode(body.ToArray());

        var code = new StringBuilder(Prefix + CurrentVersion);
        // Fourteen bytes, the smallest body, give 112 bits and 23 symbols, printed as four groups
        // of five and one group of three.
        for (int i = 0; i < encoded.Length; i += 5)
        {
            code.Append('-').Append(encoded, i, Math.Min(5, encoded.Length - i));
        }

        return code.ToString();
    }

    internal static bool TryParse(string? text, out LanConnectionInfo? info, out string error)
    {
        info = null;

        // Se ignoran espacios, saltos de línea y guiones; no se distinguen mayúsculas.
        var letters = new StringBuilder();
        var raw = text ?? string.Empty;
        for (int i = 0; i < raw.Length; i++)
        {
            var c = raw[i];
            if (char.IsWhiteSpace(c) || c == '-')
            {
                continue;
            }
            letters.Append(char.ToUpperInvariant(c));
        }
        var clean = letters.ToString();

        // The cleaned text must hold at least the prefix, the version digit and one more symbol.
        if (clean.Length < Prefix.Length + 2
            || !clean.StartsWith(Prefix, StringComparison.Ordinal)
            || !char.IsDigit(clean[Prefix.Length]))
        {
            error = NotACode;
            return false;
        }

        // Only a single digit is read as the version, so the encoded data starts right after it.
        var version = clean[Prefix.Length] - '0';
        if (version > CurrentVersion)
        {
            error = "El código es de una versión más nueva de PRIRATO. Actualizá PRIRATO en esta PC y volvé a pegarlo.";
            return false;
        }
        if (version != CurrentVersion)
        {
            error = NotACode;
            return false;
        }

        var data = Decode(clean[(Prefix.Length + 1)..]);
        // One version byte, four address bytes, two port bytes, three length bytes and four
        // checksum bytes make fourteen, the least a valid body can hold.
        if (data is null || data.Length < 1 + 4 + 2 + 3 + 4)
        {
            error = "El código está incompleto o tiene un error de tipeo. Copialo de nuevo desde la PC principal.";
            return false;
        }

        var body = data.AsSpan(0, data.Length - 4);
        // Besides the checksum, the version byte inside the body must match the digit that
        // precedes the data.
        if (!Checksum(body.ToArray()).AsSpan().SequenceEqual(data.AsSpan(data.Length - 4)) || body[0] != CurrentVersion)
        {
            error = "El código está incompleto o tiene un error de tipeo. Copialo de nuevo desde la PC principal.";
            return false;
        }

        try
        {
            var at = 1;
            var ip = new IPAddress(body.Slice(at, 4).ToArray());
            at += 4;
            var port = (body[at] << 8) | body[at + 1];
            at += 2;
            var database = ReadText(body, ref at);
            var user = ReadText(body, ref at);
            var password = ReadText(body, ref at);
            // Bytes left over after the password mean the data does not follow the expected
            // layout.
            if (at != body.Length) throw new InvalidDataException();

            info = new LanConnectionInfo(
                ip.ToString(),
                port == 0 ? DefaultPort : port,
                database.Length == 0 ? DefaultName : database,
                user.Length == 0 ? DefaultName : user,
                password);
            error = string.Empty;
            return true;
        }
        catch (Exception ex) when (ex is InvalidDataException or ArgumentException or IndexOutOfRangeException)
        {
            // Reading past the end throws IndexOutOfRangeException from the indexer or
            // ArgumentOutOfRangeException, an ArgumentException, from Slice; both lead to the same
            // message.
            error = "El código está incompleto o tiene un error de tipeo. Copialo de nuevo desde la PC principal.";
            return false;
        }
    }

    private static void WriteText(Stream stream, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        // The single length byte limits each text to 255 UTF-8 bytes, not characters.
        if (bytes.Length > 255)
        {
            throw new ArgumentException("Un dato del código supera los 255 bytes.");
        }
        stream.WriteByte((byte)bytes.Length);
        stream.Write(bytes);
    }

    private static string ReadText(ReadOnlySpan<byte> body, ref int at)
    {
        var length = body[at++];
        if (at + length > body.Length) throw new InvalidDataException();
        var text = Encoding.UTF8.GetString(body.Slice(at, length));
        at += length;
        return text;
    }

    private static byte[] Checksum(byte[] body) => SHA256.HashData(body).AsSpan(0, 4).ToArray();

    private static string Encode(byte[] data)
    {
        var result = new StringBuilder();
        int buffer = 0;
        int bits = 0;
        foreach (var b in data)
        {
            // Bits accumulate at the bottom of buffer and only the lowest pending bits are read
            // through the mask, so older bits shifted out at the top do no harm.
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                result.Append(Alphabet[(buffer >> (bits - 5)) & 31]);
                bits -= 5;
            }
        }
        // The last partial symbol is filled with zero bits on the right; Decode drops them because
        // they never reach eight.
        if (bits > 0)
        {
            result.Append(Alphabet[(buffer << (5 - bits)) & 31]);
        }
        return result.ToString();
    }

    private static byte[]? Decode(string text)
    {
        var output = new MemoryStream();
        int buffer = 0;
        int bits = 0;
        foreach (var c in text)
        {
            // I y L se leen como 1, O como 0.
            var symbol = c switch { 'I' or 'L' => '1', 'O' => '0', _ => c };
            // Any character outside the alphabet, after the I, L and O mapping, makes the whole
            // decode fail with null.
            var value = Alphabet.IndexOf(symbol);
            if (value < 0) return null;
            buffer = (buffer << 5) | value;
            bits += 5;
            if (bits >= 8)
            {
                output.WriteByte((byte)((buffer >> (bits - 8)) & 0xFF));
                bits -= 8;
            }
        }
        return output.ToArray();
    }
}
