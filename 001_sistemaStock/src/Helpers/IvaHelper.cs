using System;
using System.Collections.Generic;
using System.Linq;
using sistemaStock.Models;

namespace sistemaStock.Helpers;

public static class IvaHelper
{
    /// <summary>
    /// Calcula el IVA detallado por alícuota de las líneas facturables, aplicando
    /// el descuento y el recargo globales.
    /// </summary>
    public static List<IvaBreakdown> CalcularDesgloseIva(
        IEnumerable<VentaItem> items,
        decimal descuentoGlobal,
        decimal recargoGlobal = 0m,
        Func<VentaItem, bool>? esDescuento = null)
    {
        if (items == null)
            throw new ArgumentNullException(nameof(items));

        // Sin gestión fiscal no se desglosa nada.
        if (!BusinessRegion.FiscalEnabled)
            return new List<IvaBreakdown>();

        esDescuento ??= it => string.Equals(it.Descripcion, "Descuento", StringComparison.OrdinalIgnoreCase);

        // Discount lines are excluded so they don't form their own rate; the global discount
        // covers them instead.
        var lineasFacturables = items.Where(it => !esDescuento(it)).ToList();

        if (!lineasFacturables.Any())
            return new List<IvaBreakdown>();

        // Negative discounts or surcharges are treated as zero, never as their opposite.
        var descuento = Math.Max(0m, descuentoGlobal);
        var recargo = Math.Max(0m, recargoGlobal);

        // Rates of 0 (exempt) are dropped from the result, so only taxed rates appear.
        return IvaCalculationHelper.Calcular(
                lineasFacturables.Select(it => new IvaCalculationHelper.LineaInput(it.Cantidad, it.PrecioVenta, it.AlicuotaIva)).ToList(),
                descuento,
                recargo).TotalesPorAlicuota
            .Where(t => t.Alicuota > 0m)
            .Select(t => new IvaBreakdown(t.Alicuota, t.BaseNeta, t.Iva))
            .ToList();
    }

    /// <summary>
    /// Adapta bases e importes ya calculados en moneda base al ticket de una venta
    /// cobrada en otra moneda, al tipo de cambio indicado.
    /// </summary>
    public static List<IvaBreakdown> AjustarDesgloseMoneda(IEnumerable<IvaBreakdown>? desglose, string moneda, decimal tasa)
    {
        if (desglose == null)
            return new List<IvaBreakdown>();

        var filas = desglose.ToList();

        if (!filas.Any())
            return new List<IvaBreakdown>();

        // Only USD sales are converted; any other currency, or a rate of zero or below, returns
        // the rows unchanged as new copies.
        if (!string.Equals(moneda, "USD", StringComparison.OrdinalIgnoreCase) || tasa <= 0m)
        {
            return filas
                .Select(d => new IvaBreakdown(d.Alicuota, d.BaseImponible, d.Importe))
                .ToList();
        }

        // Base and tax are each converted and rounded to 2 decimals separately, so their sum may
        // differ by a cent from converting the total.
        return filas
            .Select(d => new IvaBreakdown(
                d.Alicuota,
                CurrencyHelper.ConvertAmount(d.BaseImponible, moneda, tasa, 2),
                CurrencyHelper.ConvertAmount(d.Importe, moneda, tasa, 2)))
            .ToList();
    }

    /// <summary>
    /// Indica si corresponde mostrar el IVA escalonado: el emisor es Responsable Inscripto
    /// y el receptor es Responsable Inscripto o Monotributo.
    /// </summary>
    public static bool DebeMostrarIvaEscalonado(
        string? condicionEmisor,
        int condicionReceptorCodigo,
        string? condicionReceptorDescripcion)
    {
        if (!BusinessRegion.FiscalEnabled)
            return false;

        var emisorRi = EsResponsableInscripto(condicionEmisor);

        // Code 1 or a description containing both "RESPONSABLE" and "INSCRIP" counts as
        // Responsable Inscripto.
        var receptorRi = condicionReceptorCodigo == 1
            || EsResponsableInscripto(condicionReceptorDescripcion);

        // Code 6 or a description containing "MONOTRIB" counts as Monotributo.
        var receptorMono = condicionReceptorCodigo == 6
            || EsMonotributo(condicionReceptorDescripcion);

        return emisorRi && (receptorRi || receptorMono);
    }

    /// <summary>
    /// Normaliza el texto de la condición frente al IVA del emisor.
    /// </summary>
    public static string NormalizarCondicionIvaEmisor(string? condicion)
    {
        if (string.IsNullOrWhiteSpace(condicion))
            return string.Empty;

        var c = condicion.Trim();

        if (EsResponsableInscripto(c))
            return "IVA Responsable Inscripto";

        if (EsMonotributo(c))
            return "Monotributo";

        // Texts matching no known condition are returned trimmed but otherwise unchanged.
        if (c.Contains("EXENTO", StringComparison.OrdinalIgnoreCase))
            return "Exento";

        return c;
    }

    private static bool EsResponsableInscripto(string? condicion)
    {
        if (string.IsNullOrWhiteSpace(condicion))
            return false;

        var u = condicion.Trim().ToUpperInvariant();

        // Matching is by substring, so "INSCRIP" accepts both "Inscripto" and "Inscripción".
        return u.Contains("RESPONSABLE") && u.Contains("INSCRIP");
    }

    private static bool EsMonotributo(string? condicion)
    {
        if (string.IsNullOrWhiteSpace(condicion))
            return false;

        return condicion.Trim().ToUpperInvariant().Contains("MONOTRIB");
    }

    public sealed record IvaBreakdown(decimal Alicuota, decimal BaseImponible, decimal Importe);
}
