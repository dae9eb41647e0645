/*
 * Handles three history actions for a sale inside the Informes control: opening its detail window,
 * re-binding a linked history query, and retrying a pending ARCA voucher. The detail and retry
 * actions run inside a DocumentOriginScope opened for the selected item, and the query resolver
 * checks that scope's context before it does anything. To show the detail, the code loads the
 * sale, fetches the related data concurrently, builds a view model and opens a modal window, then
 * reloads the history if a remito was generated. The retry passes through a chain of checks and
 * offers, any of which can end the flow, before it reprocesses the voucher.
 */
using sistemaStock.Helpers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using MessageBox = sistemaStock.Helpers.CustomMessageBox;
using Remito = sistemaStock.Models.Remito;
using Cliente = sistemaStock.Models.Cliente;
using System.Threading.Tasks;
using System.Threading;
using System.Globalization;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Ventanas
{
    public partial class Informes : UserControl, INotifyPropertyChanged
    {
        private async Task MostrarVentaDetalleAsync(VentaHistorialItem item, Stopwatch? stopwatch = null)
        {
            using (DocumentOriginScope.Use(item))
            {
                // A stopwatch passed in by the caller is kept, so the logged timings cover the
                // whole path from the click to the first render.
                stopwatch ??= Stopwatch.StartNew();

                try
                {
                    var (venta, items) = await _dbHelper.GetVentaCompletaAsync(item.VentaId);
                    LogHistorialTiming("HistorialVerDetalleTrace", "Venta e items cargados desde base de datos.", stopwatch, item, "VentaDetalle", null, new Dictionary<string, string?>
                    {
                        ["Stage"] = "LoadVentaCompleta",
                        ["Items"] = items?.Count.ToString()
                    });

                    // A missing sale only shows a warning, and no window opens.
                    if (venta == null)
                    {
                        MessageBox.Show("No se encontró la venta seleccionada en la base de datos.", "Historial", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return;
                    }

                    // These three tasks start before the client lookup is awaited, so their
                    // queries overlap. When remitos can't be viewed, an already completed empty
                    // list stands in, so the later code has no branch for it.
                    Task<FacturaAfip> facturaTask = _dbHelper.GetFacturaAfipByVentaIdAsync(item.VentaId);
                    Task<(IReadOnlyList<PointCheckoutDbRow>, string)> pagosPointTask = VentaDetalleViewModel.ConsultarPagosPointAsync(_dbHelper, venta);
                    Task<List<Remito>> remitosTask = PuedeVerRemitos ? CargarRemitosAsociadosAsync(item.VentaId) : Task.FromResult(new List<Remito>());

                    Cliente? cliente = await BuscarClienteRelacionadoAsync(venta);
                    FacturaAfip? factura = await facturaTask;
                    List<Remito> remitos = await remitosTask;
                    var pagosPoint = await pagosPointTask;

                    // This check runs after every load has finished and before any result is used.
                    // If it throws, the catch below shows the error to the user.
                    DocumentOriginScope.ThrowIfInvalid();
                    LogHistorialTiming("HistorialVerDetalleTrace", "Datos relacionados de la venta cargados.", stopwatch, item, "VentaDetalle", null, new Dictionary<string, string?>
                    {
                        ["Stage"] = "LoadRelatedData",
                        ["ClienteEncontrado"] = cliente != null ? "SI" : "NO",
                        ["FacturaEncontrada"] = factura != null ? "SI" : "NO",
                        ["RemitosAsociados"] = remitos.Count.ToString(CultureInfo.InvariantCulture)
                    });

                    // Null items become an empty list before the view model is built. The log
                    // above records a null count in that case.
                    items ??= new List<VentaItem>();

                    // The value for puedeVerRemito is fixed at false, while PuedeVerRemitos is
                    // passed through unchanged. The Point payment tuple is split into its list and
                    // its string.
                    VentaDetalleViewModel ventaDetalleViewModel = VentaDetalleViewModel.Create(venta, items, factura, item, cliente, remitos, PuedeVerRemitos, puedeVerRemito: false, pagosPoint.Item1, pagosPoint.Item2);
                    DocumentOriginScope.Stamp(ventaDetalleViewModel.NotasFiltro);
                    DocumentOriginScope.Stamp(ventaDetalleViewModel.RemitosFiltro);
                    LogHistorialTiming("HistorialVerDetalleTrace", "ViewModel del detalle construido.", stopwatch, item, "VentaDetalle", null, new Dictionary<string, string?>
                    {
                        ["Stage"] = "BuildViewModel"
                    });

                    VentaDetalleWindow ventaDetalleWindow = new VentaDetalleWindow(ventaDetalleViewModel)
                    {
                        Owner = Window.GetWindow(this)
                    };
                    // Render tracking is registered before ShowDialog because that call blocks
                    // until the window closes.
                    TrackWindowFirstRender(ventaDetalleWindow, stopwatch, item, "HistorialVerDetalleTrace", "VentaDetalle", null, new Dictionary<string, string?>
                    {
                        ["Stage"] = "WindowFirstRender"
                    });
                    ventaDetalleWindow.ShowDialog();

                    // The history is reloaded only when the window reports a generated remito, so
                    // the new remito appears in the list.
                    if (ventaDetalleWindow.RemitoGenerado)
                    {
                        await BuscarHistorialAsync(null);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure while loading or showing the window, including a scope check,
                    // ends here as a message and is not rethrown.
                    MessageBox.Show("No fue posible abrir el detalle de la venta: " + ex.Message, "Historial", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Returns a copy of the query with TransitionFrom and OriginReference cleared. When the
        /// filter holds linked ids, those ids are re-bound through the linked filter registered for
        /// the transition.
        /// </summary>
        private static async Task<HistorialQuery> ResolverConsultaVinculadaAsync(IDatabaseHelper db, CancellationToken token, HistorialQuery query)
        {
            // A transition that does not belong to the current context stops the resolution with
            // an exception.
            if (!DocumentOriginScope.IsCurrentContext(query.TransitionFrom))
            {
                throw new DocumentOriginChangedException();
            }

            HistorialFilter filter = query.Filter;
            // With no sale, origin sale or origin remito id, there is nothing to re-bind.
            if (!filter.VentaId.HasValue && !filter.VentaOrigenId.HasValue && !filter.RemitoOrigenId.HasValue)
            {
                return query with { OriginReference = null, TransitionFrom = null };
            }

            // A fresh object is attached to the captured scope after db is observed. If SameSource
            // matches it to the transition, the ids are kept as they are.
            using (DocumentOriginScope scope = DocumentOriginScope.Capture())
            {
                DocumentOriginScope.Observe(db);
                object source = new object();
                scope.Attach(source);
                if (DocumentOriginScope.SameSource(query.TransitionFrom, source))
                {
                    return query with { OriginReference = null, TransitionFrom = null };
                }

                // A transition with no registered linked filter is treated as a changed origin.
                if (!LinkedFilters.TryGetValue(query.TransitionFrom, out LinkedHistoryFilter? value))
                {
                    throw new DocumentOriginChangedException();
                }

                // The three ids are re-bound one after another, each with its table name and the
                // matching value from the linked filter.
                var rebind = new HistorialRebindScope { db = db, token = token };
                return query with
                {
                    TransitionFrom = null,
                    OriginReference = null,
                    Filter = filter with
                    {
                        VentaId = await rebind.RebindIdAsync("Ventas", filter.VentaId, value.Sale),
                        VentaOrigenId = await rebind.RebindIdAsync("Ventas", filter.VentaOrigenId, value.OriginSale),
                        RemitoOrigenId = await rebind.RebindIdAsync("Remitos", filter.RemitoOrigenId, value.Remito)
                    }
                };
            }
        }

        private async Task ReintentarAfipAsync(VentaHistorialItem item)
        {
            // When reprocessing is unavailable, the method returns silently, before any scope is
            // opened.
            if (!ReprocesoAfipDisponible)
            {
                return;
            }

            using (DocumentOriginScope.Use(item))
            {
                if (_afipQueueService == null || item?.AfipPendienteId.HasValue != true)
                {
                    return;
                }

                // When there is no hybrid runtime, the connection state counts as disconnected.
                // Any returned text blocks the retry.
                string? text = GetAfipReprocessLocalHistoryWarning(item, CloudOfflineHybridDatabaseHelper.GetRuntime(_dbHelper)?.IsConnected ?? false);
                if (text != null)
                {
                    MessageBox.Show(text, "Reprocesamiento no iniciado", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }

                // Each offer returns true when it has handled the item itself, and that ends the
                // retry.
                if (await ResolverConflictoNumeroAjenoAsync(item))
                {
                    return;
                }

                if (await OfrecerEmitirConFechaDeHoyAsync(item))
                {
                    return;
                }

                if (await OfrecerCorregirReceptorAsync(item))
                {
                    return;
                }

                if (await _afipQueueService.RequiereVerificacionAsync(item.AfipPendienteId!.Value))
                {
                    // If the number is confirmed not to exist, a new number is offered instead of
                    // a retry.
                    if (await _afipQueueService.NumeroInexistenteConfirmadoAsync(item.AfipPendienteId!.Value))
                    {
                        await OfrecerEmitirConNumeroNuevoAsync(item);
                        return;
                    }

                    if (!ConfirmarVerificacionFiscal(item))
                    {
                        return;
                    }
                }
                else if (!ConfirmarReintentoFiscal(item))
                {
                    return;
                }

                // This flag moves the refresh and the new-number offer outside the try, so a
                // failure in them is not reported as a reprocessing failure.
                bool numeroInexistente = false;
                try
                {
                    await _afipQueueService.ReprocessAsync(item.AfipPendienteId!.Value);
                    // The attempt time is stamped only after ReprocessAsync returns without
                    // throwing.
                    item.UltimoIntentoPendiente = DateTime.UtcNow;
                    await BuscarHistorialAsync(null);
                }
                catch (AfipPendienteNumeroInexistenteException)
                {
                    numeroInexistente = true;
                }
                catch (AfipPendienteRevisionRequeridaException ex)
                {
                    MessageBox.Show(ex.Message, "Revisión de comprobante ARCA", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                catch (Exception exception)
                {
                    // Other failures are shown with an automatic report attempt, and the history
                    // is not reloaded.
                    ErrorReportHelper.ShowError(exception, "No se pudo completar el reprocesamiento del comprobante. Verificá su estado antes de repetir la acción.", "Comprobante pendiente", attemptAutomaticReport: true);
                }

                if (numeroInexistente)
                {
                    await BuscarHistorialAsync(null);
                    await OfrecerEmitirConNumeroNuevoAsync(item);
                }
            }
        }
    }
}
