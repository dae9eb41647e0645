using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Ventanas;

/// <summary>Orquesta la consulta read-only compartida de una venta ya emitida.
/// No crea anticipos, no decide kioskos y no emite ni reconcilia fiscalmente.
/// La composición pura permite verificar la reconstrucción sin abrir SQL ni ventanas.</summary>
internal static class VentaDetalleConsulta
{
    internal static async Task<bool> MostrarAsync(
        IDatabaseHelper db, long ventaId, Window? owner,
        Cliente? clienteRelacionado = null, CancellationToken cancellationToken = default)
    {
        if (db == null) throw new ArgumentNullException(nameof(db));
        if (ventaId <= 0) return false;

        // A sale id of zero or less returns false before any query. A missing sale shows an
        // information message and also returns false, so true always means the window was shown.
        var (venta, items) = await db.GetVentaCompletaAsync(ventaId, cancellationToken);
        if (venta == null)
        {
            CustomMessageBox.Show(
                "No se encontró la venta asociada a este movimiento. Puede pertenecer a otra sucursal o haber sido eliminada.",
                "Cuenta corriente",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        var factura = await db.GetFacturaAfipByVentaIdAsync(ventaId, cancellationToken);
        var (pagos, pagosError) = await VentaDetalleViewModel.ConsultarPagosPointAsync(db, venta, cancellationToken);
        // Checked after the payment query so that a cancellation raised during it stops the flow
        // before any window is built.
        cancellationToken.ThrowIfCancellationRequested();
        Informes.VentaHistorialItem historial;
        try
        {
            historial = ConstruirHistorial(venta, items, factura);
        }
        catch (InvalidOperationException ex)
        {
            CustomMessageBox.Show(ex.Message, "Cotización histórica",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        // Null items become an empty list so the view model always gets a list.
        var detalle = VentaDetalleViewModel.Create(
            venta, items ?? new List<VentaItem>(), factura, historial, clienteRelacionado,
            traducirComprobanteAnticipo: false, showZeroPrice: true,
            pagosPoint: pagos, pagosPointError: pagosError);
        // Stamped before the window is created, so the notes filter is set when the view first
        // reads it.
        DocumentOriginScope.Stamp(detalle.NotasFiltro);
        var window = new VentaDetalleWindow(detalle) { Owner = owner ?? Application.Current?.MainWindow };
        window.ShowDialog();
        return true;
    }

    /// <summary>Reconstruye la vista completa con la SNAPSHOT histórica de la venta:
    /// tasa efectiva, totales en pesos y cabecera se derivan de la venta y su fiscal,
    /// nunca de la cotización actual. Pura y determinista.</summary>
    internal static Informes.VentaHistorialItem ConstruirHistorial(
        Venta venta, IReadOnlyList<VentaItem>? items, FacturaAfip? factura = null)
    {
        var totalMoneda = venta.TotalFinal;
        decimal cotizacion,
                totalPesos;
        if (SaleAmountsHelper.IsUsd(venta.MonedaId))
        {
            // La tasa autoritativa viene de la propia venta, corroborada por su
            // snapshot fiscal. NUNCA ObtenerCotizacionAsync ni UsdSaleRate, que
            // devuelven la del día que se abre el detalle.
            var tasa = CotizacionHistoricaDocumento.TryResolver(
                venta.MonedaId,
                venta.MonedaCotizacion,
                SaleAmountsHelper.IsUsd(factura?.MonedaId) ? factura?.MonedaCotizacion ?? 0m : 0m);
            // No valid historical rate means the view is refused; the caller turns this exception
            // into a warning and returns false.
            if (!tasa.HasValue)
                throw new InvalidOperationException(
                    CotizacionHistoricaDocumento.MensajeSinCotizacion
                    + " " + CotizacionHistoricaDocumento.Describir(venta.NumeroInterno, venta.FechaHora)
                    + ".");
            cotizacion = tasa.Value;
        }
        else
        {
            // Dólar blue o USD de informe: la cuenta pasa a pesos y el detalle no puede
            // dejar totalPesos = 0 y ocultar esa conversión.
            cotizacion = venta.MonedaCotizacion > 0 ? venta.MonedaCotizacion : 1m;
        }
        // ARS and PES totals are already in pesos and pass through unrounded. Any other currency
        // is multiplied by the rate and rounded to two decimals away from zero, e.g. 123.455 USD
        // at 1000 gives 123455.00, and 0.005 at 1 gives 0.01.
        totalPesos = string.Equals(venta.MonedaId, "ARS", StringComparison.OrdinalIgnoreCase)
                     || string.Equals(venta.MonedaId, "PES", StringComparison.OrdinalIgnoreCase)
            ? totalMoneda
            : Math.Round(totalMoneda * cotizacion, 2, MidpointRounding.AwayFromZero);
        return new Informes.VentaHistorialItem
        {
            VentaId = venta.Id,
            IdentitySucursalId = venta.SucursalId,
            NumeroInterno = string.IsNullOrWhiteSpace(venta.NumeroInterno) ? "Venta" : venta.NumeroInterno,
            NumeroFiscal = null,
            TipoCbteAfip = venta.TipoCbte,
            TotalMoneda = totalMoneda,
            TotalPesos = totalPesos,
            MonedaVenta = venta.MonedaId,
            Cotizacion = cotizacion,
            FechaHora = venta.FechaHora.ToString("dd/MM/yyyy HH:mm"),
            FechaOrden = venta.FechaHora,
            MetodoPago = venta.MetodoPago,
            RazonSocialReceptor = sistemaStock.Helpers.ClienteNombreHelper.NormalizarNombrePersistido(
                venta.RazonSocialReceptor, venta.MetodoPago, venta.ClienteId, venta.NroDocReceptor),
            NroDocReceptor = venta.NroDocReceptor,
            VendedorNombre = venta.VendedorNombre,
            VendedorRol = venta.VendedorRol,
            EsPresupuesto = false,
            EsRemito = false
        };
    }
}

/// <summary>Reglas puras de cotización a la que vivió cada operación.
/// Sin SQL, sin ventanas ni red.</summary>
internal static class CotizacionHistoricaDocumento
{
    internal const string MensajeSinCotizacion =
        "Esta operación en dólares no tiene cotización histórica guardada. " +
        "No se reconstruye con la cotización actual ni con 1; revisá la venta con soporte.";

    /// <summary>Tasa del documento, o null si no hay una cotización histórica válida.</summary>
    internal static decimal? TryResolver(
        string? monedaId, decimal cotizacionVenta, decimal cotizacionFiscal = 0m)
    {
        try
        {
            // Any InvalidOperationException from the rate helper is treated as "no rate" and
            // becomes null; other exceptions propagate.
            return SaleAmountsHelper.HistoricalRate(monedaId, cotizacionVenta, cotizacionFiscal);
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>Tasas por fila en un <b>único pase</b>, de la venta misma.
    /// Indexada con el mismo orden que «ventas»; las filas sin cotización
    /// se listan en <paramref name="sinCotizacion"/>.</summary>
    internal static decimal[] ResolverTasasDelReporte(IReadOnlyList<VentaItem> ventas, out List<string> sinCotizacion)
    {
        var tasas = new decimal[ventas.Count];
        sinCotizacion = new List<string>();
        for (int i = 0; i < ventas.Count; i++)
        {
            var v = ventas[i];
            // Report rows pass no fiscal rate, so only the rate stored on the sale counts. Rows
            // without a rate keep 0 in their slot and are listed instead; callers must check the
            // list before using the array.
            var tasa = TryResolver(v.MonedaId, v.MonedaCotizacion);
            if (!tasa.HasValue)
                sinCotizacion.Add(Describir(v.NumeroInterno, v.FechaVenta));
            else
                tasas[i] = tasa.Value;
        }
        return tasas;
    }

    /// <summary>Mensaje para reportes y export: falta un dato emitido, jamás se
    /// sintetiza con la cotización actual ni con  <c>1</c> , que cambiaría el total en silencio.</summary>
    internal static string ConstruirMensajeRechazo(IReadOnlyList<string> comprobantes)
    {
        // At most ten documents are named; with 13, the list shows ten and ends with " y 3 más".
        var lista = string.Join(", ", comprobantes.Take(10));
        if (comprobantes.Count > 10) lista += $" y {comprobantes.Count - 10} más";
        return MensajeSinCotizacion + Environment.NewLine + Environment.NewLine +
               "Comprobantes afectados: " + lista + ". No se calcularon totales parciales.";
    }

    internal static string Describir(string? numeroInterno, DateTime fecha) =>
        string.IsNullOrWhiteSpace(numeroInterno)
            ? $"la venta del {fecha:dd/MM/yyyy}"
            : $"la venta {numeroInterno.Trim()} ({fecha:dd/MM/yyyy})";
}
