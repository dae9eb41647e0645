/*
 * Loads stock metadata, meaning price lists and filter options, with both loads running at once.
 * Each new call cancels the previous run, logs a warning if the run is slow, and clears the shared
 * loading state only while no newer run has replaced it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using sistemaStock.Helpers;

namespace sistemaStock.Ventanas
{
    /// <summary>
    /// Carga de metadatos de Stock: listas de precios y opciones de filtro.
    /// </summary>
    public partial class VerStock : UserControl
    {
        // =====================================================================
        // ✅ METADATOS
        // =====================================================================

        private async Task LoadStockMetadataAsync()
        {
            _metadataLoading = true;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // Stops and disposes any earlier run so only the newest load continues; errors
                // from this cleanup are ignored.
                _metadataCts?.Cancel();
                _metadataCts?.Dispose();
            }
            catch
            {
            }

            // A local reference lets the finally block tell whether a later call has since
            // replaced this source.
            var metadataCts = new CancellationTokenSource();
            _metadataCts = metadataCts;
            CancellationToken ct = metadataCts.Token;

            try
            {
                // Both loads share one token. A cancellation or failure in either one is swallowed
                // below.
                await Task.WhenAll(CargarListasPreciosAsync(ct), CargarFiltrosStockAsync(ct));
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
            }
            finally
            {
                // The timing covers cancelled and failed runs too.
                if (sw.ElapsedMilliseconds >= SlowStockLoadWarningMs)
                {
                    AppLog.Advertencia("Stock", "MetadatosStockLentos",
                        "La carga de metadatos de Stock demoró más de lo esperado.",
                        resultado: "LENTO",
                        duracionMs: sw.ElapsedMilliseconds,
                        extra: BuildStockBackgroundLogExtra("Metadata"));
                }

                // An older run that finishes late leaves a newer run's source and loading flag
                // untouched.
                if (ReferenceEquals(_metadataCts, metadataCts))
                {
                    _metadataCts = null;
                    _metadataLoading = false;
                }

                metadataCts.Dispose();
            }
        }
    }
}
