/*
 * Keeps database stock in step with the quantities of new items added to a note. Raising an item's
 * quantity reserves stock by subtracting it, lowering the quantity returns stock, and removing an
 * item or discarding the note returns everything still reserved. Each item's reservations are kept
 * in its _nuevosItemsTracking entry as a list of per-product amounts, and releases walk that list
 * newest first. Two flags control the handlers: _suspendirManejoCantidadNuevoItem mutes quantity
 * handling while code rolls a quantity back, and _reservasConfirmadas stops all stock changes once
 * set. The file also exposes the wizard's display texts, step and credit-modality selection
 * properties.
 */
using sistemaStock.Helpers;
using sistemaStock.Models;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;

namespace sistemaStock.Ventanas
{
    internal sealed partial class EmitirNotaViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Turns a quantity edit into a stock change. It reserves the increase or releases the
        /// decrease, and rolls the item's quantity back when the database change fails or is only
        /// partly done. It returns early for items with no tracking entry, and while handling is
        /// suspended or reservations are confirmed. Because it is async void, exceptions that
        /// escape it are not returned to the caller.
        /// </summary>
        private async void OnNuevoItemCantidadModificada(NotaNuevoItemViewModel item, decimal cantidadAnterior, decimal cantidadActual)
        {
            if (_suspendirManejoCantidadNuevoItem || _reservasConfirmadas)
            {
                return;
            }

            if (!_nuevosItemsTracking.TryGetValue(item, out NotaNuevoItemTracking tracking))
            {
                return;
            }

            // The delta is snapped to weight precision, and anything below 0.0000001 in size is
            // treated as no change. This keeps rounding noise from causing database writes.
            decimal delta = PesoHelper.AjustarAPeso(cantidadActual - cantidadAnterior);
            if (Math.Abs(delta) < 0.0000001m)
            {
                return;
            }

            if (delta > 0)
            {
                var reserva = await ReservarStockParaNuevoItemAsync(tracking.ProductoBase, delta);
                if (!reserva.FueExitoso)
                {
                    // The flag is raised before writing Cantidad, so a change notification that
                    // re-enters this handler returns at the first check. The finally block clears
                    // the flag even if the setter throws.
                    _suspendirManejoCantidadNuevoItem = true;
                    try
                    {
                        item.Cantidad = cantidadAnterior;
                    }
                    finally
                    {
                        _suspendirManejoCantidadNuevoItem = false;
                    }

                    ErrorMessage = reserva.Mensaje ?? "No fue posible reservar stock adicional para el producto.";
                    AppLog.Advertencia("Notas", "AjusteCantidadItem", "No se pudo reservar stock adicional.", "FALLA", null, null, null, null, new Dictionary<string, string>
                    {
                        ["ProductoId"] = tracking.ProductoBase.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        ["Delta"] = delta.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        ["Detalle"] = reserva.Mensaje
                    });
                    return;
                }

                // Whatever was reserved is recorded before the partial check. A later decrease or
                // removal can then return it to the same products.
                tracking.Reservas.AddRange(reserva.Reservas);

                // On a partial reservation the quantity shown is cut to what was actually
                // obtained. For example, a change from 2 to 5 gives a delta of 3; if only 1.5
                // could be reserved, the quantity becomes 3.5.
                if (reserva.CantidadReservada < delta)
                {
                    _suspendirManejoCantidadNuevoItem = true;
                    try
                    {
                        item.Cantidad = cantidadAnterior + reserva.CantidadReservada;
                    }
                    finally
                    {
                        _suspendirManejoCantidadNuevoItem = false;
                    }
                }

                // On a full success Mensaje is null, so this clears any earlier error. On a
                // partial success it shows the shortfall text.
                ErrorMessage = reserva.Mensaje;
            }
            else
            {
                // A decrease returns the absolute delta, taking it from the most recent
                // reservations first.
                var liberado = await LiberarStockReservadoAsync(tracking, Math.Abs(delta));
                if (!liberado.FueExitoso)
                {
                    _suspendirManejoCantidadNuevoItem = true;
                    try
                    {
                        item.Cantidad = cantidadAnterior;
                    }
                    finally
                    {
                        _suspendirManejoCantidadNuevoItem = false;
                    }

                    ErrorMessage = liberado.Mensaje ?? "No se pudo restaurar el stock reservado.";
                    AppLog.Advertencia("Notas", "AjusteCantidadItem", "No se pudo devolver stock reservado.", "FALLA", null, null, null, null, new Dictionary<string, string>
                    {
                        ["ProductoId"] = tracking.ProductoBase.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        ["Delta"] = delta.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        ["Detalle"] = liberado.Mensaje
                    });
                    return;
                }

                ErrorMessage = liberado.Mensaje;
            }
        }

        /// <summary>
        /// Subtracts the requested quantity from stock and reports what was actually reserved,
        /// which may be less than asked. Products with no size or colour, unless sold by weight
        /// outside clothing mode, are taken directly from their own row. All other products are
        /// spread first-in-first-out across matching variants.
        /// </summary>
        private async Task<ReservaStockResultado> ReservarStockParaNuevoItemAsync(Producto producto, decimal cantidadSolicitada)
        {
            // Weight products are snapped to weight precision. Other products have negatives
            // clamped to zero and are rounded to three decimals away from zero, so 1.2345 becomes
            // 1.235.
            decimal cantidadNormalizada = producto.VentaPorPeso
                ? PesoHelper.AjustarAPeso(cantidadSolicitada)
                : Math.Round(Math.Max(0m, cantidadSolicitada), 3, MidpointRounding.AwayFromZero);

            if (cantidadNormalizada <= 0m)
            {
                return ReservaStockResultado.Fallo("La cantidad seleccionada debe ser mayor a cero.");
            }

            // Weight products in non-clothing mode always use the variant path, where the weight
            // tolerance applies, even without a size or colour. The direct path applies only when
            // the product is not of that kind and has no size or colour.
            if (!(producto.VentaPorPeso && !Settings.Default.ModoIndumentaria) && !EsVarianteParaFifo(producto))
            {
                try
                {
                    // The direct path is all or nothing. The full negative amount goes to
                    // UpdateStockAsync, and a StockInsuficienteException from it becomes a failure
                    // result with its message. The single detail entry points at the product's own
                    // row.
                    await _dbHelper.UpdateStockAsync(producto.Id, -cantidadNormalizada);
                    App.RaiseStockLevelsChanged();
                    var reservaDirecta = new StockReservaDetalle(producto.Id, cantidadNormalizada);
                    return ReservaStockResultado.Exito(
                        cantidadNormalizada,
                        new List<StockReservaDetalle> { reservaDirecta });
                }
                catch (StockInsuficienteException ex)
                {
                    AppLog.Advertencia("Notas", "ReservarStock", "Stock insuficiente al reservar producto.", "FALLA", null, null, null, null, new Dictionary<string, string>
                    {
                        ["ProductoId"] = producto.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        ["Cantidad"] = cantidadNormalizada.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        ["Detalle"] = ex.Message
                    });
                    return ReservaStockResultado.Fallo(ex.Message);
                }
                catch (Exception ex)
                {
                    AppLog.Error("Notas", "ReservarStock", "Error al reservar stock para el producto.", ex, "FALLA", null, null, null, null, new Dictionary<string, string>
                    {
                        ["ProductoId"] = producto.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        ["Cantidad"] = cantidadNormalizada.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    });
                    return ReservaStockResultado.Fallo("No fue posible actualizar el stock: " + ex.Message);
                }
            }

            // Candidate variants share the product's barcode, article, brand, category, size and
            // colour. Rows with zero stock are included, and when the product has no barcode only
            // uncoded rows are asked for. FilterSameVariantIdentity then narrows the list against
            // the product. The order of the result is the order in which stock is consumed.
            var variantes = VariantModeHelper.FilterSameVariantIdentity(await _dbHelper.GetVariantesAsync(
                producto.CodigoBarra,
                producto.Articulo,
                producto.Marca,
                producto.Categoria,
                producto.Talle,
                producto.Color,
                soloConStock: false,
                soloSinCodigo: string.IsNullOrWhiteSpace(producto.CodigoBarra)), producto);

            // With no matching variants the product's own row is charged directly, all or nothing,
            // in the same way as the direct path above.
            if (variantes.Count == 0)
            {
                try
                {
                    await _dbHelper.UpdateStockAsync(producto.Id, -cantidadNormalizada);
                    App.RaiseStockLevelsChanged();
                    var reservaDirecta = new StockReservaDetalle(producto.Id, cantidadNormalizada);
                    return ReservaStockResultado.Exito(
                        cantidadNormalizada,
                        new List<StockReservaDetalle> { reservaDirecta });
                }
                catch (StockInsuficienteException ex)
                {
                    AppLog.Advertencia("Notas", "ReservarStock", "Stock insuficiente al reservar producto.", "FALLA", null, null, null, null, new Dictionary<string, string>
                    {
                        ["ProductoId"] = producto.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        ["Cantidad"] = cantidadNormalizada.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        ["Detalle"] = ex.Message
                    });
                    return ReservaStockResultado.Fallo(ex.Message);
                }
                catch (Exception ex)
                {
                    AppLog.Error("Notas", "ReservarStock", "Error al reservar stock para el producto.", ex, "FALLA", null, null, null, null, new Dictionary<string, string>
                    {
                        ["ProductoId"] = producto.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        ["Cantidad"] = cantidadNormalizada.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    });
                    return ReservaStockResultado.Fallo("No fue posible actualizar el stock: " + ex.Message);
                }
            }

            // restante is what still has to be found. ajustes gathers negative deltas so they can
            // be written in a single batch call. reservas records the per-variant amounts that are
            // handed back to the caller.
            decimal restante = cantidadNormalizada;
            var ajustes = new List<(int ProductoId, decimal Delta)>();
            var reservas = new List<StockReservaDetalle>();
            Producto? ultimaVariante = null;

            foreach (var variante in variantes)
            {
                // ultimaVariante is set before the stock check. After the loop it is the last
                // variant visited, even an empty one, and that variant absorbs any shortfall that
                // tolerance allows.
                ultimaVariante = variante;
                if (variante.Cantidad <= 0m)
                {
                    continue;
                }

                // Each variant gives up the smaller of its stock and the remainder. For example,
                // with a request of 5 and variants holding 2 and 4, the loop takes 2 and then 3,
                // reaches zero and stops.
                decimal retiro = PesoHelper.AjustarAPeso(Math.Min(variante.Cantidad, restante));
                if (retiro <= 0m)
                {
                    continue;
                }

                reservas.Add(new StockReservaDetalle(variante.Id, retiro));
                ajustes.Add((variante.Id, -retiro));
                restante = PesoHelper.AjustarAPeso(restante - retiro);
                if (restante <= 0m)
                {
                    break;
                }
            }

            if (ultimaVariante == null && variantes.Count > 0)
            {
                ultimaVariante = variantes.Last();
            }

            // If stock runs out, a positive tolerance lets the last visited variant go below its
            // recorded quantity. Its extra capacity is tolerance + (stock - amount already taken
            // from it). For example, with tolerance 0.05, a stock of 1.0 fully taken and 0.03
            // still missing, the capacity is 0.05, so 0.03 is absorbed and restante becomes 0.
            if (restante > 0m && ultimaVariante != null)
            {
                decimal tolerancia = ObtenerToleranciaEfectiva(producto);
                if (tolerancia > 0m)
                {
                    int ultimaVarianteId = ultimaVariante.Id;
                    // Any absorbed amount is added as a second entry for the same variant. The sum
                    // therefore counts every entry already recorded for that id.
                    decimal yaReservado = reservas.Where(r => r.ProductoId == ultimaVarianteId).Sum(r => r.Cantidad);
                    decimal capacidadAdicional = PesoHelper.AjustarAPeso(Math.Max(0m, tolerancia + (ultimaVariante.Cantidad - yaReservado)));
                    decimal faltanteAbsorbible = PesoHelper.AjustarAPeso(Math.Min(capacidadAdicional, restante));
                    if (faltanteAbsorbible > 0m)
                    {
                        reservas.Add(new StockReservaDetalle(ultimaVariante.Id, faltanteAbsorbible));
                        ajustes.Add((ultimaVariante.Id, -faltanteAbsorbible));
                        restante = PesoHelper.AjustarAPeso(restante - faltanteAbsorbible);
                    }
                }
            }

            // If nothing could be taken from any variant, the method fails without writing to the
            // database.
            if (ajustes.Count == 0)
            {
                return ReservaStockResultado.Fallo("No hay stock disponible para el producto seleccionado.");
            }

            try
            {
                // All variant deductions go out in one UpdateStocksAsync call. If it throws, the
                // method returns a failure, and none of the planned reservas reach the caller.
                await _dbHelper.UpdateStocksAsync(ajustes);
                App.RaiseStockLevelsChanged();
            }
            catch (StockInsuficienteException ex)
            {
                AppLog.Advertencia("Notas", "ReservarStock", "Stock insuficiente en reserva FIFO.", "FALLA", null, null, null, null, new Dictionary<string, string>
                {
                    ["ProductoId"] = producto.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["Cantidad"] = cantidadNormalizada.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["Detalle"] = ex.Message
                });
                return ReservaStockResultado.Fallo(ex.Message);
            }
            catch (Exception ex)
            {
                AppLog.Error("Notas", "ReservarStock", "Error al reservar stock FIFO.", ex, "FALLA", null, null, null, null, new Dictionary<string, string>
                {
                    ["ProductoId"] = producto.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["Cantidad"] = cantidadNormalizada.ToString(System.Globalization.CultureInfo.InvariantCulture)
                });
                return ReservaStockResultado.Fallo("No fue posible actualizar el stock: " + ex.Message);
            }

            // The reserved amount is the request minus what is left. When a shortfall remains, the
            // message shows both figures formatted by PesoHelper.Format for the product's unit.
            decimal cantidadReservada = cantidadNormalizada - restante;
            bool fueParcial = restante > 0m;
            string? mensaje = fueParcial
                ? $"Se reservaron {PesoHelper.Format(cantidadReservada, producto.VentaPorPeso, true)} de {PesoHelper.Format(cantidadNormalizada, producto.VentaPorPeso, true)} por falta de stock."
                : null;

            if (cantidadReservada <= 0m)
            {
                return ReservaStockResultado.Fallo(mensaje ?? "No hay stock disponible para el producto seleccionado.");
            }

            if (fueParcial)
            {
                AppLog.Advertencia("Notas", "ReservarStock", "Reserva de stock parcial.", "PARCIAL", null, null, null, null, new Dictionary<string, string>
                {
                    ["ProductoId"] = producto.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["Reservado"] = cantidadReservada.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["Solicitado"] = cantidadNormalizada.ToString(System.Globalization.CultureInfo.InvariantCulture)
                });
            }

            // The caller appends these details to the item's tracking list, so later releases know
            // which rows to credit.
            return ReservaStockResultado.Exito(cantidadReservada, reservas, fueParcial, mensaje);
        }

        /// <summary>
        /// Returns up to cantidadADevolver to stock by walking the item's reservations from newest
        /// to oldest and reducing or removing each one. For example, with entries [A:2, B:1] and a
        /// return of 1.5, B is removed, A drops to 1.5, and the credits are (B,+1) and (A,+0.5).
        /// The result's amount is what was returned, and its detail list is always empty.
        /// </summary>
        private async Task<ReservaStockResultado> LiberarStockReservadoAsync(NotaNuevoItemTracking tracking, decimal cantidadADevolver)
        {
            decimal objetivo = PesoHelper.AjustarAPeso(cantidadADevolver);
            if (objetivo <= 0m)
            {
                return ReservaStockResultado.Exito(0m, new List<StockReservaDetalle>(), false);
            }

            // With nothing reserved, the result is a success flagged partial with a message. The
            // quantity change stands and the user sees the note.
            if (tracking.Reservas.Count == 0)
            {
                return ReservaStockResultado.Exito(0m, new List<StockReservaDetalle>(), true, "No había stock reservado para devolver.");
            }

            // The tracking list is changed in place before the database write. This snapshot lets
            // a failed write put it back so it still matches stock.
            var respaldo = tracking.ClonarReservas();
            var ajustes = new List<(int ProductoId, decimal Delta)>();
            decimal pendiente = objetivo;

            // Iterating backwards returns the newest reservations first, and it keeps RemoveAt(i)
            // from shifting entries not yet visited.
            for (int i = tracking.Reservas.Count - 1; i >= 0 && pendiente > 0m; i--)
            {
                var reserva = tracking.Reservas[i];
                decimal devolver = Math.Min(reserva.Cantidad, pendiente);
                if (devolver <= 0m)
                {
                    continue;
                }

                ajustes.Add((reserva.ProductoId, devolver));
                reserva.Cantidad = PesoHelper.AjustarAPeso(reserva.Cantidad - devolver);
                pendiente = PesoHelper.AjustarAPeso(pendiente - devolver);

                // A remainder under 0.0000001 counts as used up, so the entry is dropped instead
                // of keeping dust.
                if (reserva.Cantidad <= 0.0000001m)
                {
                    tracking.Reservas.RemoveAt(i);
                }
                else
                {
                    // Writing the entry back keeps the reduced amount in the list, even if
                    // StockReservaDetalle is a struct and reserva is only a copy.
                    tracking.Reservas[i] = reserva;
                }
            }

            // No credits means every entry held a non-positive amount. The list is restored and
            // the uncovered part is reported as partial.
            if (ajustes.Count == 0)
            {
                tracking.RestaurarReservas(respaldo);
                return ReservaStockResultado.Exito(
                    objetivo - pendiente,
                    new List<StockReservaDetalle>(),
                    pendiente > 0m,
                    pendiente > 0m ? "No había stock reservado para devolver." : null);
            }

            try
            {
                // The positive deltas are written in one batch. On any exception the tracking list
                // is restored from the snapshot and a failure is returned.
                await _dbHelper.UpdateStocksAsync(ajustes);
                App.RaiseStockLevelsChanged();
                bool esParcial = pendiente > 0m;
                string? mensaje = esParcial ? "Se devolvió parcialmente el stock reservado por ajustes recientes." : null;
                return ReservaStockResultado.Exito(objetivo - pendiente, new List<StockReservaDetalle>(), esParcial, mensaje);
            }
            catch (Exception ex)
            {
                tracking.RestaurarReservas(respaldo);
                AppLog.Error("Notas", "LiberarStock", "Error al devolver stock reservado.", ex, "FALLA", null, null, null, null, new Dictionary<string, string>
                {
                    ["ProductoId"] = tracking.ProductoBase.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["Cantidad"] = cantidadADevolver.ToString(System.Globalization.CultureInfo.InvariantCulture)
                });
                return ReservaStockResultado.Fallo("No se pudo restaurar el stock: " + ex.Message);
            }
        }

        /// <summary>
        /// Releases everything reserved for the item and then drops its tracking entry. A failed
        /// release is only logged, so the item stops being tracked either way.
        /// </summary>
        private async Task RestaurarReservaAsync(NotaNuevoItemViewModel item)
        {
            if (!_nuevosItemsTracking.TryGetValue(item, out var tracking))
            {
                _nuevosItemsTracking.Remove(item);
                return;
            }

            var liberado = await LiberarStockReservadoAsync(tracking, tracking.TotalReservado);
            if (!liberado.FueExitoso)
            {
                AppLog.Advertencia("Notas", "LiberarReserva", "No se pudo restaurar la reserva de stock.", "FALLA", null, null, null, null, new Dictionary<string, string>
                {
                    ["ProductoId"] = tracking.ProductoBase.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["Detalle"] = liberado.Mensaje
                });
            }

            _nuevosItemsTracking.Remove(item);
        }

        /// <summary>
        /// Returns the stock of every tracked item when the note's reservations were not confirmed.
        /// It first waits for an emission still in progress and ignores that emission's exceptions,
        /// so the _reservasConfirmadas check sees the state the emission left.
        /// ConfigureAwait(false) means the rest of the method may run off the original
        /// synchronization context.
        /// </summary>
        internal async Task LiberarReservasNoConfirmadasAsync()
        {
            var emisionEnCurso = _emisionEnCursoTask;
            if (emisionEnCurso != null && !emisionEnCurso.IsCompleted)
            {
                try
                {
                    await emisionEnCurso.ConfigureAwait(false);
                }
                catch
                {
                }
            }

            if (_reservasConfirmadas || _nuevosItemsTracking.Count == 0)
            {
                return;
            }

            // The keys are copied first because RestaurarReservaAsync removes entries from the
            // dictionary during the loop. Each item has its own try/catch, so one failure does not
            // stop the others.
            var items = _nuevosItemsTracking.Keys.ToList();
            foreach (var item in items)
            {
                try
                {
                    await RestaurarReservaAsync(item);
                }
                catch (Exception ex)
                {
                    AppLog.Error("Notas", "LiberarReservasPendientes", "Error al liberar reservas no confirmadas.", ex, "FALLA");
                }
            }
        }

        /// <summary>
        /// Removes an item from the note. After confirmation it only removes the item from
        /// NuevosItems and leaves stock alone. Otherwise it first returns all the item's reserved
        /// stock; if that fails, the item and its tracking stay in place and the error is shown. An
        /// item with no tracking entry is removed and the error is cleared.
        /// </summary>
        private async void QuitarNuevoItem(NotaNuevoItemViewModel item)
        {
            if (item == null)
            {
                return;
            }

            if (_reservasConfirmadas)
            {
                if (NuevosItems.Contains(item))
                {
                    NuevosItems.Remove(item);
                }
                return;
            }

            if (_nuevosItemsTracking.TryGetValue(item, out var tracking))
            {
                var liberado = await LiberarStockReservadoAsync(tracking, tracking.TotalReservado);
                if (!liberado.FueExitoso)
                {
                    ErrorMessage = liberado.Mensaje ?? "No se pudo restaurar el stock reservado.";
                    return;
                }

                ErrorMessage = liberado.Mensaje;
                _nuevosItemsTracking.Remove(item);
            }
            else
            {
                ErrorMessage = null;
            }

            if (NuevosItems.Contains(item))
            {
                NuevosItems.Remove(item);
            }
        }

        /// <summary>
        /// Totals are recalculated from the new-items collection only for debit notes.
        /// </summary>
        private void OnNuevosItemsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (_tipoNota == AfipNotaTipo.Debito)
            {
                RecalcularTotales();
            }
        }

        /// <summary>
        /// Builds "Articulo - Marca", either part optional, and passes it through
        /// AppendCompactVariantSuffix with the size and colour attributes. Dato is used only when
        /// that whole result is empty, and "Producto" is the last fallback, so the method returns
        /// an empty string only for a null product.
        /// </summary>
        private static string ConstruirDescripcionProducto(Producto? producto)
        {
            if (producto == null)
            {
                return string.Empty;
            }

            var builder = new System.Text.StringBuilder();
            if (!string.IsNullOrWhiteSpace(producto.Articulo))
            {
                builder.Append(producto.Articulo.Trim());
            }

            if (!string.IsNullOrWhiteSpace(producto.Marca))
            {
                if (builder.Length > 0)
                {
                    builder.Append(" - ");
                }
                builder.Append(producto.Marca.Trim());
            }

            string enriquecido = VariantModeHelper.AppendCompactVariantSuffix(builder.ToString(), producto.VarianteAtributo1Nombre, producto.Talle, producto.VarianteAtributo2Nombre, producto.Color);
            builder.Clear();
            builder.Append(enriquecido);

            if (builder.Length == 0 && !string.IsNullOrWhiteSpace(producto.Dato))
            {
                builder.Append(producto.Dato.Trim());
            }

            return builder.Length > 0 ? builder.ToString() : "Producto";
        }

        /// <summary>
        /// A product counts as a variant for FIFO reservation when it has a non-blank size or
        /// colour.
        /// </summary>
        private static bool EsVarianteParaFifo(Producto? producto)
        {
            if (producto == null)
            {
                return false;
            }

            return !string.IsNullOrWhiteSpace(producto.Talle) || !string.IsNullOrWhiteSpace(producto.Color);
        }

        private static decimal ObtenerToleranciaEfectiva(Producto producto)
        {
            // The weight flag passed here is the same condition that keeps a product off the
            // direct reservation path: sold by weight and not in clothing mode.
            return PesoHelper.ObtenerToleranciaEfectiva(producto.VentaPorPeso && !Settings.Default.ModoIndumentaria, producto.ToleranciaPeso);
        }

        public string FacturaDescripcion
        {
            get
            {
                // A null TipoCbte is looked up as 0. When the lookup gives no letter the text
                // reads "Comprobante", and a missing invoice date shows "-" instead of a short
                // date in the current culture.
                var letra = AfipNotaHelper.ObtenerLetraDesdeCodigo(_factura.TipoCbte ?? 0);
                var tipoTexto = string.IsNullOrEmpty(letra) ? "Comprobante" : $"Factura {letra}";
                var fechaTexto = _fechaFactura?.ToString("d", System.Globalization.CultureInfo.CurrentCulture) ?? "-";

                return $"{tipoTexto} {_numeroFiscal} emitida el {fechaTexto}";
            }
        }

        public string ReceptorDescripcion
        {
            get
            {
                // A blank receiver name becomes "Consumidor Final", and the document number is
                // appended only when it is present and positive.
                var nombre = string.IsNullOrWhiteSpace(_factura.NombreReceptor) ? "Consumidor Final" : _factura.NombreReceptor;
                if (_factura.DocNroReceptor.HasValue && _factura.DocNroReceptor.Value > 0)
                {
                    return $"Cliente: {nombre} ({_factura.DocNroReceptor.Value})";
                }

                return $"Cliente: {nombre}";
            }
        }

        public string NotaDescripcion
        {
            get
            {
                // Types other than credit or debit show plain "Nota". The letter is appended only
                // when it is not blank.
                var tipo = _tipoNota == AfipNotaTipo.Credito ? "Nota de crédito" : _tipoNota == AfipNotaTipo.Debito ? "Nota de débito" : "Nota";
                if (!string.IsNullOrWhiteSpace(_notaLetra))
                {
                    return tipo + " " + _notaLetra;
                }
                return tipo;
            }
        }

        public string PasoDescripcion
        {
            get
            {
                // Any value other than 0 or 1 shows step 3. The setter keeps the value in the 0..2
                // range.
                return CurrentStep switch
                {
                    0 => "Paso 1 de 3: Datos de la nota",
                    1 => "Paso 2 de 3: Ajustá los productos",
                    _ => "Paso 3 de 3: Revisá la información"
                };
            }
        }

        public int CurrentStep
        {
            get => _currentStep;
            set
            {
                // The value is clamped to 0..2, so 5 becomes 2 and -1 becomes 0. Notifications
                // fire only on a real change and cover every property that derives from the step.
                var nuevoValor = Math.Max(0, Math.Min(2, value));
                if (_currentStep != nuevoValor)
                {
                    _currentStep = nuevoValor;
                    OnPropertyChanged(nameof(CurrentStep));
                    OnPropertyChanged(nameof(PasoDescripcion));
                    OnPropertyChanged(nameof(PuedeRetroceder));
                    OnPropertyChanged(nameof(PuedeAvanzar));
                    OnPropertyChanged(nameof(PuedeEmitir));
                    OnPropertyChanged(nameof(AccionPrincipalTexto));
                    OnPropertyChanged(nameof(PuedeAccionPrincipal));
                }
            }
        }

        /// <summary>
        /// The main action reads "Finalizar" only on the last step, index 2.
        /// </summary>
        public string AccionPrincipalTexto => CurrentStep >= 2 ? "Finalizar" : "Siguiente";
        public bool PuedeAccionPrincipal => !IsBusy;

        public bool EsCreditoSeleccionado
        {
            get => _tipoNota == AfipNotaTipo.Credito;
            set
            {
                // Writing false is ignored. The selection changes only when another option is set
                // to true, and then TipoNota does the switching.
                if (value)
                {
                    TipoNota = AfipNotaTipo.Credito;
                }
            }
        }
        public bool EsDebitoSeleccionado
        {
            get => _tipoNota == AfipNotaTipo.Debito;
            set
            {
                if (value)
                {
                    TipoNota = AfipNotaTipo.Debito;
                }
            }
        }
        public bool EsCreditoSaldoAFavorSeleccionado
        {
            // The modality checks are true only while a credit note is selected, whatever
            // _modalidadCredito holds. The comparison ignores case.
            get => EsCreditoSeleccionado && string.Equals(_modalidadCredito, "SaldoAFavor", StringComparison.OrdinalIgnoreCase);
            set
            {
                if (value)
                {
                    ModalidadCredito = "SaldoAFavor";
                }
            }
        }
        public bool EsCreditoReintegroSeleccionado
        {
            get => EsCreditoSeleccionado && string.Equals(_modalidadCredito, "Reintegro", StringComparison.OrdinalIgnoreCase);
            set
            {
                if (value)
                {
                    ModalidadCredito = "Reintegro";
                }
            }
        }
        /// <summary>
        /// Applying the credit to a current account needs a receiver client id that is present and
        /// positive.
        /// </summary>
        public bool PuedeAplicarACuentaCorriente => EsCreditoSeleccionado && _clienteIdReceptor.HasValue && _clienteIdReceptor.Value > 0;
        /// <summary>
        /// Confirmation is needed when the current-account modality is chosen but there is no
        /// usable client id.
        /// </summary>
        public bool RequiereConfirmacionClienteCuentaCorriente => EsCreditoCuentaCorrienteSeleccionado && !PuedeAplicarACuentaCorriente;
        public bool EsCreditoCuentaCorrienteSeleccionado
        {
            get => EsCreditoSeleccionado && string.Equals(_modalidadCredito, "CuentaCorriente", StringComparison.OrdinalIgnoreCase);
            set
            {
                // Unlike the other two modalities, current account can be chosen only while a
                // credit note is selected.
                if (value && EsCreditoSeleccionado)
                {
                    ModalidadCredito = "CuentaCorriente";
                }
            }
        }

        public string ModalidadCredito
        {
            get => _modalidadCredito;
            private set
            {
                // A blank value becomes "SaldoAFavor" and any other value is trimmed. The equality
                // check here is ordinal and case-sensitive, while the getters compare ignoring
                // case.
                var normalized = string.IsNullOrWhiteSpace(value) ? "SaldoAFavor" : value.Trim();
                if (string.Equals(_modalidadCredito, normalized, StringComparison.Ordinal))
                {
                    return;
                }

                _modalidadCredito = normalized;
                OnPropertyChanged(nameof(ModalidadCredito));
                OnPropertyChanged(nameof(EsCreditoSaldoAFavorSeleccionado));
                OnPropertyChanged(nameof(EsCreditoReintegroSeleccionado));
                OnPropertyChanged(nameof(EsCreditoCuentaCorrienteSeleccionado));
                OnPropertyChanged(nameof(MostrarSelectorClienteCuentaCorriente));
                OnPropertyChanged(nameof(NotaCreditoImpactaCaja));
                OnPropertyChanged(nameof(RequierePagosNota));
                OnPropertyChanged(nameof(MostrarPagosDebito));
                OnPropertyChanged(nameof(TituloPagosNota));
                OnPropertyChanged(nameof(ResumenModalidadCredito));

                // When the note now needs payments, the payment lines are set up and refreshed.
                // Otherwise only their change notifications are raised.
                if (RequierePagosNota)
                {
                    EnsurePagosDebitoInicializados();
                    ActualizarPagosDebito();
                }
                else
                {
                    NotifyPagosDebitoChanged();
                }
            }
        }

        /// <summary>
        /// Of the credit modalities, only a refund credit moves cash. Together with debit notes,
        /// that is what makes payment entry required.
        /// </summary>
        public bool NotaCreditoImpactaCaja => EsCreditoSeleccionado && string.Equals(_modalidadCredito, "Reintegro", StringComparison.OrdinalIgnoreCase);
        public bool RequierePagosNota => EsDebitoSeleccionado || NotaCreditoImpactaCaja;
        public string TituloPagosNota => EsDebitoSeleccionado ? "Método de pago de la nota" : "Método de devolución de la nota";
        public string ResumenModalidadCredito
        {
            get
            {
                // A refund credit explains the cash adjustment. Otherwise the text describes
                // either current-account credit or a stored balance in the customer's favour.
                if (NotaCreditoImpactaCaja)
                {
                    return "Se devolverá dinero ahora y la caja se ajustará según el método que indiques antes de finalizar.";
                }

                return EsCreditoCuentaCorrienteSeleccionado
                    ? "El importe se acreditará en la cuenta corriente del cliente y no impactará la caja."
                    : "La nota no impactará la caja ahora: quedará guardada como saldo a favor para usar en una venta futura.";
            }
        }
    }
}
