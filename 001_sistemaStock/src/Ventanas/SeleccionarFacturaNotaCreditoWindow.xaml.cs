using sistemaStock.Helpers;
using System;
using System.Globalization;

namespace sistemaStock.Ventanas
{
    /// <summary>
    /// Prefiltro opcional para selección de factura.
    /// </summary>
    public sealed class SeleccionarFacturaNotaPrefiltro
    {
        public long? VentaIdObjetivo { get; init; }
        public string? NumeroInterno { get; init; }
        public string? NumeroComprobante { get; init; }
        public DateTime? FechaReferencia { get; init; }
        public string? Cliente { get; init; }
        public bool? EsFiscal { get; init; }

        /// <summary>Texto opcional para búsqueda asistida.</summary>
        public string? ObtenerTextoBusqueda()
        {
            // Whitespace-only values count as absent, so the next candidate is tried; null means
            // there is no search text at all.
            if (!string.IsNullOrWhiteSpace(NumeroComprobante)) return NumeroComprobante;
            if (!string.IsNullOrWhiteSpace(NumeroInterno)) return NumeroInterno;
            if (!string.IsNullOrWhiteSpace(Cliente)) return Cliente;
            return null;
        }
    }

    internal sealed class FacturaNotaListadoItem
    {
        public FacturaNotaListadoItem(FacturaNotaRow row)
        {
            VentaId = row.VentaId;
            Fecha = ParseFecha(row.FechaHora, row.FechaEmisionCbte);
            // Any non-zero flag counts as fiscal, not just 1.
            EsFiscal = row.EsFiscalFlag != 0;
            // For PtoVta 3 and NroCbte 1234 this gives "0003-00001234"; non-fiscal sales show a
            // dash instead.
            NumeroFiscal = EsFiscal ? FormatearNumero(ConvertNullableInt(row.PtoVta), row.NroCbte) : "—";
            NumeroInterno = ObtenerNumeroInterno(row.NumeroInterno, row.VentaId);
            NumeroFormateado = EsFiscal ? NumeroFiscal : NumeroInterno;
            Cliente = string.IsNullOrWhiteSpace(row.NombreReceptor) ? "Consumidor final" : row.NombreReceptor!;
            // Prefers the sale's own final total, then the receipt total, then zero when both are
            // null.
            var totalBase   = row.VentaTotalFinal ?? row.TotalCbte ?? 0m;
            var saldoMostrar = row.SaldoFavor;
            // The balance in favour is divided by the exchange rate only for currencies other than
            // PES or ARS, and only when the rate is positive, which avoids dividing by zero. For
            // example, a balance of 1000 at rate 1000 becomes 1.00.
            if (!string.IsNullOrWhiteSpace(row.MonedaId)
                && !row.MonedaId.Equals("PES", StringComparison.OrdinalIgnoreCase)
                && !row.MonedaId.Equals("ARS", StringComparison.OrdinalIgnoreCase)
                && row.MonedaCotizacion > 0m)
            {
                saldoMostrar = Math.Round(saldoMostrar / row.MonedaCotizacion, 2, MidpointRounding.AwayFromZero);
            }
            // Subtracts the balance and clamps the result at zero. A total of 0.50 with a balance
            // of 1.00 shows 0, not -0.50.
            Total = Math.Round(Math.Max(0m, totalBase - saldoMostrar), 2, MidpointRounding.AwayFromZero);
            MonedaId = CurrencyFormatter.GetDisplayCode(row.MonedaId);
            NotasEmitidas = ConvertInt(row.NotasEmitidas);
            // Known result codes get readable text, any other non-blank code is shown as is, and
            // blank codes give "Sin estado".
            EstadoDescripcion = EsFiscal
                ? row.Resultado switch
                {
                    "A" => "Aprobada ARCA",
                    "P" => "Pendiente",
                    "R" => "Rechazada ARCA",
                    _ when !string.IsNullOrWhiteSpace(row.Resultado) => row.Resultado!,
                    _ => "Sin estado"
                }
                : "No fiscal";
        }

        public long VentaId { get; }
        public DateTime Fecha { get; }
        public bool EsFiscal { get; }
        public string NumeroFiscal { get; }
        public string NumeroInterno { get; }
        public string NumeroFormateado { get; }
        public string Cliente { get; }
        public decimal Total { get; }
        public string MonedaId { get; }
        public int NotasEmitidas { get; }
        public string EstadoDescripcion { get; }
        /// <summary>
        /// DateTime.MinValue is the sentinel ParseFecha returns when no date could be read, so it
        /// shows as empty.
        /// </summary>
        public string FechaFormateada => Fecha == DateTime.MinValue ? "" : Fecha.ToString("dd/MM/yyyy HH:mm", CultureInfo.CurrentCulture);
        public string TotalFormateado => CurrencyFormatter.Format(Total, MonedaId);
        public bool TieneNotasPrevias => NotasEmitidas > 0;
        public string NotasResumen => NotasEmitidas switch
        {
            0 => "Sin notas",
            1 => "1 nota",
            _ => $"{NotasEmitidas} notas"
        };

        private static string ObtenerNumeroInterno(string? numeroInterno, long ventaId)
        {
            if (!string.IsNullOrWhiteSpace(numeroInterno))
                return numeroInterno!;
            return $"Venta #{ventaId}";
        }

        private static DateTime ParseFecha(string? fechaHora, string? fechaEmisionCbte)
        {
            // Tries the invariant culture first, then the current one. In both cases the value is
            // read as UTC, adjusted to UTC and then passed to the helper for local display.
            if (!string.IsNullOrWhiteSpace(fechaHora) && (
                    DateTime.TryParse(fechaHora!, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal | DateTimeStyles.AllowInnerWhite | DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite, out var dt)
                    || DateTime.TryParse(fechaHora!, CultureInfo.CurrentCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal | DateTimeStyles.AllowInnerWhite | DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite, out dt)))
            {
                return Helpers.ArgentinaTimeHelper.ToArgentinaTime(dt);
            }

            // Falls back to the receipt's compact date, for example "20240115" becomes 15/01/2024
            // 00:00, with no time-zone conversion.
            if (!string.IsNullOrWhiteSpace(fechaEmisionCbte) &&
                DateTime.TryParseExact(fechaEmisionCbte!, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var fechaEmision))
            {
                return fechaEmision; // solo fecha, hora = 00:00
            }

            return DateTime.MinValue;
        }

        private static string FormatearNumero(int? ptoVta, long? nroCbte)
        {
            var pv = ptoVta ?? 0;
            var nro = nroCbte ?? 0;
            // Missing parts become zero, so two nulls give "0000-00000000".
            return $"{pv:D4}-{nro:D8}";
        }

        private static int? ConvertNullableInt(long? value)
            => value == null ? null : checked((int)value.Value);

        private static int ConvertInt(long value)
            => checked((int)value);
    }

    // ── Modelo interno: lee el resultado del SQL compuesto ──────────────────────
    internal sealed class FacturaNotaRow
    {
        public long VentaId { get; set; }
        public string? FechaHora { get; set; }
        public string? NumeroInterno { get; set; }
        public decimal? VentaTotalFinal { get; set; }
        public decimal SaldoFavor { get; set; }
        public long? PtoVta { get; set; }
        public long? NroCbte { get; set; }
        public long? TipoCbte { get; set; }
        public string? NombreReceptor { get; set; }
        public decimal? TotalCbte { get; set; }
        public string? MonedaId { get; set; }
        public decimal MonedaCotizacion { get; set; }
        public string? Resultado { get; set; }
        public string? FechaEmisionCbte { get; set; }
        public long? DocNroReceptor { get; set; }
        public long NotasEmitidas { get; set; }
        public long EsFiscalFlag { get; set; }
    }

    // ── Modelo interno para leer PRAGMA table_info ──────────────────────────────
    internal sealed class SqliteTableInfoRow
    {
        public string? Name { get; set; }
    }

    // ── Modelo interno para el filtro de modo fiscal ────────────────────────────
    internal sealed class ModoFiscalFiltro
    {
        public ModoFiscalFiltro(string nombre, bool? esFiscal)
        {
            // A null name throws at construction, so ToString never returns null. A null EsFiscal
            // is allowed as a third option.
            Nombre = nombre ?? throw new ArgumentNullException(nameof(nombre));
            EsFiscal = esFiscal;
        }

        public string Nombre { get; }
        public bool?  EsFiscal { get; }

        public override string ToString() => Nombre;
    }
}
