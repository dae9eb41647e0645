/*
 * Holds the helpers and data types that the PDF helper's ticket code shares. Predicates sort sale
 * items into discount, surcharge and credit lines, and one function normalizes CUIT strings. It
 * also defines small layout and barcode records, data holders for an exchange ticket and its
 * customer, and a currency formatter. The predicates and the formatter keep no state and work only
 * from their arguments, and each computed property reads only its own object's fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using sistemaStock.Models;

namespace sistemaStock.Helpers
{
    public static partial class PdfHelper
    {
        private record Spec(float WidthMm, float HeightMm, float FontPt)
        {
            /// <summary>
            /// Page margin in points: 2 mm on every side; A4 callers replace it with their own.
            /// </summary>
            public float Margin => Mm(2);
        }

        /// <summary>
        /// Blank input gives an empty string, and text with a hyphen comes back trimmed but
        /// otherwise unchanged. A positive integer such as "20123456789" goes to FormatCuit. Any
        /// other text, including zero, negatives or numbers too large for long, is returned
        /// trimmed.
        /// </summary>
        internal static string NormalizarCuit(string valor)
{
    if (string.IsNullOrWhiteSpace(valor)) return string.Empty;

    var txt = valor.Trim();

    // Si ya viene formateado, lo devolvemos derecho
    if (txt.Contains('-')) return txt;

    // si es número puro y positivo, lo formateamos
    if (long.TryParse(txt, out var n) && n > 0)
        return FormatCuit(n);

    return txt;
}

        /// <summary>
        /// Checks Articulo and Descripcion for "Descuento", ignoring case. A null field is skipped,
        /// so an item with both fields null is not a discount.
        /// </summary>
        internal static bool EsItemDescuento(VentaItem it)
{
    return (it.Articulo != null && string.Equals(it.Articulo, "Descuento", StringComparison.OrdinalIgnoreCase)) ||
           (it.Descripcion != null && string.Equals(it.Descripcion, "Descuento", StringComparison.OrdinalIgnoreCase));
}

        /// <summary>
        /// When either flag is set, the result is true without reading the description. A null
        /// Descripcion then just gives false.
        /// </summary>
        internal static bool EsItemSaldoAFavor(VentaItem it)
{
    return it.EsItemSaldoAFavor
           || it.EsNotaCredito
           || (it.Descripcion != null && string.Equals(it.Descripcion, "Saldo a Favor", StringComparison.OrdinalIgnoreCase));
}

        /// <summary>
        /// Only Descripcion is checked, and it is read directly, so callers must pass an item whose
        /// Descripcion is not null.
        /// </summary>
        internal static bool EsDescripcionDescuento(VentaItem it)
{
    return it.Descripcion.Equals("Descuento", StringComparison.OrdinalIgnoreCase);
}

        internal static bool EsDescripcionRecargo(VentaItem it)
{
    return it.Descripcion.Equals("Recargo", StringComparison.OrdinalIgnoreCase);
}

        /// <summary>
        /// Does the same test as EsItemSaldoAFavor, but Descripcion must not be null whenever both
        /// flags are false.
        /// </summary>
        internal static bool EsDescripcionSaldoAFavor(VentaItem it)
{
    return it.EsItemSaldoAFavor
           || it.EsNotaCredito
           || it.Descripcion.Equals("Saldo a Favor", StringComparison.OrdinalIgnoreCase);
}





// =======================
// TICKET DE CAMBIO
// =======================
public class TicketCambioDatos
{
    // Fecha y operación
    public DateTime Fecha { get; set; }
    public string NumeroInterno { get; set; } = string.Empty;
    public bool EsFiscal { get; set; }
    
    public string? NumeroFiscal { get; set; }
    public string? TipoComprobante { get; set; }
    public long? VentaId { get; set; }
    
    public decimal DescuentoGlobal { get; set; }
    
    public string? VendedorNombre { get; set; }
    public bool MostrarVendedor { get; set; }
    public string? EmisorRazonSocial { get; set; }
    public string? EmisorBusinessName { get; set; }
    public string? EmisorDomicilio { get; set; }
    public string? EmisorBusinessAddress { get; set; }
    public string? EmisorCondicionIva { get; set; }
    public string? EmisorIngresosBrutos { get; set; }
    public string? EmisorProvincia { get; set; }
    public string? EmisorCuit { get; set; }
    public DateTime? EmisorFechaInicioActividades { get; set; }
    public TicketCambioClienteDatos? Cliente { get; set; }

    // Moneda del saldo
    public string Moneda { get; set; } = "ARS";
    public decimal Tasa { get; set; } = 1m;
/// <summary>
/// Defaults to one copy when the caller does not set it.
/// </summary>
public int Copias { get; set; } = 1;
    public string? BarcodePayload { get; set; }
    public string? BarcodeCaption { get; set; }

    /// <summary>
    /// Left out of JSON because the value is computed. It is true whenever BarcodePayload has
    /// non-whitespace text, whatever BarcodeCaption holds.
    /// </summary>
    [JsonIgnore]
    public bool MostrarCodigoBarras
        => !string.IsNullOrWhiteSpace(BarcodePayload);
}

public class TicketCambioClienteDatos
{
    public string? RazonSocial { get; init; }
    public string? Domicilio { get; init; }
    public string? Documento { get; init; }
    public string? CondicionIva { get; init; }

    /// <summary>
    /// True when any of the four fields has non-whitespace text, so a customer whose fields are all
    /// blank counts as having no data.
    /// </summary>
    public bool TieneDatos
        => !string.IsNullOrWhiteSpace(RazonSocial)
            || !string.IsNullOrWhiteSpace(Domicilio)
            || !string.IsNullOrWhiteSpace(Documento)
            || !string.IsNullOrWhiteSpace(CondicionIva);
}


private sealed record TicketBarcode(
    byte[] Bytes,
    float WidthMm,
    float HeightMm,
    float HorizontalPaddingMm,
    float VerticalPaddingMm);

private sealed record GeneratedBarcodeImage(byte[] Bytes, float WidthMm);

private readonly struct NotaFiscalLineas
{
    public NotaFiscalLineas(IReadOnlyList<string> encabezado, IReadOnlyList<string> cliente)
    {
        Encabezado = encabezado;
        Cliente = cliente;
    }

    public IReadOnlyList<string> Encabezado { get; }
    public IReadOnlyList<string> Cliente { get; }

    /// <summary>
    /// A shared instance with zero-length lists, so code that reads it can enumerate both lists
    /// without null checks.
    /// </summary>
    public static readonly NotaFiscalLineas Empty = new(Array.Empty<string>(), Array.Empty<string>());
}

private readonly record struct MetodoPagoResumen(
    string Metodo,
    decimal Monto,
    bool TieneMonto);

private static class monedas
{
    /// <summary>
    /// Codes that resolve to USD are printed with two decimals in the current culture's N2 format,
    /// and " USD" is added only when sufijo is true. For example, 1234.5 gives "1,234.50 USD" under
    /// en-US. Any other code goes through ToCurrencyClean with LocalCulture, and sufijo is ignored.
    /// </summary>
    public static string Formato(decimal value, string moneda, bool sufijo = false)
    {
        string codigo = CurrencyFormatter.GetDisplayCode(moneda);
        
        if (codigo.Equals("USD", StringComparison.OrdinalIgnoreCase))
        {
            if (!sufijo)
                return $"{value:N2}";

            return $"{value:N2} {codigo}";
        }

        return value.ToCurrencyClean(CurrencyFormatter.LocalCulture);
    }
}
    }

}
