/*
 * Builds a display row for one comprobante associated with a note, turning the raw values of a
 * NotaComprobanteAsociado into formatted strings that use "—" as the placeholder for missing data.
 * The constructor fills the fixed columns and seeds Fecha and Importe. ApplyFecha,
 * ApplyNumeroInterno and ApplyImporte can later replace those values, and each private setter
 * raises PropertyChanged only when the text actually changes. Dates are read through
 * TryParseFecha, which tries the current culture before the invariant one.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Ventanas
{
    internal sealed class NotaDetalleComprobanteItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Keeps the raw constructor date so that ApplyFecha(null) can fall back to it.
        /// </summary>
        private readonly string _fechaOriginal;
        /// <summary>
        /// Fallback currency for ApplyImporte when it receives no currency id; a blank note
        /// currency becomes "PES".
        /// </summary>
        private readonly string _monedaNota;
        private string _numeroInterno = "—";
        private string _fecha = "—";
        private string _importe = "—";

        public NotaDetalleComprobanteItem(NotaComprobanteAsociado asociado, int? tipoDocReceptor, long? docNroReceptor, string monedaNota, bool notaEsFiscal)
        {
            TipoCbte = asociado.TipoCbte;
            PuntoVenta = asociado.PuntoVenta;
            NumeroComprobante = asociado.NumeroComprobante;
            _fechaOriginal = asociado.FechaComprobante;
            _monedaNota = string.IsNullOrWhiteSpace(monedaNota) ? "PES" : monedaNota;

            Tipo = AfipNotaHelper.ObtenerDescripcionComprobante(asociado.TipoCbte);
            // A formatted number is shown only for a fiscal note whose type and number are both
            // positive. For example, PuntoVenta 3 and number 125 give "0003-00000125".
            Numero = notaEsFiscal && asociado.NumeroComprobante > 0 && asociado.TipoCbte > 0
                ? $"{asociado.PuntoVenta:D4}-{asociado.NumeroComprobante:D8}"
                : "—";
            Fecha = FormatearFecha(_fechaOriginal);
            Cuit = FormatearDocumento(asociado.CuitContraparte, tipoDocReceptor, docNroReceptor);
            ApplyImporte(asociado.Importe, asociado.MonedaId);
        }

        public int TipoCbte { get; }
        public int PuntoVenta { get; }
        public long NumeroComprobante { get; }
        public string Tipo { get; }
        public string Numero { get; }
        public string NumeroInterno
        {
            get => _numeroInterno;
            private set
            {
                // Blank input maps to the placeholder and other input is trimmed, so " A1 " after
                // "A1" is treated as equal and raises no event.
                var normalized = string.IsNullOrWhiteSpace(value) ? "—" : value.Trim();
                if (!string.Equals(_numeroInterno, normalized, StringComparison.Ordinal))
                {
                    _numeroInterno = normalized;
                    OnPropertyChanged(nameof(NumeroInterno));
                }
            }
        }

        public string Fecha
        {
            get => _fecha;
            private set
            {
                if (!string.Equals(_fecha, value, StringComparison.Ordinal))
                {
                    _fecha = value;
                    OnPropertyChanged(nameof(Fecha));
                }
            }
        }

        public string Cuit { get; }
        public string Importe
        {
            get => _importe;
            private set
            {
                if (!string.Equals(_importe, value, StringComparison.Ordinal))
                {
                    _importe = value;
                    OnPropertyChanged(nameof(Importe));
                }
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public void ApplyFecha(DateTime? fecha)
        {
            // A null date does not blank the column; it restores the formatted original string
            // from the constructor.
            if (fecha.HasValue)
            {
                Fecha = fecha.Value.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
            }
            else
            {
                Fecha = FormatearFecha(_fechaOriginal);
            }
        }

        public void ApplyNumeroInterno(string? numeroInterno)
        {
            // Unlike the setter, blank input is ignored here, so an already known internal number
            // is kept instead of being reset to the placeholder.
            if (string.IsNullOrWhiteSpace(numeroInterno))
            {
                return;
            }

            NumeroInterno = numeroInterno;
        }

        public void ApplyImporte(decimal? importe, string? monedaId)
        {
            if (!importe.HasValue)
            {
                Importe = "—";
                return;
            }

            // The sign is dropped and the value is rounded to two decimals, halves away from zero.
            // For example, -10.005 becomes 10.01.
            var valor = Math.Round(Math.Abs(importe.Value), 2, MidpointRounding.AwayFromZero);
            // A blank currency id falls back to the note's currency.
            var moneda = string.IsNullOrWhiteSpace(monedaId) ? _monedaNota : monedaId;
            Importe = CurrencyFormatter.Format(valor, moneda);
        }

        private static string FormatearFecha(string? valor)
        {
            if (string.IsNullOrWhiteSpace(valor))
            {
                return "—";
            }

            if (TryParseFecha(valor, out var parsed))
            {
                return parsed.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
            }

            // Text that cannot be parsed is returned unchanged, so the user still sees the stored
            // value.
            return valor;
        }

        internal static bool TryParseFecha(string? valor, out DateTime fecha)
        {
            const DateTimeStyles Styles =
                DateTimeStyles.AllowLeadingWhite |
                DateTimeStyles.AllowTrailingWhite |
                DateTimeStyles.AllowInnerWhite |
                DateTimeStyles.AssumeLocal;

            // The general parse in the current culture runs first. The exact formats below are
            // reached only when it fails, and the invariant culture is tried only after both
            // current-culture attempts fail.
            if (DateTime.TryParse(valor, CultureInfo.CurrentCulture, Styles, out fecha))
            {
                return true;
            }

            if (DateTime.TryParseExact(
                    valor,
                    FormatosFechaPreferidosCulturaActual,
                    CultureInfo.CurrentCulture,
                    Styles,
                    out fecha))
            {
                return true;
            }

            if (DateTime.TryParse(valor, CultureInfo.InvariantCulture, Styles, out fecha))
            {
                return true;
            }

            return DateTime.TryParseExact(
                valor,
                FormatosFechaAceptados,
                CultureInfo.InvariantCulture,
                Styles,
                out fecha);
        }

        /// <summary>
        /// These formats are tried last, with the invariant culture. They cover compact and
        /// ISO-like forms such as "20240315" or "2024-03-15T10:30".
        /// </summary>
        private static readonly string[] FormatosFechaAceptados =
        {
            "yyyyMMdd",
            "yyyy-MM-dd",
            "yyyy-MM-ddTHH:mm",
            "yyyy-MM-ddTHH:mm:ss",
            "yyyy-MM-ddTHH:mm:ssK",
            "yyyy-MM-dd HH:mm",
            "yyyy-MM-dd HH:mm:ss",
            "dd/MM/yyyy",
            "dd/MM/yyyy HH:mm",
            "dd/MM/yyyy HH:mm:ss"
        };

        private static readonly string[] FormatosFechaPreferidosCulturaActual =
        {
            "dd/MM/yyyy",
            "dd/MM/yyyy HH:mm",
            "dd/MM/yyyy HH:mm:ss"
        };

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        private static string FormatearDocumento(long? cuit, int? tipoDocReceptor, long? docNroReceptor)
        {
            // A positive Cuit takes precedence over the receptor document. Eleven digits are split
            // 2-8-1, so 12345678901 becomes "12-34567890-1"; any other length is printed as plain
            // digits.
            if (cuit.HasValue && cuit.Value > 0)
            {
                var digits = Math.Abs(cuit.Value).ToString(CultureInfo.InvariantCulture);
                if (digits.Length == 11)
                {
                    return $"{digits.Substring(0, 2)}-{digits.Substring(2, 8)}-{digits[digits.Length - 1]}";
                }
                return digits;
            }

            if (docNroReceptor.HasValue && docNroReceptor.Value > 0)
            {
                var digits = Math.Abs(docNroReceptor.Value).ToString(CultureInfo.InvariantCulture);
                var tipo = tipoDocReceptor;
                // The receptor number is dashed only when its type is 80, 86 or 87 and it has
                // eleven digits. Any other type prints the raw digits.
                var esCuit = tipo.HasValue && tipo is 80 or 86 or 87;
                if (esCuit && digits.Length == 11)
                {
                    return $"{digits.Substring(0, 2)}-{digits.Substring(2, 8)}-{digits[digits.Length - 1]}";
                }

                return digits;
            }

            // The placeholder is returned when neither value is positive, including when both are
            // null.
            return "—";
        }
    }
}
