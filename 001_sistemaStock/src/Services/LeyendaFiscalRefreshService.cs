/*
 * Runs a background loop for businesses with fiscal invoicing enabled. It waits an initial delay,
 * asks LeyendaFiscalCatalogoHelper to refresh the catalog from its API, and repeats after each
 * interval until the host signals stop. Cancellation during either wait ends the loop quietly.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using sistemaStock.Helpers;

namespace sistemaStock.Services;

/// <summary>
/// Mantiene actualizado el catálogo de leyendas fiscales, refrescándolo periódicamente mientras
/// siga el mismo proceso.
/// </summary>
public sealed class LeyendaFiscalRefreshService : BackgroundService
{
    /// <summary>
    /// By default the first refresh runs two minutes after start and then every twelve hours; the
    /// internal constructor accepts other timings.
    /// </summary>
    private static readonly TimeSpan EsperaInicial = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan Intervalo = TimeSpan.FromHours(12);

    private readonly TimeSpan _esperaInicial;
    private readonly TimeSpan _intervalo;

    public LeyendaFiscalRefreshService()
        : this(EsperaInicial, Intervalo)
    {
    }

    internal LeyendaFiscalRefreshService(TimeSpan esperaInicial, TimeSpan intervalo)
    {
        _esperaInicial = esperaInicial;
        _intervalo = intervalo;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Checked once at start; if it is off, the service ends immediately and never checks
        // again.
        if (!BusinessRegion.FiscalEnabled)
        {
            // El catálogo de leyendas fiscales sólo aplica a facturación electrónica AFIP (Argentina).
            AppLog.Advertencia(
                "AFIP",
                "LeyendasFiscales",
                "No se actualiza el catálogo de leyendas fiscales: el negocio no factura electrónicamente en Argentina.",
                resultado: "OMITIDO");
            return;
        }

        try
        {
            await Task.Delay(_esperaInicial, stoppingToken).ConfigureAwait(false);
        }
        catch (TaskCanceledException)
        {
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            // Checked again on each cycle, so turning it off later skips refreshes while the loop
            // keeps running.
            if (BusinessRegion.FiscalEnabled)
            {
                await LeyendaFiscalCatalogoHelper.IntentarActualizarDesdeApiAsync(stoppingToken).ConfigureAwait(false);
            }

            try
            {
                await Task.Delay(_intervalo, stoppingToken).ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
                break;
            }
        }
    }
}
