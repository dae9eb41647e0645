using System.Text;

namespace sistemaStock.Helpers;

/// <summary>
/// Text for thermal tickets: typographic quotes, dashes and ellipsis become their plain forms,
/// control characters and runs of blanks become one space, and the ends are trimmed.
/// </summary>
public static class TicketTextNormalizer
{
    public static string Normalize(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto))
            return string.Empty;

        var sb = new StringBuilder(texto.Length);
        var espacioPendiente = false;
        foreach (var ch in texto)
        {
            var c = ch switch
            {
                '\u2018' or '\u2019' or '\u201A' or '\u2032' => '\'',
                '\u201C' or '\u201D' or '\u201E' or '\u2033' => '"',
                '\u2010' or '\u2011' or '\u2012' or '\u2013' or '\u2014' or '\u2212' => '-',
                _ => ch
            };
            if (c == '\u2026')
            {
                if (espacioPendiente && sb.Length > 0) sb.Append(' ');
                espacioPendiente = false;
                sb.Append("...");
                continue;
            }
            if (char.IsWhiteSpace(c) || char.IsControl(c))
            {
                espacioPendiente = true;
                continue;
            }
            if (espacioPendiente && sb.Length > 0)
                sb.Append(' ');
            espacioPendiente = false;
            sb.Append(c);
        }
        return sb.ToString();
    }
}
