using System;
using System.Globalization;
using System.Text;
using sistemaStock.Models;

namespace sistemaStock.Helpers;

/// <summary>
/// Generador de comandos <b>TSPL2</b> para impresoras de etiquetas.
/// Internamente trabaja en puntos (dots) según el DPI configurado.
/// </summary>
public sealed class TsplBackend
{
    /// <summary>
    /// Dot positions and widths below are all in printer dots at this resolution; 203 gives 8 dots
    /// per millimetre.
    /// </summary>
    private readonly int _dpi;
    private readonly Encoding _encoding;
    /// <summary>
    /// Height in dots of TSPL font "3" at multiplier 1; line heights and font multipliers are
    /// derived from it.
    /// </summary>
    private const int BaseFontDots = 24; // fuente 3

    public TsplBackend(int dpi = 203, Encoding? encoding = null)
    {
        _dpi = dpi;
        _encoding = SafeClone(encoding ?? ThermalEncoding.EscPos);
    }

    public Encoding TextEncoding => _encoding;

    private static Encoding SafeClone(Encoding encoding)
    {
        var clone = (Encoding)encoding.Clone();
        // An empty replacement makes characters the code page cannot encode disappear instead of
        // becoming '?' on the label.
        clone.EncoderFallback = new EncoderReplacementFallback(string.Empty);
        clone.DecoderFallback = DecoderFallback.ReplacementFallback;
        return clone;
    }

    /// <summary>
    /// Genera el comando TSPL2 de una etiqueta (incluye SIZE/GAP/CLS/PRINT). Las medidas llegan en mm
    /// (exteriores de la etiqueta) y se convierten a puntos del DPI configurado.
    /// Si se recibe una <paramref name="template"/>, usa las medidas y estilos configurados.
    /// </summary>
    public string BuildLabel(
        double widthMm, double heightMm, double gapMm,
        string code, string name, decimal price, bool showName, bool showPrice,
        bool ventaPorPeso = false, BarcodeLabelTemplate? template = null,
        decimal iva = 0m, string? dato = null,
        string? unidadMedida = null, string? talle = null, string? color = null, string? marca = null)
    {
        // Without a template, the default layout is built from the label size, so callers may pass
        // null.
        var tpl = template ?? ThermalLabelContent.BuildDefaultTemplate(widthMm, heightMm, showName, showPrice, talle, color);
        int spacing;
        StringBuilder sb;
        int codeMul;
        int bcWidthEstimate;
        int bcHeight;
        int narrow;
        int talleMul;

        var content = ThermalLabelContent.Build(code, name, price, ventaPorPeso, tpl, iva, dato, unidadMedida, talle, color, marca);

        // The 8-dot floor keeps the layout from collapsing to zero when a size is zero or very
        // small.
        int wDots = Math.Max(8, UnitConv.MmToDots(widthMm, _dpi));
        int hDots = Math.Max(8, UnitConv.MmToDots(heightMm, _dpi));

        // Márgenes del interior del papel: 5% de cada borde. El texto alineado a la izquierda arranca en
        // contentX, el texto centrado va al centro del ancho útil.
        int padX = (int)Math.Round(wDots * 0.05);
        int padY = (int)Math.Round(hDots * 0.05);
        int contentX = padX;
        int y = padY;
        int innerW = Math.Max(1, wDots - 2 * padX);
        int innerH = Math.Max(1, hDots - 2 * padY);

        // Layout zonado. La banda del talle queda a la derecha y debe caber en el ancho útil. Para ropa el
        // talle sale en una línea aparte de bloques y no se reserva banda.
        var esIndum = content.EsIndumentaria;
        var esPrecioGrande = content.EsPrecioGrande;
        // The right-hand size band only exists for articles that are neither clothing nor
        // big-price labels and that have a size.
        bool tieneBandaTalle = !esIndum && !esPrecioGrande && content.TalleText != null;
        // A divisor of zero or less falls back to 3, which also avoids dividing by zero; at 3 the
        // band takes a third of the usable width.
        int talleDiv = Settings.Default.BarcodeTalleDivisor > 0 ? Settings.Default.BarcodeTalleDivisor : 3;
        int bandaT = tieneBandaTalle ? Math.Max(0, innerW / talleDiv) : 0;
        int leftW = Math.Max(1, innerW - bandaT);
        int leftCenterX = contentX + leftW / 2;
        bool left = content.AlineacionIzquierda;
        int textX = left ? contentX : leftCenterX;

        // Scale is relative to an 80 x 50 mm label, using the tighter of the two ratios. A 40 x 25
        // mm label gives 0.5.
        var scale = Math.Min(widthMm / 80.0, heightMm / 50.0);
        // A zero or infinite size would give a scale that is not usable, so it falls back to 1.
        if (!double.IsFinite(scale) || scale <= 0) scale = 1.0;

        // Multiplicador de fuente (1 a 6) según el tamaño configurado, escalado al tamaño y al DPI.
        int priceMul = MulFor(tpl.PriceFontSize);
        // Sizes are in 96-per-inch units. Example: size 12, scale 1, 203 dpi gives 25 dots, about
        // 1 x 24, so mul 1. The result is clamped to the printer's 1 to 6.
        int MulFor(double sizeDiu) => Math.Clamp((int)Math.Round((int)Math.Round(sizeDiu * scale / 96.0 * _dpi) / (double)BaseFontDots), 1, 6);

        // It reads spacing when it is called, so any call must come after spacing is assigned
        // below.
        int LineH(int mul) => BaseFontDots * mul + spacing;

        // --- handlers por bloque (el orden visual lo dicta content.OrdenBloques) ---
        void EmitBarcode()
        {
            if (!content.HasBarcode)
            {
                // Artículo sin código de barras: se imprime el código en texto, en el lugar del bloque.
                AppendText(sb, textX, y, codeMul, content.CodeText, left);
                y += LineH(codeMul);
                return;
            }
            // Left alignment starts the barcode at the margin; otherwise it is centred in the left
            // column using the estimated width.
            int bcX = left ? contentX : contentX + Math.Max(0, (leftW - bcWidthEstimate) / 2);
            sb.AppendFormat(CultureInfo.InvariantCulture,
                "BARCODE {0},{1},\"128\",{2},0,0,{3},{3},\"{4}\"\r\n", bcX, y, bcHeight, narrow, TsplBarcodeData(content.Code));
            y += bcHeight + spacing;
            AppendText(sb, textX, y, codeMul, content.CodeText, left);
            y += LineH(codeMul);
        }

        // Precio en gran tamaño sobre banda invertida (precio grande).
        void EmitPriceBand()
        {
            int pRowPad = Math.Max(2, spacing);
            // The band reserves room for the text plus padding above and below, so the inverted
            // area covers the whole price.
            int bandH = BaseFontDots * priceMul + 2 * pRowPad;
            AppendText(sb, leftCenterX, y + pRowPad, priceMul, content.PriceLine!, false);
            // REVERSE goes after the text so that the text already drawn is inverted with the band
            // and comes out white on black.
            sb.AppendFormat(CultureInfo.InvariantCulture,
                "REVERSE {0},{1},{2},{3}\r\n", contentX, y, leftW, bandH);
            y += bandH + spacing;
        }

        // Talle centrado en la columna izquierda (ropa): estilo Simple como texto, si no dentro de un recuadro.
        void EmitTalleInline()
        {
            if (content.TalleText == null) return;
            if (string.Equals(content.TalleEstilo, "Simple", StringComparison.OrdinalIgnoreCase))
            {
                AppendText(sb, leftCenterX, y, talleMul, content.TalleText, false);
                y += LineH(talleMul);
                return;
            }
            int rowH = BaseFontDots * talleMul + 2 * spacing;
            // Frame thickness grows with the row height: one twelfth of it, between 2 and 6 dots.
            int thk = Math.Clamp(rowH / 12, 2, 6);
            sb.AppendFormat(CultureInfo.InvariantCulture,
                "BOX {0},{1},{2},{3},{4}\r\n", contentX, y, contentX + leftW, y + rowH, thk);
            AppendText(sb, leftCenterX, y + spacing, talleMul, content.TalleText, false);
            y += rowH + spacing;
        }

        // --- multiplicadores de texto ---
        codeMul = MulFor(tpl.CodeFontSize);
        int nameMul = MulFor(tpl.NameFontSize);
        int detailMul = MulFor(tpl.DetailsFontSize);
        int marcaMul = MulFor(tpl.MarcaFontSize);
        int colorMul = MulFor(tpl.ColorFontSize);
        talleMul = MulFor(tpl.TalleFontSize);
        // El espaciado entre bloques se convierte con el mismo factor que los textos (_dpi/96 * escala),
        // con un piso de 2 puntos.
        spacing = Math.Max(2, (int)Math.Round(tpl.Spacing * scale / 96.0 * _dpi));

        // Alto del código de barras: tpl.ImageHeight se expresa a 96 dp/pulg; se acota entre _dpi/10 y la
        // mitad del alto útil.
        bcHeight = Math.Clamp((int)Math.Round(tpl.ImageHeight / 96.0 * _dpi), _dpi / 10, innerH / 2);
        // Ancho de barra: 11 módulos por carácter Code-128 + 35 de arranque, control y parada, para que el
        // código quepa en el ancho útil sin invadir la banda del talle. Entre 2 y 4 puntos.
        int cbLen = Math.Max(1, content.Code.Length);
        // Example: a 13-character code needs 11*13+35 = 178 modules. With 400 dots of width that
        // gives 2 dots per bar, clamped to 2 to 4.
        int cbBits = 11 * cbLen + 35;
        // The 2-dot floor can make the barcode wider than leftW; the estimate below is then
        // capped, so centring gives zero offset.
        narrow = Math.Clamp(leftW / cbBits, 2, 4);
        // Ancho estimado del código con ese ancho de barra.
        bcWidthEstimate = Math.Min(leftW, cbBits * narrow);

        sb = new StringBuilder(512);
        // "0.#" with the invariant culture always writes a decimal point, which TSPL requires,
        // whatever the system locale.
        sb.AppendFormat(CultureInfo.InvariantCulture, "SIZE {0:0.#} mm,{1:0.#} mm\r\n", widthMm, heightMm);
        sb.AppendFormat(CultureInfo.InvariantCulture, "GAP {0:0.#} mm,0 mm\r\n", Math.Max(0, gapMm));
        sb.Append("DIRECTION 1\r\n");
        sb.Append("REFERENCE 0,0\r\n");
        // The 1252 code page must match _encoding for accented characters to print correctly.
        sb.Append("CODEPAGE 1252\r\n");
        sb.Append("CLS\r\n");

        // Every block starts from the top margin; each Emit and AppendText advances y by the
        // height it used.
        y = padY;

        // Orden visual de los bloques según content.OrdenBloques.
        foreach (var kind in content.OrdenBloques)
            switch (kind)
            {
                case BarcodeBlockKind.Marca:
                    if (content.MarcaLine != null) { AppendText(sb, textX, y, marcaMul, content.MarcaLine, left); y += LineH(marcaMul); }
                    break;
                case BarcodeBlockKind.Articulo:
                    if (content.NameLine != null) { AppendText(sb, textX, y, nameMul, content.NameLine, left); y += LineH(nameMul); }
                    break;
                case BarcodeBlockKind.Color:
                    if (content.ColorLine != null) { AppendText(sb, textX, y, colorMul, content.ColorLine, left); y += LineH(colorMul); }
                    break;
                case BarcodeBlockKind.Talle:
                    if (esIndum) EmitTalleInline();
                    break;
                case BarcodeBlockKind.Precio:
                    if (content.PriceLine != null)
                    {
                        if (esPrecioGrande) EmitPriceBand();
                        else { AppendText(sb, textX, y, priceMul, content.PriceLine, left); y += LineH(priceMul); }
                    }
                    break;
                case BarcodeBlockKind.CodigoBarras:
                    EmitBarcode();
                    break;
                case BarcodeBlockKind.Impuestos:
                    if (content.DetailTaxLine != null) { AppendText(sb, textX, y, detailMul, content.DetailTaxLine, left); y += LineH(detailMul); }
                    break;
                case BarcodeBlockKind.PrecioUnidad:
                    if (content.DetailUnitLine != null) { AppendText(sb, textX, y, detailMul, content.DetailUnitLine, left); y += LineH(detailMul); }
                    break;
            }

        // --- banda derecha del talle (invertida), centrada en el alto ---
        if (tieneBandaTalle && bandaT > 0)
        {
            int bx = contentX + leftW;
            sb.AppendFormat(CultureInfo.InvariantCulture,
                "REVERSE {0},{1},{2},{3}\r\n", bx, padY, bandaT, innerH);
            // El tamaño se achica si la banda es angosta; centrado vertical en el alto útil.
            int bandMul = Math.Clamp(Math.Min(bandaT, innerH) / BaseFontDots, 1, 6);
            int bandY = padY + Math.Max(0, (innerH - BaseFontDots * bandMul) / 2);
            AppendText(sb, bx + bandaT / 2, bandY, bandMul, content.TalleText!, false);
        }

        sb.Append("PRINT 1,1\r\n");
        return sb.ToString();
    }

    private void AppendText(StringBuilder sb, int x, int y, int mul, string text, bool left = false)
    {
        // Fuente TSPL "3"; el multiplicador escala en X/Y (mul X, mul Y). Sin alinear a la izquierda se
        // usa la alineación 2 (centrado en x).
        if (left)
            sb.AppendFormat(CultureInfo.InvariantCulture, "TEXT {0},{1},\"3\",0,{2},{2},\"{3}\"\r\n", x, y, mul, TsplText(text));
        else
            sb.AppendFormat(CultureInfo.InvariantCulture, "TEXT {0},{1},\"3\",0,{2},{2},2,\"{3}\"\r\n", x, y, mul, TsplText(text));
    }

    private static string TsplText(string text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        var sb = new StringBuilder(text.Length);
        foreach (char ch in text)
        {
            // Quotes are replaced because they would close the TSPL string argument; line breaks
            // would split the command.
            char next = ch switch
            {
                '\t' or '\n' or '\r' => ' ',
                '"' => '\'',
                '\\' => '/',
                _ => ch
            };
            // Any other control character is dropped.
            if (next >= ' ') sb.Append(next);
        }
        return sb.ToString();
    }

    private static string TsplBarcodeData(string code)
    {
        if (string.IsNullOrEmpty(code)) return string.Empty;
        var sb = new StringBuilder(code.Length);
        foreach (var ch in code)
        {
            // Only printable ASCII is kept: Code 128 data cannot carry other characters, and
            // quotes would break the command.
            if (ch is '"' or '\\') continue;
            if (ch is >= ' ' and <= '~')
                sb.Append(ch);
        }
        return sb.ToString();
    }
}
