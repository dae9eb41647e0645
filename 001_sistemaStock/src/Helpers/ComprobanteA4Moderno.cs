/*
 * Builds a printable A4 commercial voucher as static HTML from a Documento that each screen fills
 * in. Html loads a template from the Templates folder under the application's base directory,
 * fills its title and body placeholders, and embeds the page footer as Base64 inside a
 * non-executable script tag. PieDesdeHtml later pulls that footer back out with a regex. Contenido
 * assembles the body in a fixed order: brand header, header cards, notices, client block, extra
 * cards, item table, summary with totals, legends, and a bottom section with fiscal data, barcode,
 * signatures and branding. Nearly all text passes through Escapar, while data URIs, barcode markup
 * and item cells are inserted as given.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace sistemaStock.Helpers;

/// <summary>
/// Comprobantes A4 comerciales, compartidos por las pantallas operativas.
/// Cada pantalla prepara los datos y este helper genera HTML estático para impresión.
/// </summary>
internal static class ComprobanteA4Moderno
{
    /// <summary>
    /// Captures only Base64 characters between the marker and the closing tag, which are the only
    /// characters Convert.ToBase64String produces, so any footer written by Html is found again.
    /// MarcadorPie is a const, so it is already usable here even though it is declared further
    /// down.
    /// </summary>
    private static readonly Regex PieRegex = new Regex(
        Regex.Escape(MarcadorPie) + "([A-Za-z0-9+/=]*)</script>",
        RegexOptions.Compiled);
    /// <summary>
    /// Fixed es-AR culture for grouping and decimals in non-local amounts and DNI numbers,
    /// independent of the machine's current culture.
    /// </summary>
    private static readonly CultureInfo CulturaAr = CultureInfo.GetCultureInfo("es-AR");

    /// <summary>
    /// The unknown script type keeps browsers from running the content, so the tag only carries the
    /// encoded footer as data.
    /// </summary>
    private const string MarcadorPie = "<script type=\"text/x-prirato-pie\">";
    // Barra de acento superior de cada página impresa.
    internal const string EncabezadoPagina =
        "<div style=\"position:absolute;top:0;left:0;width:100%;height:5pt;margin:0;" +
        "background:#0B5B92;-webkit-print-color-adjust:exact;print-color-adjust:exact;\"></div>";

    internal sealed record Campo(string Etiqueta, string Valor);

    /// <summary>
    /// TituloLiteral adds the literal class to the heading, and EtiquetasAnchas renders the field
    /// list with the wide class; both default to off.
    /// </summary>
    internal sealed record Tarjeta(
        string Titulo,
        IReadOnlyList<Campo> Campos,
        bool TituloLiteral = false,
        bool EtiquetasAnchas = false);

    internal sealed record Columna(string Titulo, bool Numerica = false, bool Importe = false);

    /// <summary>
    /// Each cell is raw HTML placed into the table without escaping, so callers escape plain text
    /// themselves, for example with Escapar.
    /// </summary>
    internal sealed record Fila(IReadOnlyList<string> CeldasHtml);

    internal sealed record LineaTotal(string Etiqueta, string Valor);

    /// <summary>
    /// FilasDeTotal counts how many trailing rows of Filas are styled as totals.
    /// </summary>
    internal sealed record TablaResumen(
        string Titulo,
        IReadOnlyList<string> Encabezados,
        IReadOnlyList<IReadOnlyList<string>> Filas,
        int FilasDeTotal = 0);

    internal sealed record PieFiscal(
        string QrDataUri,
        string ArcaLogoDataUri,
        string Cae,
        string VencimientoCae);

    /// <summary>
    /// Properties left null, such as Letra, LogoDataUri, Total or Fiscal, make the matching block
    /// disappear or fall back to a default rendering. Lists default to empty arrays so the builders
    /// can iterate them without null checks.
    /// </summary>
    internal sealed class Documento
    {
        public string TituloPestana { get; init; } = string.Empty;
        public string Titulo { get; init; } = string.Empty;
        public string Letra { get; init; }
        public string LeyendaLetra { get; init; }
        public string Numero { get; init; } = string.Empty;
        public string Copia { get; init; } = string.Empty;
        public string NombreMarca { get; init; } = string.Empty;
        public string LogoDataUri { get; init; }
        public string SubtituloMarca { get; init; }
        public IReadOnlyList<Tarjeta> Encabezado { get; init; } = Array.Empty<Tarjeta>();
        public IReadOnlyList<string> Avisos { get; init; } = Array.Empty<string>();
        public string TituloCliente { get; init; } = "Cliente";
        public IReadOnlyList<Campo> ClienteIzquierda { get; init; } = Array.Empty<Campo>();
        public IReadOnlyList<Campo> ClienteDerecha { get; init; } = Array.Empty<Campo>();
        public IReadOnlyList<Tarjeta> Adicionales { get; init; } = Array.Empty<Tarjeta>();
        public IReadOnlyList<Columna> Columnas { get; init; } = Array.Empty<Columna>();
        public IReadOnlyList<Fila> Filas { get; init; } = Array.Empty<Fila>();
        public string TextoSinItems { get; init; } = "Sin ítems registrados";
        public IReadOnlyList<LineaTotal> Totales { get; init; } = Array.Empty<LineaTotal>();
        public LineaTotal Total { get; init; }
        public IReadOnlyList<TablaResumen> Resumenes { get; init; } = Array.Empty<TablaResumen>();
        public IReadOnlyList<Tarjeta> TarjetasResumen { get; init; } = Array.Empty<Tarjeta>();
        public IReadOnlyList<string> Leyendas { get; init; } = Array.Empty<string>();
        public string LeyendaPersonalizada { get; init; }
        public PieFiscal Fiscal { get; init; }
        public bool Firmas { get; init; }
        /// <summary>
        /// Only printed when Firmas is true; each label gets its own signature box.
        /// </summary>
        public IReadOnlyList<string> EtiquetasFirma { get; init; } = new[] { "Firma", "Aclaración" };
        public string CodigoBarrasHtml { get; init; }
        public string Contacto { get; init; } = string.Empty;
        public string IdentidadPie { get; init; } = string.Empty;
        public bool MarcaPrirato { get; init; }
    }

    /// <summary>
    /// Reads the template from disk on every call, so a missing template file surfaces here as an
    /// exception from File.ReadAllText. The footer is built from the same document and then
    /// Base64-encoded, so its quotes and tags cannot break the surrounding template markup.
    /// </summary>
    internal static string Html(Documento documento)
    {
        ArgumentNullException.ThrowIfNull(documento);

        var ruta = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates", "ComprobanteA4ModernoTemplate.html");
        var html = File.ReadAllText(ruta, Encoding.UTF8);
        var pieBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(PieDePagina(documento)));
        return html
            .Replace("{DOCUMENT_TITLE}", E(documento.TituloPestana))
            .Replace("{CONTENIDO}", Contenido(documento))
            .Replace("{PIE_DATOS}", MarcadorPie + pieBase64 + "</script>");
    }

    /// <summary>
    /// Reverses the embedding done by Html: returns the decoded footer markup, or null when the
    /// input is empty or has no marker.
    /// </summary>
    internal static string PieDesdeHtml(string html)
    {
        if (string.IsNullOrEmpty(html)) return null;
        var match = PieRegex.Match(html);
        return match.Success
            ? Encoding.UTF8.GetString(Convert.FromBase64String(match.Groups[1].Value))
            : null;
    }

    internal static string PieDePagina(Documento documento)
    {
        // The identity text is followed by a middle-dot separator only when present, producing
        // "identity · Página … de …".
        var identidad = string.IsNullOrWhiteSpace(documento.IdentidadPie)
            ? string.Empty
            : E(documento.IdentidadPie) + " · ";
        // The pageNumber and totalPages spans are left empty; the markup itself contains no page
        // numbers.
        return "<div style=\"box-sizing:border-box;width:100%;padding:0 36pt;font-family:'Segoe UI',Arial,sans-serif;" +
            "font-size:7pt;color:#4A5868;\"><div style=\"display:flex;justify-content:space-between;gap:12pt;" +
            "border-top:0.6pt solid #BCC8D3;padding-top:5pt;\"><span style=\"flex:1;min-width:0;\">" + E(documento.Contacto) + "</span><span style=\"white-space:nowrap;\">" +
            identidad + "Página <span class=\"pageNumber\"></span> de <span class=\"totalPages\"></span></span></div></div>";
    }

    /// <summary>
    /// Local currency uses the standard currency pattern of CurrencyFormatter.LocalCulture. Any
    /// other currency is written as an es-AR number with two decimals, followed by a space and its
    /// display code, so 1234.5 becomes "1.234,50" plus the code.
    /// </summary>
    internal static string Moneda(decimal valor, string moneda)
    {
        var codigo = CurrencyFormatter.GetDisplayCode(moneda);
        return CurrencyFormatter.IsLocalCurrency(moneda)
            ? valor.ToString("C2", CurrencyFormatter.LocalCulture)
            : $"{valor.ToString("N2", CulturaAr)} {codigo}";
    }

    internal static string FormatearDocumento(string etiqueta, string valor)
    {
        // With no digits at all, the input is returned trimmed, or as an empty string when it is
        // null.
        var digits = new string((valor ?? string.Empty).Where(char.IsDigit).ToArray());
        if (digits.Length == 0) return valor?.Trim() ?? string.Empty;

        var etiquetaNormalizada = (etiqueta ?? string.Empty).Trim().ToUpperInvariant();
        // The label is compared after trimming and upper-casing, so "cuit " qualifies. Eleven
        // digits are split as 2-8-1: 20123456789 becomes 20-12345678-9.
        if ((etiquetaNormalizada is "CUIT" or "CUIL") && digits.Length == 11)
            return $"{digits[..2]}-{digits.Substring(2, 8)}-{digits[10]}";

        // A DNI of 7 or 8 digits gets es-AR thousands separators: 12345678 becomes 12.345.678.
        if (etiquetaNormalizada == "DNI" && digits.Length is >= 7 and <= 8 && long.TryParse(digits, out var dni))
            return dni.ToString("N0", CulturaAr);

        // Every other case, including a CUIT with the wrong digit count, keeps the text as typed
        // minus outer spaces. valor cannot be null here because digits were found in it.
        return valor.Trim();
    }

    private static string Contenido(Documento d)
    {
        var html = new StringBuilder();
        html.Append(Marca(d));

        if (d.Encabezado.Count > 0)
        {
            html.Append("<section class=\"cards grid-2\">");
            foreach (var tarjeta in d.Encabezado) html.Append(TarjetaHtml(tarjeta));
            html.Append("</section>");
        }

        foreach (var aviso in d.Avisos.Where(a => !string.IsNullOrWhiteSpace(a)))
            html.Append("<div class=\"note\">").Append(E(aviso)).Append("</div>");

        // The client card appears when either column has fields, even if all their values are
        // blank and Campos then prints no rows.
        if (d.ClienteIzquierda.Count > 0 || d.ClienteDerecha.Count > 0)
        {
            html.Append("<section class=\"card client block\"><h2>").Append(E(d.TituloCliente)).Append("</h2>")
                .Append("<div class=\"grid-2\">").Append(Campos(d.ClienteIzquierda)).Append(Campos(d.ClienteDerecha))
                .Append("</div></section>");
        }

        // Cards with no fields are skipped instead of being printed as empty boxes.
        foreach (var tarjeta in d.Adicionales.Where(t => t.Campos.Count > 0))
            html.Append(TarjetaHtml(tarjeta, "block"));

        html.Append(Tabla(d));

        html.Append("<div class=\"closing\">");
        html.Append(Resumen(d));
        foreach (var leyenda in d.Leyendas.Where(l => !string.IsNullOrWhiteSpace(l)))
            html.Append("<div class=\"legend\">").Append(E(leyenda)).Append("</div>");
        if (!string.IsNullOrWhiteSpace(d.LeyendaPersonalizada))
            html.Append("<div class=\"custom-legend\">").Append(E(d.LeyendaPersonalizada)).Append("</div>");

        html.Append("<div class=\"spacer\"></div>");
        html.Append("<section class=\"bottom\">");
        if (d.Fiscal is not null) html.Append(PieFiscalHtml(d.Fiscal));
        // Barcode markup is appended as given, without escaping.
        if (!string.IsNullOrWhiteSpace(d.CodigoBarrasHtml)) html.Append(d.CodigoBarrasHtml);
        if (d.Firmas)
        {
            html.Append("<div class=\"signatures\">");
            foreach (var firma in d.EtiquetasFirma) html.Append("<div>").Append(E(firma)).Append("</div>");
            html.Append("</div>");
        }
        if (d.MarcaPrirato) html.Append(PrintBranding.HtmlFooter("branding"));
        // Closes both the bottom section and the closing wrapper opened earlier in this method.
        html.Append("</section></div>");
        return html.ToString();
    }

    private static string Marca(Documento d)
    {
        // A logo image replaces the text brand name and subtitle; its data URI goes into src
        // without escaping.
        var logo = string.IsNullOrWhiteSpace(d.LogoDataUri)
            ? "<div class=\"brand-name\">" + E(d.NombreMarca) + (string.IsNullOrWhiteSpace(d.SubtituloMarca) ? string.Empty : "<small>" + E(d.SubtituloMarca) + "</small>") + "</div>"
            : "<div class=\"brand-logo\"><img src=\"" + d.LogoDataUri + "\" alt=\"Logo\" /></div>";
        // When there is no letter, an empty div still fills its slot in the header. A letter
        // legend longer than nine characters adds the wide class.
        var letra = string.IsNullOrWhiteSpace(d.Letra)
            ? "<div></div>"
            : "<div class=\"letter" + ((d.LeyendaLetra?.Length ?? 0) > 9 ? " wide" : string.Empty) + "\"><b>" + E(d.Letra) + "</b>" +
              (string.IsNullOrWhiteSpace(d.LeyendaLetra) ? string.Empty : "<small>" + E(d.LeyendaLetra) + "</small>") + "</div>";
        // The title length picks the size class: more than 18 characters gives longer, 13 to 18
        // gives long, so a 15-character title gets long.
        var titulo = "<h1" + (d.Titulo.Length > 18 ? " class=\"longer\"" : d.Titulo.Length > 12 ? " class=\"long\"" : string.Empty) + ">" + E(d.Titulo) + "</h1>";
        var numero = string.IsNullOrWhiteSpace(d.Numero) ? string.Empty : "<div class=\"number\">" + E(d.Numero) + "</div>";
        var copia = string.IsNullOrWhiteSpace(d.Copia) ? string.Empty : "<div class=\"copy\">" + E(d.Copia) + "</div>";
        return "<header class=\"brand\">" + logo + letra + "<div class=\"heading\">" + titulo + numero + copia + "</div></header>";
    }

    private static string TarjetaHtml(Tarjeta tarjeta, string claseExtra = null) =>
        "<section class=\"card" + (claseExtra is null ? string.Empty : " " + claseExtra) + "\"><h2" +
        (tarjeta.TituloLiteral ? " class=\"literal\"" : string.Empty) + ">" + E(tarjeta.Titulo) + "</h2>" +
        Campos(tarjeta.Campos, tarjeta.EtiquetasAnchas) + "</section>";

    /// <summary>
    /// Fields with blank values are dropped, so the result can be an empty dl.
    /// </summary>
    private static string Campos(IReadOnlyList<Campo> campos, bool etiquetasAnchas = false)
    {
        var html = new StringBuilder(etiquetasAnchas ? "<dl class=\"fields wide\">" : "<dl class=\"fields\">");
        foreach (var campo in campos.Where(c => !string.IsNullOrWhiteSpace(c.Valor)))
            html.Append("<dt>").Append(E(campo.Etiqueta)).Append("</dt><dd>").Append(E(campo.Valor)).Append("</dd>");
        return html.Append("</dl>").ToString();
    }

    private static string Tabla(Documento d)
    {
        // Without columns no table is produced, and any rows are ignored.
        if (d.Columnas.Count == 0) return string.Empty;

        var html = new StringBuilder("<table class=\"items\"><thead><tr>");
        foreach (var columna in d.Columnas)
            html.Append("<th").Append(columna.Numerica ? " class=\"num\"" : string.Empty).Append('>').Append(E(columna.Titulo)).Append("</th>");
        html.Append("</tr></thead><tbody>");

        // A single cell spanning every column shows the empty-items text, for example colspan 4
        // for four columns.
        if (d.Filas.Count == 0)
        {
            html.Append("<tr><td class=\"empty\" colspan=\"").Append(d.Columnas.Count.ToString(CultureInfo.InvariantCulture)).Append("\">")
                .Append(E(d.TextoSinItems)).Append("</td></tr>");
        }

        foreach (var fila in d.Filas)
        {
            html.Append("<tr>");
            // Cells follow the column count: extra cells in a row are dropped and missing ones
            // print empty.
            for (var i = 0; i < d.Columnas.Count; i++)
            {
                var columna = d.Columnas[i];
                // The first column is always styled as description, whatever its flags. In the
                // other columns Importe takes precedence over Numerica, while the headers look
                // only at Numerica.
                var clase = i == 0 ? "description" : columna.Importe ? "num amount" : columna.Numerica ? "num" : string.Empty;
                html.Append("<td").Append(clase.Length == 0 ? string.Empty : " class=\"" + clase + "\"").Append('>')
                    .Append(i < fila.CeldasHtml.Count ? fila.CeldasHtml[i] : string.Empty).Append("</td>");
            }
            html.Append("</tr>");
        }
        return html.Append("</tbody></table>").ToString();
    }

    private static string Resumen(Documento d)
    {
        // Returns nothing when there are no total lines and no grand total, which also leaves out
        // Resumenes and TarjetasResumen.
        if (d.Totales.Count == 0 && d.Total is null) return string.Empty;

        var tablas = new StringBuilder();
        foreach (var tabla in d.Resumenes) tablas.Append(TablaResumenHtml(tabla));
        foreach (var tarjeta in d.TarjetasResumen.Where(t => t.Campos.Count > 0)) tablas.Append(TarjetaHtml(tarjeta));

        var totales = new StringBuilder("<div class=\"totals\">");
        foreach (var total in d.Totales)
            totales.Append("<div class=\"line\"><span>").Append(E(total.Etiqueta)).Append("</span><span>")
                .Append(E(total.Valor)).Append("</span></div>");
        // The grand total always follows the regular lines, in its own grand row.
        if (d.Total is not null)
            totales.Append("<div class=\"grand\"><span>").Append(E(d.Total.Etiqueta)).Append("</span><span>")
                .Append(E(d.Total.Valor)).Append("</span></div>");
        totales.Append("</div>");

        return "<section class=\"summary\"><div class=\"summary-side\">" + tablas + "</div>" + totales + "</section>";
    }

    private static string TablaResumenHtml(TablaResumen tabla)
    {
        var html = new StringBuilder("<section class=\"card\"><h2>").Append(E(tabla.Titulo)).Append("</h2><table class=\"mini\"><thead><tr>");
        foreach (var encabezado in tabla.Encabezados) html.Append("<th>").Append(E(encabezado)).Append("</th>");
        html.Append("</tr></thead><tbody>");

        for (var i = 0; i < tabla.Filas.Count; i++)
        {
            // Marks the last FilasDeTotal rows: with 5 rows and 2 total rows, indexes 3 and 4.
            // Zero marks none, and a value above the row count marks every row.
            var esTotal = i >= tabla.Filas.Count - tabla.FilasDeTotal;
            html.Append(esTotal ? "<tr class=\"total\">" : "<tr>");
            foreach (var celda in tabla.Filas[i]) html.Append("<td>").Append(E(celda)).Append("</td>");
            html.Append("</tr>");
        }
        return html.Append("</tbody></table></section>").ToString();
    }

    private static string PieFiscalHtml(PieFiscal pie)
    {
        // A blank QR leaves an empty div in its slot, and a missing ARCA logo falls back to bold
        // text.
        var qr = string.IsNullOrWhiteSpace(pie.QrDataUri) ? "<div></div>" : "<div class=\"qr\"><img src=\"" + pie.QrDataUri + "\" alt=\"QR ARCA\" /></div>";
        var arca = string.IsNullOrWhiteSpace(pie.ArcaLogoDataUri) ? "<b>ARCA</b>" : "<img src=\"" + pie.ArcaLogoDataUri + "\" alt=\"ARCA\" />";
        // The CAE number and its expiry are escaped, while the image data URIs are placed as
        // given.
        return "<div class=\"fiscal-footer\">" + qr + "<div class=\"arca\">" + arca +
            "<b>Comprobante autorizado</b><p>Esta Administración no se responsabiliza por la veracidad de los datos ingresados en el detalle de la operación.</p></div>" +
            "<div class=\"cae\"><div class=\"row\"><span>CAE N°</span><b>" + E(pie.Cae) + "</b></div><div class=\"row\"><span>Vencimiento del CAE</span><b>" + E(pie.VencimientoCae) + "</b></div></div></div>";
    }

    private static string E(string valor) => Escapar(valor);

    /// <summary>
    /// Replaces the five HTML-sensitive characters with entities and copies every other character
    /// unchanged. Null or empty input yields an empty string, so callers can pass optional values
    /// directly.
    /// </summary>
    internal static string Escapar(string valor)
    {
        if (string.IsNullOrEmpty(valor)) return string.Empty;
        var sb = new StringBuilder(valor.Length + 8);
        foreach (var caracter in valor)
        {
            sb.Append(caracter switch
            {
                '&' => "&amp;",
                '<' => "&lt;",
                '>' => "&gt;",
                '"' => "&quot;",
                '\'' => "&#39;",
                _ => caracter.ToString()
            });
        }
        return sb.ToString();
    }
}
