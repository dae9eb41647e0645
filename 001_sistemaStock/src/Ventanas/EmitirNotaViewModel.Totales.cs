/*
 * Prints the generated note PDF, resolves the note's internal number, converts amounts between
 * pesos and the invoice currency, and recalculates totals for the selected lines. Printing reports
 * each early stop or failure it checks for as a line in ObservacionesAfip and an AppLog entry
 * instead of rethrowing it. The conversion helpers share _conversionImportesFactor,
 * _itemsEnMonedaDestino and _monedaFacturaDisplay, so pesos-to-note and note-to-pesos use the same
 * factor. RecalcularTotales dispatches on the note type. The credit path prorates the sale's
 * discount and surcharge over the selection, runs IvaCalculationHelper, and publishes net, VAT,
 * exempt and per-line amounts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using PdfiumViewer;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Ventanas
{
    internal sealed partial class EmitirNotaViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Does nothing unless ImprimirNota is set; the file checks and the print calls below add
        /// their failures to ObservacionesAfip and the log instead of throwing them.
        /// </summary>
        private void ImprimirNotaSiCorresponde(string pdfPath)
        {
            if (!ImprimirNota)
            {
                return;
            }

            // A blank path means no PDF was produced, so there is nothing to check on disk or send
            // to the printer.
            if (string.IsNullOrWhiteSpace(pdfPath))
            {
                ObservacionesAfip.Add("Impresión: No se generó un PDF para imprimir.");
                AppLog.Advertencia(
                    modulo: "Notas",
                    accion: nameof(ImprimirNota),
                    descripcion: "No hay PDF para imprimir.",
                    resultado: "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["VentaId"] = _ventaId.ToString(CultureInfo.InvariantCulture)
                    });
                return;
            }

            if (!File.Exists(pdfPath))
            {
                ObservacionesAfip.Add($"Impresión: No se encontró el archivo {Path.GetFileName(pdfPath)} para imprimir.");
                AppLog.Advertencia(
                    modulo: "Notas",
                    accion: nameof(ImprimirNota),
                    descripcion: "No se encontro el archivo PDF para imprimir.",
                    resultado: "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["VentaId"] = _ventaId.ToString(CultureInfo.InvariantCulture),
                        ["Archivo"] = Path.GetFileName(pdfPath)
                    });
                return;
            }

            // Paper width in millimetres for the printer call: T58 gives 58, T80 gives 80, and
            // every other format, including A4, gives 210.
            int anchoPapelMm = FormatoSeleccionado.Formato switch
            {
                PdfHelper.TicketFormato.T58 => 58,
                PdfHelper.TicketFormato.T80 => 80,
                _ => 210
            };

            // A4 copies are clamped to 1–3 (5 becomes 3, 0 becomes 1); thermal formats only get a
            // floor of 1, so 5 stays 5.
            int copias = FormatoSeleccionado.Formato == PdfHelper.TicketFormato.A4
                ? Math.Clamp(CantidadCopias, 1, 3)
                : Math.Max(1, CantidadCopias);

            // For thermal formats with several copies, the PDF is opened to count its pages. When
            // the page count equals the copy count, each page is printed as its own one-copy job.
            // For example, 2 copies and 2 pages print page 0, then page 1. Any other page count
            // falls through to the single-job print further down.
            if (FormatoSeleccionado.Formato != PdfHelper.TicketFormato.A4 && copias > 1)
            {
                try
                {
                    using var document = PdfDocument.Load(pdfPath);
                    int paginas = document.PageCount;
                    if (paginas == copias && paginas > 0)
                    {
                        for (int i = 0; i < copias; i++)
                        {
                            int paginaIndice = i < paginas ? i : paginas - 1;
                            // The printer is resolved again for every page job.
                            string? impresoraActual = ObtenerImpresoraSeleccionadaParaImpresion();
                            PrintHelpers.ImprimirSilencioso(pdfPath, copiasPorArchivo: 1, anchoPapelMm: anchoPapelMm, impresora: impresoraActual, paginasSeleccionadas: new[] { paginaIndice });
                        }

                        ObservacionesAfip.Add($"Impresión: Se enviaron {copias} copias térmicas usando páginas independientes del PDF para evitar duplicados.");
                        return;
                    }
                }
                catch (Exception exSplit)
                {
                    // A failure while loading or printing the split pages is recorded, then
                    // execution continues to the single-job print below.
                    ObservacionesAfip.Add($"Impresión: No se pudo analizar el PDF para separar copias. {exSplit.Message}");
                    AppLog.Advertencia(
                        modulo: "Notas",
                        accion: nameof(ImprimirNota),
                        descripcion: "No se pudo separar copias del PDF.",
                        resultado: "FALLA",
                        extra: new Dictionary<string, string>
                        {
                            ["VentaId"] = _ventaId.ToString(CultureInfo.InvariantCulture),
                            ["Detalle"] = exSplit.Message
                        });
                }
            }

            // For A4 with more than one copy, copiasPorArchivo is forced to 1. Otherwise the whole
            // copy count goes to one call: T80 with 3 copies and a page mismatch sends 3.
            bool usoPreImpresaA4 = FormatoSeleccionado.Formato == PdfHelper.TicketFormato.A4 && copias > 1;
            int copiasPorArchivo = usoPreImpresaA4 ? 1 : copias;

            try
            {
                PrintHelpers.ImprimirSilencioso(pdfPath, copiasPorArchivo: copiasPorArchivo, anchoPapelMm: anchoPapelMm, impresora: ObtenerImpresoraSeleccionadaParaImpresion());
                // The extra observation is only added in the A4 multi-copy case.
                if (usoPreImpresaA4 && copiasPorArchivo == 1)
                {
                    ObservacionesAfip.Add($"Impresión: Se enviaron {copias} copias en un único trabajo para mantener los cortes separados por copia.");
                }
            }
            catch (Exception ex)
            {
                // Print errors reach the user through ObservacionesAfip and are logged as Error
                // with the file name, not rethrown.
                ObservacionesAfip.Add($"Impresión: {ex.Message}");
                AppLog.Error(
                    modulo: "Notas",
                    accion: nameof(ImprimirNota),
                    descripcion: "Error al imprimir la nota.",
                    ex: ex,
                    resultado: "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["VentaId"] = _ventaId.ToString(CultureInfo.InvariantCulture),
                        ["Archivo"] = Path.GetFileName(pdfPath)
                    });
            }
        }

        /// <summary>
        /// Returns null both when nothing is selected and when the selection matches
        /// ImpresoraPredeterminadaOpcion, compared case-insensitively. Both cases therefore pass
        /// the same value to PrintHelpers; any other name is returned unchanged.
        /// </summary>
        private string? ObtenerImpresoraSeleccionadaParaImpresion()
        {
            if (string.IsNullOrWhiteSpace(ImpresoraSeleccionada))
            {
                return null;
            }

            if (string.Equals(ImpresoraSeleccionada, ImpresoraPredeterminadaOpcion, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return ImpresoraSeleccionada;
        }

        private void ActualizarNotaLetra()
        {
            // The letter comes from the invoice's TipoCbte (0 when null) combined with the note
            // type; when AfipNotaHelper cannot map the pair, the letter becomes empty.
            if (AfipNotaHelper.TryMapNotaDesdeFactura(_factura.TipoCbte ?? 0, _tipoNota, out _, out var letra))
            {
                NotaLetra = letra;
            }
            else
            {
                NotaLetra = string.Empty;
            }
        }

        /// <summary>
        /// Fallback order: trimmed header NumeroInterno, then header Id padded to 8 digits (42
        /// gives "00000042"), then _ventaId padded the same way, then _numeroFiscal, else null.
        /// </summary>
        private string? ResolverNumeroInterno(Venta? ventaCabecera)
        {
            if (!string.IsNullOrWhiteSpace(ventaCabecera?.NumeroInterno))
            {
                return ventaCabecera.NumeroInterno.Trim();
            }

            if ((ventaCabecera?.Id ?? 0) > 0)
            {
                // Reaching this line with Id > 0 means ventaCabecera is not null.
                return ventaCabecera!.Id.ToString("D8", CultureInfo.InvariantCulture);
            }

            if (_ventaId > 0)
            {
                return _ventaId.ToString("D8", CultureInfo.InvariantCulture);
            }

            if (!string.IsNullOrWhiteSpace(_numeroFiscal))
            {
                return _numeroFiscal;
            }

            return null;
        }

        /// <summary>
        /// Prefers the number generated in this session over the stored _numeroInterno, and never
        /// queries the database.
        /// </summary>
        private string? ObtenerNumeroInternoActual()
        {
            if (!string.IsNullOrWhiteSpace(_numeroInternoGenerado))
            {
                return _numeroInternoGenerado;
            }

            if (!string.IsNullOrWhiteSpace(_numeroInterno))
            {
                return _numeroInterno.Trim();
            }

            return null;
        }

        /// <summary>
        /// Caches the first number obtained from _dbHelper in _numeroInternoGenerado, so later
        /// calls reuse it without another query. A blank result or any failure leaves the cache
        /// unset, so the next call asks again.
        /// </summary>
        private async System.Threading.Tasks.Task<string> ObtenerNumeroInternoNotaAsync()
        {
            if(!string.IsNullOrWhiteSpace(_numeroInternoGenerado))
            {
                return _numeroInternoGenerado;
            }

            try
            {
                string? siguiente = await _dbHelper.GetNextNumeroInternoAsync();
                if(string.IsNullOrWhiteSpace(siguiente))
                {
                    throw new InvalidOperationException("El número de venta obtenido está vacío.");
                }

                _numeroInternoGenerado = siguiente.Trim();
                return _numeroInternoGenerado;
            }
            catch(Exception ex)
            {
                // Every failure, including the blank-number exception thrown inside the try,
                // surfaces as an InvalidOperationException that wraps the cause.
                throw new InvalidOperationException("No se pudo obtener el número de venta: " + ex.Message, ex);
            }
        }

        private decimal ObtenerCotizacionPreferida(Venta? ventaCabecera)
        {
            // Uses the header's MonedaCotizacion (0 when there is no header) together with the
            // invoice's own rate.
            return SaleAmountsHelper.HistoricalRate(_monedaFactura, ventaCabecera?.MonedaCotizacion ?? 0m, _cotizacionFactura);
        }

        /// <summary>
        /// Determina el factor a aplicar sobre los importes ARS para convertirlos a la moneda de la factura.
        /// </summary>
        private decimal DeterminarFactorConversion(
            IReadOnlyList<VentaItem> ventaItems,
            decimal totalFacturaRedondeado,
            decimal cotizacionReferencia)
        {
            if(ventaItems == null || ventaItems.Count == 0)
            {
                return 1m;
            }

            // No conversion for local-currency invoices or a non-positive invoice total.
            if(CurrencyFormatter.IsLocalCurrency(_monedaFactura) || totalFacturaRedondeado <= 0m)
            {
                return 1m;
            }

            decimal totalBruto = CalcularTotalBruto(ventaItems);
            // When the gross item total already matches the invoice total within 0.05, the items
            // are taken as being in the invoice currency.
            if(Math.Abs(totalBruto - totalFacturaRedondeado) <= 0.05m)
            {
                return 1m;
            }

            // A reference rate is only considered when it is positive and differs from 1 by more
            // than 0.0001.
            decimal cotizacionRegistrada = cotizacionReferencia > 0m && Math.Abs(cotizacionReferencia - 1m) > 0.0001m
                ? cotizacionReferencia
                : 0m;

            if(cotizacionRegistrada > 0m)
            {
                // The registered rate is tried first and accepted when
                // CurrencyHelper.ConvertAmount's result lands within 0.05 of the invoice total.
                decimal convertidoUsandoCotizacion = CurrencyHelper.ConvertAmount(totalBruto, "USD", cotizacionRegistrada, 2);
                if(Math.Abs(convertidoUsandoCotizacion - totalFacturaRedondeado) <= 0.05m)
                {
                    return cotizacionRegistrada;
                }
            }

            // Otherwise a factor is derived as gross divided by the invoice total, rounded to 4
            // decimals. For example, 100000 gross against an invoice of 100 gives 1000.
            decimal factorCalculado = totalFacturaRedondeado == 0m
                ? 0m
                : Math.Round(totalBruto / totalFacturaRedondeado, 4, MidpointRounding.AwayFromZero);

            if(factorCalculado <= 0m)
            {
                return 1m;
            }

            // Factors up to 1.05 or above 10000 are not used as conversion rates and yield 1.
            if(factorCalculado <= 1.05m)
            {
                return 1m;
            }

            if(factorCalculado > 10000m)
            {
                return 1m;
            }

            decimal convertidoFactor = CurrencyHelper.ConvertAmount(totalBruto, "USD", factorCalculado, 2);
            // Tolerance is the larger of 0.05 and 0.05% of the invoice total. A total of 1000
            // allows 0.50, while 50 gives 0.025, which rounds to 0.03, so 0.05 applies.
            decimal tolerancia = Math.Max(0.05m, Math.Round(totalFacturaRedondeado * 0.0005m, 2, MidpointRounding.AwayFromZero));

            return Math.Abs(convertidoFactor - totalFacturaRedondeado) <= tolerancia
                ? factorCalculado
                : 1m;
        }

        /// <summary>
        /// Calcula el factor a aplicar sobre los importes base para mostrarlos en la moneda elegida en ventas.
        /// </summary>
        private decimal DeterminarFactorConversionCorregido(
            IReadOnlyList<VentaItem> ventaItems,
            decimal totalFacturaRedondeado,
            decimal cotizacionReferencia)
        {
            // The result depends only on the invoice currency and the reference rate, passed to
            // SaleAmountsHelper.HistoricalRate with 0 as the third argument.
            return SaleAmountsHelper.HistoricalRate(_monedaFactura, cotizacionReferencia, 0m);
        }

        /// <summary>
        /// Suma los importes base (antes de descuentos) de cada ítem recibido para conocer el total sin ajustes.
        /// </summary>
        private static decimal CalcularTotalBruto(IReadOnlyList<VentaItem> ventaItems)
        {
            decimal total = 0m;
            foreach(var item in ventaItems)
            {
                // Null items and non-positive quantities contribute nothing.
                if(item == null)
                {
                    continue;
                }

                decimal cantidad = item.Cantidad > 0m ? item.Cantidad : 0m;
                if(cantidad <= 0m)
                {
                    continue;
                }

                decimal precioUnitarioBase = NotaLineaViewModel.CalcularPrecioUnitarioBase(item);
                // Each line is rounded before summing, so the total is the sum of rounded
                // subtotals: 3 × 0.335 = 1.005 rounds away from zero to 1.01.
                decimal subtotalBase = Math.Round(cantidad * precioUnitarioBase, 2, MidpointRounding.AwayFromZero);
                total += subtotalBase;
            }

            return Math.Round(total, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Convierte el valor absoluto de un importe en ARS a la moneda seleccionada.
        /// </summary>
        /// <param name="montoArs">Importe expresado en pesos que se desea normalizar.</param>
        private decimal ConvertirArsANota(decimal montoArs)
        {
            // The sign is dropped and the value rounded first, so any amount that rounds to zero
            // returns 0.
            decimal valor = Math.Round(Math.Abs(montoArs), 2, MidpointRounding.AwayFromZero);
            if(valor <= 0m)
            {
                return 0m;
            }

            // The amount is divided only when _itemsEnMonedaDestino is set and the display
            // currency is not local; a non-positive factor counts as 1. With a factor of 1000,
            // 1500.00 becomes 1.50.
            if(_itemsEnMonedaDestino && !CurrencyFormatter.IsLocalCurrency(_monedaFacturaDisplay))
            {
                decimal factor = _conversionImportesFactor > 0m ? _conversionImportesFactor : 1m;
                return Math.Round(valor / factor, 2, MidpointRounding.AwayFromZero);
            }

            return valor;
        }

        /// <summary>
        /// Convierte un monto ya expresado en la moneda de la factura a pesos, preservando el signo.
        /// </summary>
        /// <param name="montoNota">Importe expresado directamente en la moneda de la factura seleccionada.</param>
        private decimal ConvertirNotaAArs(decimal montoNota)
        {
            // Mirror of ConvertirArsANota under the same conditions, but the sign is kept: -1.50
            // with a factor of 1000 becomes -1500.00.
            decimal valor = Math.Round(montoNota, 2, MidpointRounding.AwayFromZero);
            if(valor == 0m)
            {
                return 0m;
            }

            decimal signo = Math.Sign(valor);
            decimal magnitud = Math.Abs(valor);

            if(_itemsEnMonedaDestino && !CurrencyFormatter.IsLocalCurrency(_monedaFacturaDisplay))
            {
                decimal factor = _conversionImportesFactor > 0m ? _conversionImportesFactor : 1m;
                magnitud = Math.Round(magnitud * factor, 2, MidpointRounding.AwayFromZero);
            }

            return magnitud * signo;
        }

        private void RecalcularTotales()
        {
            // Debit notes use their own calculation; every other note type goes through the credit
            // path.
            if(_tipoNota == AfipNotaTipo.Debito)
            {
                RecalcularTotalesDebito();
            }
            else
            {
                RecalcularTotalesCredito();
            }
        }

        private void RecalcularTotalesCredito()
        {
            // Only checked lines with a positive selected quantity count. lineasIva keeps the same
            // order, so resultado.Lineas[i] corresponds to seleccionados[i] below.
            var seleccionados = Items.Where(i => i.EstaSeleccionado && i.CantidadSeleccionada > 0m).ToList();
            var lineasIva = seleccionados.Select(i => new IvaCalculationHelper.LineaInput(i.CantidadSeleccionada, i.PrecioUnitario, i.AlicuotaIva)).ToList();

            // An empty selection resets every total, the rate list, the adjustments and the
            // prorating map. It also clears the adjustment message directly instead of calling
            // ActualizarMensajeAjusteGlobal.
            if(lineasIva.Count == 0)
            {
                TotalSeleccionado = 0m;
                TotalNuevosItems = 0m;
                NetoGravado = 0m;
                Iva = 0m;
                Exento = 0m;
                ImpTotConc = 0m;
                _alicuotasAfip = new List<AlicIva>();
                DescuentoAplicadoSeleccion = 0m;
                RecargoAplicadoSeleccion = 0m;
                AjusteGlobalMensaje = null;
                _prorrateoSeleccionado = new Dictionary<NotaLineaViewModel, NotaItemCalculo>();
                return;
            }

            decimal brutoSeleccionado = seleccionados.Sum(i => i.CantidadSeleccionada * i.PrecioUnitario);
            // The selection's share of the sale's gross total, clamped to [0, 1], prorates the
            // sale's discount and surcharge. For example, 300 selected out of 1000 with a discount
            // of 50 gives 0.3, so the discount is 15.00.
            decimal proporcion = _totalBrutoVenta <= 0m ? 0m : brutoSeleccionado / _totalBrutoVenta;
            if(proporcion < 0m)
            {
                proporcion = 0m;
            }
            else if(proporcion > 1m)
            {
                proporcion = 1m;
            }

            decimal descuento = _descuentoBrutoVenta > 0m ? Math.Round(_descuentoBrutoVenta * proporcion, 2, MidpointRounding.AwayFromZero) : 0m;
            decimal recargo = _recargoBrutoVenta > 0m ? Math.Round(_recargoBrutoVenta * proporcion, 2, MidpointRounding.AwayFromZero) : 0m;

            decimal brutoRedondeado = Math.Round(brutoSeleccionado, 2, MidpointRounding.AwayFromZero);
            // Discount and surcharge are each capped at the rounded gross of the selection.
            if(descuento > brutoRedondeado)
            {
                descuento = brutoRedondeado;
            }
            if(recargo > brutoRedondeado)
            {
                recargo = brutoRedondeado;
            }

            var resultado = IvaCalculationHelper.Calcular(lineasIva, descuento, recargo);

            var prorrateoSeleccionado = new Dictionary<NotaLineaViewModel, NotaItemCalculo>(seleccionados.Count);
            // Each selected line gets its VAT-inclusive share and a unit price from dividing by
            // the quantity to 6 decimals: 121.00 over 3 units gives 40.333333. Lines beyond what
            // the helper returned fall back to quantity × price with no adjustment.
            for(int i = 0; i < seleccionados.Count; i++)
            {
                var item = seleccionados[i];
                if(i < resultado.Lineas.Count)
                {
                    decimal totalConIva = Math.Round(resultado.Lineas[i].TotalConIva, 2, MidpointRounding.AwayFromZero);
                    decimal precioUnitario = item.CantidadSeleccionada <= 0m
                        ? 0m
                        : Math.Round(totalConIva / item.CantidadSeleccionada, 6, MidpointRounding.AwayFromZero);
                    prorrateoSeleccionado[item] = new NotaItemCalculo(precioUnitario, totalConIva);
                }
                else
                {
                    decimal totalLinea = Math.Round(item.CantidadSeleccionada * item.PrecioUnitario, 2, MidpointRounding.AwayFromZero);
                    decimal precioLibre = item.CantidadSeleccionada <= 0m
                        ? 0m
                        : Math.Round(totalLinea / item.CantidadSeleccionada, 6, MidpointRounding.AwayFromZero);
                    prorrateoSeleccionado[item] = new NotaItemCalculo(precioLibre, totalLinea);
                }
            }

            // The map is replaced as a whole rather than modified in place.
            _prorrateoSeleccionado = prorrateoSeleccionado;

            bool esComprobanteC = AfipNotaHelper.EsComprobanteTipoC(_factura.TipoCbte ?? 0);
            decimal totalSeleccionadoCalculado = Math.Round(resultado.TotalConIva, 2, MidpointRounding.AwayFromZero);

            // Type C vouchers put the whole total into NetoGravado, with no VAT, exempt amount or
            // rate list.
            if(esComprobanteC)
            {
                decimal totalSinIva = totalSeleccionadoCalculado;
                NetoGravado = totalSinIva;
                Iva = 0m;
                Exento = 0m;
                ImpTotConc = 0m;
                _alicuotasAfip = new List<AlicIva>();
            }
            else
            {
                // Positive rates add into NetoGravado and Iva, the zero-rate base goes into
                // Exento, and ImpTotConc stays 0.
                NetoGravado = resultado.TotalesPorAlicuota
                    .Where(t => t.Alicuota > 0m)
                    .Sum(t => t.BaseNeta);

                Iva = resultado.TotalesPorAlicuota
                    .Where(t => t.Alicuota > 0m)
                    .Sum(t => t.Iva);

                Exento = resultado.TotalesPorAlicuota
                    .Where(t => t.Alicuota == 0m)
                    .Sum(t => t.BaseNeta);

                ImpTotConc = 0m;

                // The rate list uses only positive rates mapped to AFIP codes. Math.Round without
                // a mode rounds midpoints to even, unlike the away-from-zero rounding used
                // elsewhere here.
                _alicuotasAfip = resultado.TotalesPorAlicuota
                    .Where(t => t.Alicuota > 0m)
                    .Select(t => new AlicIva(AfipNotaHelper.MapearAlicuotaPorcentajeACodigoAfip(t.Alicuota), Math.Round(t.BaseNeta, 2), Math.Round(t.Iva, 2)))
                    .ToList();
            }

            // TotalNuevosItems is zero on this path; the applied discount and surcharge are stored
            // before ActualizarMensajeAjusteGlobal runs.
            TotalSeleccionado = totalSeleccionadoCalculado;
            TotalNuevosItems = 0m;
            DescuentoAplicadoSeleccion = descuento;
            RecargoAplicadoSeleccion = recargo;
            ActualizarMensajeAjusteGlobal();
        }
    }
}
