/*
 * Derives a cash breakdown from a ReporteCajaDto and picks out collections taken by other payment
 * methods. Cash collections and manual cash entries are summed from the DTO. Outflows are not
 * summed at all but inferred as the amount that closes the gap to the expected cash.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using sistemaStock.Models;

namespace sistemaStock.Helpers;

internal sealed record CajaEfectivoCascada(
    decimal Apertura,
    decimal CobrosEfectivo,
    decimal OtrasEntradas,
    decimal Salidas,
    decimal Esperado,
    decimal Contado,
    decimal Diferencia)
{
    public decimal Entradas => CobrosEfectivo + OtrasEntradas;
}

internal static class ReporteCajaEfectivo
{
    public static CajaEfectivoCascada Calcular(ReporteCajaDto dto)
    {
        ArgumentNullException.ThrowIfNull(dto);
        var cobrosEfectivo = dto.TotalesPorMetodoPago
            .Where(m => EsEfectivo(m.MetodoPago))
            .Sum(m => m.Total);

        // A movement with a blank method counts as physical cash, as does one marked Efectivo.
        var otrasEntradas = dto.MovimientosCaja
            .Where(m => EsMetodoCajaFisica(m.Metodo) && EsEntradaDeEfectivo(m.Tipo))
            .Sum(m => m.MontoArs);

        // Example: openings 1000, cash collections 500 and other entries 200 with 1400 expected
        // give outflows of 300. The result is rounded to cents, with midpoints rounded away from
        // zero.
        var salidas = Redondear(
            dto.TotalAperturas + cobrosEfectivo + otrasEntradas - dto.CajaEsperada);

        return new CajaEfectivoCascada(
            dto.TotalAperturas,
            cobrosEfectivo,
            otrasEntradas,
            salidas,
            dto.CajaEsperada,
            dto.CajaContada,
            dto.DiferenciaCaja);
    }

    public static IReadOnlyList<MetodoPagoTotal> OtrosCobros(ReporteCajaDto dto)
    {
        ArgumentNullException.ThrowIfNull(dto);
        // Keeps non-cash methods with a nonzero total, so negative totals stay in. Blank methods,
        // Cuenta Corriente, Saldo a Favor and Desconocido are dropped.
        return dto.TotalesPorMetodoPago
            .Where(m => !EsEfectivo(m.MetodoPago)
                        && EsCobroReal(m.MetodoPago)
                        && m.Total != 0)
            .ToList();
    }

    private static bool EsEfectivo(string? metodo) =>
        string.Equals(metodo?.Trim(), "Efectivo", StringComparison.OrdinalIgnoreCase);

    private static bool EsMetodoCajaFisica(string? metodo) =>
        string.IsNullOrWhiteSpace(metodo) || EsEfectivo(metodo);

    private static bool EsCobroReal(string? metodo) =>
        !string.IsNullOrWhiteSpace(metodo)
        && !string.Equals(metodo.Trim(), "Cuenta Corriente",
            StringComparison.OrdinalIgnoreCase)
        && !string.Equals(metodo.Trim(), "Saldo a Favor",
            StringComparison.OrdinalIgnoreCase)
        && !string.Equals(metodo.Trim(), "Desconocido",
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Unlike the method checks, movement types must match exactly, so case and spaces matter.
    /// </summary>
    private static bool EsEntradaDeEfectivo(string tipo) =>
        tipo == "IngresoManual"
        || tipo == "Aporte"
        || tipo == "AjusteCaja";

    private static decimal Redondear(decimal valor) =>
        Math.Round(valor, 2, MidpointRounding.AwayFromZero);
}
