/*
 * Data shapes for summarising credit and debit notes against the cash register. They hold ARS
 * amounts split into fiscal and non-fiscal, their VAT, a cost-of-goods delta, breakdowns by
 * payment method and currency, and a per-day amount. NotasCajaResumen derives every total from its
 * stored amounts and rounds each one to two decimals, with halves going away from zero.
 */
using System;
using System.Collections.Generic;

namespace sistemaStock.Models;

public sealed class MetodoPagoImpactoCaja
{
    public string MetodoPago { get; set; } = string.Empty;
    public decimal TotalDelta { get; set; }
    public int CantidadMovimientos { get; set; }
}

public sealed class MonedaImpactoCaja
{
    public string Moneda { get; set; } = string.Empty;
    public decimal TotalDelta { get; set; }
}

public sealed record NotasCajaResumen(
    decimal CreditoFiscalArs,
    decimal CreditoNoFiscalArs,
    decimal DebitoFiscalArs,
    decimal DebitoNoFiscalArs)
{
    public decimal CreditoIvaFiscalArs { get; init; }

    public decimal CreditoIvaNoFiscalArs { get; init; }

    public decimal DebitoIvaFiscalArs { get; init; }

    public decimal DebitoIvaNoFiscalArs { get; init; }

    public decimal CostoMercaderiaDeltaArs { get; init; }

    public IReadOnlyList<MetodoPagoImpactoCaja> ImpactosPorMetodoPago { get; init; } = Array.Empty<MetodoPagoImpactoCaja>();

    public IReadOnlyList<MonedaImpactoCaja> ImpactosPorMoneda { get; init; } = Array.Empty<MonedaImpactoCaja>();

    /// <summary>
    /// Halves round up in size, so an unrounded sum of 10.005 gives 10.01.
    /// </summary>
    public decimal TotalCreditos => Math.Round(CreditoFiscalArs + CreditoNoFiscalArs, 2, MidpointRounding.AwayFromZero);

    public decimal TotalDebitos => Math.Round(DebitoFiscalArs + DebitoNoFiscalArs, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Built from the already-rounded totals: debits 150.00 and credits 100.00 give 50.00, and more
    /// credit than debit gives a negative impact.
    /// </summary>
    public decimal ImpactoNeto => Math.Round(TotalDebitos - TotalCreditos, 2, MidpointRounding.AwayFromZero);

    public decimal ImpactoImpuestosNoFiscales => Math.Round(DebitoIvaNoFiscalArs - CreditoIvaNoFiscalArs, 2, MidpointRounding.AwayFromZero);

    public decimal ImpactoImpuestosFiscales => Math.Round(DebitoIvaFiscalArs - CreditoIvaFiscalArs, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// True only when at least one of the four positional amounts is positive, so all-zero or
    /// negative amounts count as no notes.
    /// </summary>
    public bool TieneNotas => CreditoFiscalArs > 0m || CreditoNoFiscalArs > 0m || DebitoFiscalArs > 0m || DebitoNoFiscalArs > 0m;
}

public sealed class NotasDiaResumen
{
    public DateTime Fecha { get; set; }
    public decimal ImporteArs { get; set; }
}
