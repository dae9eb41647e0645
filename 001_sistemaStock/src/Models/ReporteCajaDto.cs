using System;
using System.Collections.Generic;
using sistemaStock.Helpers;

namespace sistemaStock.Models
{
    // ------------------------------------------------------------------ //
    // ReporteCajaDto.cs — DTO del resumen de turno de caja
    // ------------------------------------------------------------------ //

    /// <summary>
    /// Acumulador de impuestos en el resumen de turno: separa fiscal de no fiscal.
    /// </summary>
    public record ReporteCajaImpuestos(decimal TotalImpuestosNoFiscales,
                                       decimal TotalImpuestosFiscales)
    {
        /// <summary>
        /// The two parts are added without rounding, so the result keeps whatever decimals the
        /// inputs have.
        /// </summary>
        public decimal TotalImpuestos => TotalImpuestosNoFiscales + TotalImpuestosFiscales;
    }

    public class ReporteCajaDto
    {
        public DateTime FechaDesde { get; set; }
        public DateTime FechaHasta { get; set; }
        /// <summary>
        /// This is null when the report covers a date range rather than a single session.
        /// </summary>
        public long? CajaSesionId { get; set; }
        public string CajaSesionEstado { get; set; }
        public string UsuarioFiltro { get; set; } = string.Empty;

        public decimal TotalVentasBruto { get; set; }
        public decimal TotalDescuentos { get; set; }
        public decimal TotalRecargos { get; set; }
        public decimal TotalVentasNeto { get; set; }
        public int NumeroVentas { get; set; }
        /// <summary>
        /// A shift with no sales returns 0 instead of throwing DivideByZeroException. The quotient
        /// is not rounded, so 100 / 3 gives 33.333… to the full decimal precision.
        /// </summary>
        public decimal PromedioPorVenta => NumeroVentas == 0 ? 0 : TotalVentasNeto / NumeroVentas;

        // --- Separación fiscal/no fiscal de impuestos del turno ---
        public decimal TotalImpuestosNoFiscales { get; set; }
        public decimal TotalImpuestosFiscales { get; set; }
        /// <summary>
        /// This duplicates ReporteCajaImpuestos.TotalImpuestos; keep both sums built the same way.
        /// </summary>
        public decimal TotalImpuestos => TotalImpuestosNoFiscales + TotalImpuestosFiscales;

        // --- Ganancia Bruta Operativa del Turno ---
        // GananciaBruta = ventas neto - impuestos - CMV (informativa).
        public decimal CostoMercaderiaVendida { get; set; }
        /// <summary>
        /// TotalImpuestos adds the fiscal and non-fiscal amounts and is subtracted as a whole.
        /// Example: neto 1210.00, impuestos 210.00 and CMV 600.004 give 399.996, which rounds to
        /// 400.00. A midpoint such as 0.125 rounds up to 0.13, not to 0.12 as banker's rounding
        /// would.
        /// </summary>
        public decimal GananciaBruta =>
            Math.Round(TotalVentasNeto - TotalImpuestos - CostoMercaderiaVendida,
                       2, MidpointRounding.AwayFromZero);

        // --- Notas del turno (impactan la sesión, independiente del medio de cobro) ---
        public decimal TotalNotasCreditoFiscal { get; set; }
        public decimal TotalNotasCreditoNoFiscal { get; set; }
        public decimal TotalNotasDebitoFiscal { get; set; }
        public decimal TotalNotasDebitoNoFiscal { get; set; }
        public decimal TotalSaldoFavorAplicado { get; set; }
        public decimal TotalCobrado { get; set; }

        /// <summary>
        /// Each total is rounded after the fiscal and non-fiscal parts are added together, not
        /// before.
        /// </summary>
        public decimal TotalNotasCredito =>
            Math.Round(TotalNotasCreditoFiscal + TotalNotasCreditoNoFiscal, 2, MidpointRounding.AwayFromZero);
        public decimal TotalNotasDebito =>
            Math.Round(TotalNotasDebitoFiscal + TotalNotasDebitoNoFiscal, 2, MidpointRounding.AwayFromZero);
        /// <summary>
        /// Impacto neto del turno vía notas: ND - NC. Negativo = bajan los ingresos
        /// (más NC que ND).
        /// </summary>
        public decimal ImpactoNotas =>
            Math.Round(TotalNotasDebito - TotalNotasCredito, 2, MidpointRounding.AwayFromZero);
        /// <summary>
        /// Only positive totals count, so notes with negative or zero totals make this false.
        /// </summary>
        public bool TieneNotas => TotalNotasCredito > 0m || TotalNotasDebito > 0m;

        public decimal TotalIngresosManuales { get; set; }
        public decimal TotalAportes { get; set; }
        public decimal TotalRetiros { get; set; }
        public decimal TotalGastos { get; set; }
        public decimal TotalPagos { get; set; }
        public decimal TotalDesperdicios { get; set; }
        public decimal TotalAjustesCaja { get; set; }
        public decimal TotalAperturas { get; set; }

        public decimal CajaEsperada { get; set; }
        public decimal CajaContada { get; set; }
        /// <summary>
        /// These three values are set from outside; nothing here enforces DiferenciaCaja =
        /// CajaContada - CajaEsperada.
        /// </summary>
        public decimal DiferenciaCaja { get; set; }
        /// <summary>
        /// GananciaBruta is already rounded to 2 decimals before gastos, pagos and desperdicios are
        /// subtracted. Example: ganancia 1000.00, gastos 150, pagos 200, desperdicios 25.505 gives
        /// 624.495, which rounds to 624.50.
        /// </summary>
        public decimal ResultadoOperativo => Math.Round(GananciaBruta - TotalGastos - TotalPagos - TotalDesperdicios,
                                                        2, MidpointRounding.AwayFromZero);

        public List<MetodoPagoTotal> TotalesPorMetodoPago { get; set; } = new();
        public List<MonedaTotal> TotalesPorMoneda { get; set; } = new();
        public List<VentaResumenDto> Vendidos { get; set; } = new();
        /// <summary>Alias de Vendidos: misma lista, distinto nombre. Setea Vendidos.</summary>
        public List<VentaResumenDto> TopVendidos
        {
            // The getter returns the same list instance as Vendidos, so adding to TopVendidos also
            // adds to Vendidos.
            get => Vendidos;
            // Assigning null to TopVendidos stores a new empty list instead, so Vendidos is never
            // set to null through this alias; assigning Vendidos directly has no such guard.
            set => Vendidos = value ?? new List<VentaResumenDto>();
        }
        public List<CajaMovimientoResumen> MovimientosCaja { get; set; } = new();
        public List<CajaSesionResumen> SesionesCaja { get; set; } = new();
    }

    public class MetodoPagoTotal
    {
        public string MetodoPago { get; set; } = string.Empty;
        public decimal Total { get; set; }
        public int Cantidad { get; set; }
    }

    public class MonedaTotal
    {
        public string Moneda { get; set; } = string.Empty;
        public decimal Total { get; set; }
        public string TotalDisplay { get; set; } = string.Empty;
    }

    public class TalleTotal
    {
        public string Talle { get; set; } = string.Empty;
        public decimal Cantidad { get; set; }
    }

    public class ColorTotal
    {
        public string Color { get; set; } = string.Empty;
        public decimal Cantidad { get; set; }
    }

    /// <summary>
    /// Alícuota de IVA: código de alícuota, base imponible e importe.
    /// </summary>
    public record AlicIva(int Id, decimal BaseImp, decimal Importe);

    /// <summary>
    /// Período asociado para Notas de Crédito/Débito vinculadas por fechas
    /// en vez de por comprobante.
    /// </summary>
    public record NotaPeriodoAsociado(
        DateTime FechaDesde,
        DateTime FechaHasta);

    /// <summary>
    /// Comprobante asociado (NC/ND → factura original).
    ///
    /// Tipo, PtoVta y Nro siempre; Cuit, Fecha, TipoDocReceptor y DocNroReceptor opcionales.
    /// </summary>
    public record CbteAsoc(
        int Tipo,
        int PtoVta,
        long Nro,
        long? Cuit = null,
        DateTime? Fecha = null,
        int? TipoDocReceptor = null,
        long? DocNroReceptor = null);

    /// <summary>
    /// Tributo del comprobante: Id, descripción, base imponible, alícuota e importe.
    /// </summary>
    public record Tributo(
        short Id,
        string? Desc,
        decimal BaseImp,
        decimal Alic,
        decimal Importe);
}
