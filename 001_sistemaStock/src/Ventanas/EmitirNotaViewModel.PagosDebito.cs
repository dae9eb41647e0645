/*
 * Computes the totals of a debit or credit note from its item lines, keeps the principal
 * associated voucher's amount in step with them, manages the note's payment rows, validates each
 * wizard step and builds the emission request. RecalcularTotalesDebito splits valid items into
 * global adjustments and normal lines and passes them to IvaCalculationHelper. It then writes
 * TotalSeleccionado, the tax breakdown fields and _alicuotasAfip, which ConstruirRequest later
 * reads unchanged. Payment rows live in PagosDebito, and collection and row change events both
 * route through ActualizarPagosDebito. That method rewrites row flags under the
 * _actualizandoPagosDebito guard and raises notifications for the derived payment properties.
 * ValidarPaso gathers the messages of a step into one text, and in step 2 it checks payments only
 * after the associated vouchers pass.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Ventanas
{
    internal sealed partial class EmitirNotaViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Only lines with EsValido set are counted. Adjustment lines (EsAjuste) are not taxed as
        /// lines; they are summed into a gross surcharge from positive totals and a gross discount
        /// from the absolute value of negative totals, and the IVA helper spreads both over the
        /// normal lines. Every branch ends with SincronizarImportePrincipal, so the principal
        /// voucher amount follows the new total.
        /// </summary>
        private void RecalcularTotalesDebito()
        {
            var itemsValidos = NuevosItems.Where(i => i.EsValido).ToList();

            // With no valid items every total and the aliquot list are reset. The principal amount
            // is still synced, but with the full invoice total rather than zero.
            if (itemsValidos.Count == 0)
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
                SincronizarImportePrincipal(_totalFactura);
                return;
            }

            var ajustesGlobales = itemsValidos.Where(i => i.EsAjuste).ToList();

            // For example, adjustments of +10 and -3.456 give recargoBruto 10 and descuentoBruto
            // 3.456, which the rounding below turns into 3.46.
            decimal recargoBruto = ajustesGlobales
                .Where(i => i.TotalLinea > 0m)
                .Sum(i => i.TotalLinea);
            decimal descuentoBruto = ajustesGlobales
                .Where(i => i.TotalLinea < 0m)
                .Sum(i => Math.Abs(i.TotalLinea));

            descuentoBruto = Math.Round(descuentoBruto, 2, MidpointRounding.AwayFromZero);
            recargoBruto = Math.Round(recargoBruto, 2, MidpointRounding.AwayFromZero);

            var lineasNormales = itemsValidos
                .Where(i => !i.EsAjuste)
                .Select(i => new IvaCalculationHelper.LineaInput(i.Cantidad, i.PrecioUnitario, i.AlicuotaIva))
                .ToList();

            // Type C vouchers carry no separate IVA, so in that case the whole amount goes into
            // NetoGravado and the aliquot list stays empty. A missing TipoCbte is passed as 0.
            bool esCreditoTipoC = AfipNotaHelper.EsComprobanteTipoC(_factura.TipoCbte ?? 0);
            // Sum of all valid lines including adjustments; it is only used in the adjustment-only
            // branch below.
            var totalNuevosItemsFactura = Math.Round(
                itemsValidos.Sum(i => i.TotalLinea),
                2,
                MidpointRounding.AwayFromZero);

            // Only adjustment lines exist, so there is nothing to spread them over and their net
            // sum, clamped at zero, becomes the total. For example, +50 and -20 give 30, while -20
            // alone gives 0. For non-C vouchers the amount is reported as a not-taxed concept
            // (ImpTotConc) with no IVA.
            if (lineasNormales.Count == 0)
            {
                decimal totalSinAjuste = Math.Round(Math.Max(0m, totalNuevosItemsFactura), 2, MidpointRounding.AwayFromZero);

                if (esCreditoTipoC)
                {
                    NetoGravado = totalSinAjuste;
                    ImpTotConc = 0m;
                }
                else
                {
                    NetoGravado = 0m;
                    ImpTotConc = totalSinAjuste;
                }

                Iva = 0m;
                Exento = 0m;
                _alicuotasAfip = new List<AlicIva>();
                TotalSeleccionado = totalSinAjuste;
                TotalNuevosItems = totalSinAjuste;
                DescuentoAplicadoSeleccion = descuentoBruto;
                RecargoAplicadoSeleccion = recargoBruto;
                AjusteGlobalMensaje = null;
                SincronizarImportePrincipal(totalSinAjuste);
                return;
            }

            // The helper receives the normal lines together with the rounded discount and
            // surcharge. It returns per-aliquot bases and IVA plus TotalConIva.
            var resultado = IvaCalculationHelper.Calcular(lineasNormales, descuentoBruto, recargoBruto);

            if (esCreditoTipoC)
            {
                var totalC = Math.Round(resultado.TotalConIva, 2, MidpointRounding.AwayFromZero);

                NetoGravado = totalC;
                Iva = 0m;
                Exento = 0m;
                ImpTotConc = 0m;
                _alicuotasAfip = new List<AlicIva>();
            }
            else
            {
                // Positive aliquots feed NetoGravado and Iva, while zero-rate bases go to Exento.
                // Each sum is rounded after adding, so it can differ by cents from the sum of the
                // individually rounded values in _alicuotasAfip.
                NetoGravado = Math.Round(
                    resultado.TotalesPorAlicuota
                        .Where(t => t.Alicuota > 0m)
                        .Sum(t => t.BaseNeta),
                    2,
                    MidpointRounding.AwayFromZero);
                Iva = Math.Round(
                    resultado.TotalesPorAlicuota
                        .Where(t => t.Alicuota > 0m)
                        .Sum(t => t.Iva),
                    2,
                    MidpointRounding.AwayFromZero);
                Exento = Math.Round(
                    resultado.TotalesPorAlicuota
                        .Where(t => t.Alicuota == 0m)
                        .Sum(t => t.BaseNeta),
                    2,
                    MidpointRounding.AwayFromZero);
                ImpTotConc = 0m;
                // One AlicIva is produced per positive aliquot. AfipNotaHelper maps the percentage
                // to its code, and the base and tax are rounded individually.
                _alicuotasAfip = resultado.TotalesPorAlicuota
                    .Where(t => t.Alicuota > 0m)
                    .Select(t => new AlicIva(
                        AfipNotaHelper.MapearAlicuotaPorcentajeACodigoAfip(t.Alicuota),
                        Math.Round(t.BaseNeta, 2, MidpointRounding.AwayFromZero),
                        Math.Round(t.Iva, 2, MidpointRounding.AwayFromZero)))
                    .ToList();
            }

            // The total is the helper's TotalConIva rounded to 2 decimals, not the sum of the
            // rounded parts above.
            var totalCalculado = Math.Round(resultado.TotalConIva, 2, MidpointRounding.AwayFromZero);
            TotalSeleccionado = totalCalculado;
            TotalNuevosItems = totalCalculado;
            DescuentoAplicadoSeleccion = descuentoBruto;
            RecargoAplicadoSeleccion = recargoBruto;
            AjusteGlobalMensaje = null;
            SincronizarImportePrincipal(totalCalculado);
        }

        /// <summary>
        /// Writes the total into the Importe text of the principal associated voucher unless the
        /// user has typed their own value. _importePrincipalAutogenerado remembers the last text
        /// this method wrote. When it is null and the field already holds a different non-blank
        /// text, the field is treated as user-entered and left alone. If there is no principal
        /// voucher, the remembered text is cleared.
        /// </summary>
        private void SincronizarImportePrincipal(decimal total)
        {
            var principal = ComprobantesAsociados.FirstOrDefault(c => c.EsPrincipal);
            if (principal == null)
            {
                _importePrincipalAutogenerado = null;
                return;
            }

            decimal importeObjetivo;
            // For debit notes the principal always targets the original invoice total and ignores
            // the total passed in.
            if (_tipoNota == AfipNotaTipo.Debito)
            {
                importeObjetivo = _totalFactura;
            }
            else
            {
                importeObjetivo = total;
            }

            var normalizado = Math.Round(Math.Max(0m, importeObjetivo), 2, MidpointRounding.AwayFromZero);
            // Zero or negative targets become an empty string. Positive targets use
            // current-culture N2 formatting; for example, 1234.5 becomes "1.234,50" under an es-AR
            // culture.
            string texto = normalizado > 0m ? normalizado.ToString("N2", CultureInfo.CurrentCulture) : string.Empty;

            if (_importePrincipalAutogenerado == null && !string.IsNullOrWhiteSpace(principal.Importe)
                && !string.Equals(principal.Importe, texto, StringComparison.CurrentCulture))
            {
                return;
            }

            if (string.Equals(principal.Importe, texto, StringComparison.CurrentCulture))
            {
                _importePrincipalAutogenerado = texto;
                return;
            }

            // _actualizandoImportePrincipal is raised around the write so other handlers can tell
            // this change from user input. The finally block restores it even if the setter
            // throws.
            _actualizandoImportePrincipal = true;
            try
            {
                principal.Importe = texto;
                _importePrincipalAutogenerado = texto;
            }
            finally
            {
                _actualizandoImportePrincipal = false;
            }
        }

        /// <summary>
        /// Seeds a single payment row only when the list is empty, using the placeholder method and
        /// the current TotalSeleccionado clamped at zero. MontoText uses invariant culture, so
        /// 1234.5 becomes "1234.5".
        /// </summary>
        private void EnsurePagosDebitoInicializados()
        {
            if (PagosDebito.Count > 0)
                return;

            var metodoInicial = MetodoPagoSeleccionPlaceholder;
            var montoInicial = Math.Round(Math.Max(0m, TotalSeleccionado), 2, MidpointRounding.AwayFromZero);
            PagosDebito.Add(new PagoDetalle
            {
                Metodo = metodoInicial,
                Monto = montoInicial,
                MontoText = montoInicial.ToString(CultureInfo.InvariantCulture)
            });
        }

        /// <summary>
        /// New rows start at zero with the placeholder method. The Add raises the collection
        /// handler, which refreshes the row flags.
        /// </summary>
        public void AgregarPagoDebito()
        {
            var metodoInicial = MetodoPagoSeleccionPlaceholder;
            PagosDebito.Add(new PagoDetalle
            {
                Metodo = metodoInicial,
                Monto = 0m,
                MontoText = "0"
            });
        }

        /// <summary>
        /// Removal raises the collection handler. If that empties the list while payments are
        /// required, a default row is seeded again.
        /// </summary>
        public void QuitarPagoDebito(PagoDetalle pago)
        {
            if (pago == null)
                return;

            if (PagosDebito.Contains(pago))
                PagosDebito.Remove(pago);
        }

        /// <summary>
        /// When payments are not required, only the notifications are raised. Otherwise row flags
        /// and forced amounts are rewritten first, so the notified values already reflect them.
        /// </summary>
        public void ActualizarPagosDebito()
        {
            if (!RequierePagosNota)
            {
                NotifyPagosDebitoChanged();
                return;
            }

            UpdatePagosDebitoFlags();
            RecalcPagosDebito();
        }

        /// <summary>
        /// Added rows are subscribed and removed rows unsubscribed, so only rows currently in the
        /// list trigger recalculation. An emptied list with payments required is refilled instead
        /// of recalculated; the Add inside EnsurePagosDebitoInicializados raises this handler
        /// again, which then takes the normal path.
        /// </summary>
        private void OnPagosDebitoCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (PagoDetalle item in e.NewItems)
                    item.PropertyChanged += PagoDebito_PropertyChanged;
            }
            if (e.OldItems != null)
            {
                foreach (PagoDetalle item in e.OldItems)
                    item.PropertyChanged -= PagoDebito_PropertyChanged;
            }

            if (PagosDebito.Count == 0 && RequierePagosNota)
            {
                EnsurePagosDebitoInicializados();
                return;
            }

            ActualizarPagosDebito();
            OnPropertyChanged(nameof(TienePagosDebito));
        }

        /// <summary>
        /// Changes made while UpdatePagosDebitoFlags writes Monto are ignored; otherwise they would
        /// re-enter ActualizarPagosDebito from inside its own loop. Only changes to Metodo and
        /// Monto trigger a refresh.
        /// </summary>
        private void PagoDebito_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (_actualizandoPagosDebito)
                return;

            if (e.PropertyName == nameof(PagoDetalle.Metodo) || e.PropertyName == nameof(PagoDetalle.Monto))
                ActualizarPagosDebito();
        }

        /// <summary>
        /// The first row gets IsFirst and every later row shows a remove button. The amount is
        /// shown when a real method is chosen and either there are several rows or the method is
        /// Efectivo, compared case-insensitively. A single non-cash row with a chosen method is
        /// forced to the note total; for example, a total of 1500.456 gives Monto 1500.46. Rows
        /// still on the placeholder keep their amount.
        /// </summary>
        private void UpdatePagosDebitoFlags()
        {
            if (!RequierePagosNota)
                return;

            _actualizandoPagosDebito = true;
            try
            {
                bool multiple = PagosDebito.Count > 1;
                decimal montoNotaObjetivo = Math.Round(Math.Max(0m, TotalSeleccionado), 2, MidpointRounding.AwayFromZero);

                for (int i = 0; i < PagosDebito.Count; i++)
                {
                    var pago = PagosDebito[i];
                    pago.IsFirst = i == 0;
                    pago.ShowRemove = i > 0;

                    bool placeholderPendiente = MetodoPagoSeleccionPendiente(pago.Metodo);
                    bool mostrarMonto = !placeholderPendiente
                                       && (multiple || (pago.Metodo ?? string.Empty).Equals("Efectivo", StringComparison.OrdinalIgnoreCase));
                    pago.ShowMonto = mostrarMonto;

                    if (!mostrarMonto && !placeholderPendiente)
                    {
                        pago.Monto = montoNotaObjetivo;
                        pago.MontoText = montoNotaObjetivo.ToString(CultureInfo.InvariantCulture);
                    }
                }
            }
            finally
            {
                _actualizandoPagosDebito = false;
            }
        }

        private void RecalcPagosDebito()
        {
            NotifyPagosDebitoChanged();
        }

        /// <summary>
        /// A method counts as pending when it is blank or, after trimming, equals the placeholder
        /// ignoring case.
        /// </summary>
        private static bool MetodoPagoSeleccionPendiente(string? metodo)
        {
            if (string.IsNullOrWhiteSpace(metodo))
                return true;

            return string.Equals(metodo.Trim(), MetodoPagoSeleccionPlaceholder, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Raises change notifications for every derived payment property the UI binds to, so they
        /// are re-read after any row or flag change.
        /// </summary>
        private void NotifyPagosDebitoChanged()
        {
            OnPropertyChanged(nameof(TienePagosDebito));
            OnPropertyChanged(nameof(PagosDebitoDetalle));
            OnPropertyChanged(nameof(MetodoPagoResumen));
            OnPropertyChanged(nameof(MetodoPagoDb));
            OnPropertyChanged(nameof(MontoPagadoDebito));
            OnPropertyChanged(nameof(MontoPagadoDebitoTexto));
            OnPropertyChanged(nameof(DiferenciaPagosDebito));
            OnPropertyChanged(nameof(DiferenciaPagosDebitoTexto));
            OnPropertyChanged(nameof(MostrarDiferenciaPagosDebito));
            OnPropertyChanged(nameof(MostrarPagosDebito));
        }

        /// <summary>
        /// Payments are checked only when they are required and the total is positive. A 0.05
        /// tolerance applies in both directions: with a total of 100.00, 99.96 passes and 99.94
        /// fails. Overpayment is rejected for several rows or for a single non-cash row, while a
        /// single Efectivo row may exceed the total.
        /// </summary>
        private bool PagosDebitoValidos(out string? error)
        {
            error = null;

            if (!RequierePagosNota || TotalSeleccionado <= 0m)
                return true;

            if (PagosDebito.Count == 0)
            {
                error = "Agregá al menos un método de pago para la nota.";
                return false;
            }

            // The checks run in a fixed order, so only the first failing rule becomes the error
            // message.
            if (PagosDebito.Any(p => MetodoPagoSeleccionPendiente(p.Metodo)))
            {
                error = "Elegí un método de pago en cada fila.";
                return false;
            }

            if (PagosDebito.Any(p => p.Monto < 0m))
            {
                error = "Los montos de los métodos de pago no pueden ser negativos.";
                return false;
            }

            var totalRegistrado = MontoPagadoDebito;
            var totalNota = Math.Round(Math.Max(0m, TotalSeleccionado), 2, MidpointRounding.AwayFromZero);

            if (totalRegistrado + 0.05m < totalNota)
            {
                error = "Los montos registrados no cubren el total de la nota.";
                return false;
            }

            if (PagosDebito.Count > 1 && totalRegistrado - 0.05m > totalNota)
            {
                error = "Los montos registrados superan el total de la nota.";
                return false;
            }

            if (PagosDebito.Count == 1 && !(PagosDebito[0].Metodo ?? string.Empty).Equals("Efectivo", StringComparison.OrdinalIgnoreCase)
                && totalRegistrado - 0.05m > totalNota)
            {
                error = "El monto informado supera el total de la nota.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// The discount takes precedence: when both amounts are positive, only the discount message
        /// is shown. Amounts are formatted in the invoice's display currency.
        /// </summary>
        private void ActualizarMensajeAjusteGlobal()
        {
            string mensaje = null;

            if (DescuentoAplicadoSeleccion > 0m)
            {
                mensaje = $"Incluye descuento proporcional de {CurrencyFormatter.Format(DescuentoAplicadoSeleccion, _monedaFacturaDisplay)}.";
            }
            else if (RecargoAplicadoSeleccion > 0m)
            {
                mensaje = $"Incluye recargo proporcional de {CurrencyFormatter.Format(RecargoAplicadoSeleccion, _monedaFacturaDisplay)}.";
            }

            AjusteGlobalMensaje = mensaje;
        }

        /// <summary>
        /// Uses the same precedence for the original sale's gross discount and surcharge.
        /// </summary>
        private void ActualizarMensajeVentaOriginal()
        {
            string mensaje = null;

            if (_descuentoBrutoVenta > 0m)
            {
                mensaje = $"La venta original incluye un descuento de {CurrencyFormatter.Format(_descuentoBrutoVenta, _monedaFacturaDisplay)}.";
            }
            else if (_recargoBrutoVenta > 0m)
            {
                mensaje = $"La venta original incluye un recargo de {CurrencyFormatter.Format(_recargoBrutoVenta, _monedaFacturaDisplay)}.";
            }

            AjusteVentaOriginalMensaje = mensaje;
        }

        private string ObtenerMensajeValidacionItems()
        {
            return _tipoNota == AfipNotaTipo.Debito
                ? "Agregá al menos un producto nuevo para la nota."
                : "Seleccioná al menos un ítem para ajustar.";
        }

        /// <summary>
        /// Returns true when no messages were gathered. With setMessage, the result or null is also
        /// written to ErrorMessage, which clears an earlier error. Steps other than 0, 1 and 2
        /// always pass, and the omitir flags skip the motive and item-total checks.
        /// </summary>
        private bool ValidarPaso(int step, bool setMessage, bool omitirValidacionMotivo = false, bool omitirValidacionItems = false)
        {
            List<string> errores = null;

            // Creates the list lazily and drops blank messages, so a blank message alone leaves
            // the step valid.
            void AgregarError(string mensaje)
            {
                if (errores == null)
                    errores = new List<string>();
                if (!string.IsNullOrWhiteSpace(mensaje))
                    errores.Add(mensaje);
            }

            switch (step)
            {
                case 0:
                    if (_tipoNota == AfipNotaTipo.Ninguna)
                        AgregarError("Seleccioná el tipo de nota.");
                    break;
                case 1:
                    if (!omitirValidacionItems && TotalSeleccionado <= 0m)
                    {
                        AgregarError(ObtenerMensajeValidacionItems());
                    }

                    if (EsCreditoSeleccionado)
                    {
                        var modalidadActual = _modalidadCredito;
                        if (string.Equals(modalidadActual, "CuentaCorriente", StringComparison.OrdinalIgnoreCase)
                            && !PuedeAplicarACuentaCorriente)
                        {
                            AgregarError("Para aplicar el importe a cuenta corriente necesitás un cliente registrado.");
                        }
                    }

                    if (FormatoSeleccionado == null)
                    {
                        AgregarError("Elegí un formato de impresión.");
                    }
                    else if (!EsCantidadCopiasValida(out var mensajeCopiasPaso1))
                    {
                        AgregarError(mensajeCopiasPaso1 ?? "Indicá una cantidad de copias válida.");
                    }

                    // When ValidarComprobantes fails and messages are wanted, the detail reuses
                    // its text in ErrorMessage or the first non-blank entry of
                    // ErroresComprobantes, falling back to a generic text.
                    if (!ValidarComprobantes(setMessage))
                    {
                        if (setMessage)
                        {
                            var detalle = ErrorMessage;
                            if (string.IsNullOrWhiteSpace(detalle))
                                detalle = ErroresComprobantes.FirstOrDefault(e => !string.IsNullOrWhiteSpace(e));
                            if (detalle == null)
                                detalle = "Verificá los comprobantes asociados.";

                            AgregarError(detalle);
                        }
                        else
                        {
                            AgregarError("Verificá los comprobantes asociados.");
                        }
                    }
                    break;
                case 2:
                    if (!omitirValidacionMotivo && string.IsNullOrWhiteSpace(_motivo))
                        AgregarError("Ingresá un motivo para la nota.");
                    if (!omitirValidacionItems && TotalSeleccionado <= 0m)
                        AgregarError(ObtenerMensajeValidacionItems());
                    if (FormatoSeleccionado == null)
                    {
                        AgregarError("Elegí un formato de impresión.");
                    }
                    else if (!EsCantidadCopiasValida(out var mensajeCopias))
                    {
                        AgregarError(mensajeCopias ?? "Indicá una cantidad de copias válida.");
                    }

                    if (!ValidarComprobantes(setMessage))
                    {
                        if (setMessage)
                        {
                            var detalle = ErrorMessage;
                            if (string.IsNullOrWhiteSpace(detalle))
                                detalle = ErroresComprobantes.FirstOrDefault(e => !string.IsNullOrWhiteSpace(e));
                            if (detalle == null)
                                detalle = "Verificá los comprobantes asociados.";

                            AgregarError(detalle);
                        }
                        else
                        {
                            AgregarError("Verificá los comprobantes asociados.");
                        }
                    }
                    else if (RequierePagosNota && !PagosDebitoValidos(out var errorPagos))
                    {
                        AgregarError(errorPagos ?? "Verificá los métodos de pago de la nota.");
                    }
                    break;
            }

            string? mensajeFinal = null;
            // A single error is shown as is; several become a heading followed by one bulleted
            // line per error.
            if (errores != null && errores.Count > 0)
            {
                if (errores.Count == 1)
                    mensajeFinal = errores[0];
                else
                    mensajeFinal = "Revisá los siguientes puntos:" + Environment.NewLine
                        + string.Join(Environment.NewLine, errores.Select(e => "• " + e));
            }

            if (setMessage)
                ErrorMessage = mensajeFinal;

            return mensajeFinal == null;
        }

        /// <summary>
        /// The A4 copy options allow 1 to 3 copies, and other formats allow 1 to 5.
        /// </summary>
        private bool EsCantidadCopiasValida(out string? mensaje)
        {
            mensaje = null;
            var cantidad = CantidadCopias;

            if (UsaOpcionesCopiasA4)
            {
                if (cantidad >= 1 && cantidad <= 3)
                    return true;

                mensaje = "Seleccioná una opción válida de copias para el formato A4.";
                return false;
            }

            if (cantidad >= 1 && cantidad <= 5)
                return true;

            mensaje = "Indicá una cantidad de copias entre 1 y 5.";
            return false;
        }

        /// <summary>
        /// For fiscal emission, the note's voucher type and letter come from the invoice type and
        /// the note type, and the method throws if no mapping exists. Non-fiscal emission uses type
        /// 0 and an empty letter. Every failure surfaces as InvalidOperationException, so callers
        /// must catch it.
        /// </summary>
        private AfipFacturaRequest ConstruirRequest(out List<AsociadoParsed> asociadosParsed)
        {
            int cbteTipo = 0;
            if (!EmitirComoNoFiscal)
            {
                if (!AfipNotaHelper.TryMapNotaDesdeFactura(_factura.TipoCbte ?? 0, _tipoNota, out cbteTipo, out var letra))
                    throw new InvalidOperationException("No se pudo determinar el código ARCA de la nota.");
                NotaLetra = letra;
            }
            else
            {
                NotaLetra = string.Empty;
            }

            // Parses the associated voucher rows with setMessage enabled; if parsing fails,
            // building the request is aborted.
            if (!TryConstruirComprobantes(out asociadosParsed, setMessage: true))
                throw new InvalidOperationException("No se pudieron validar los comprobantes asociados.");

            // Only parsed vouchers with a positive type are sent as associated vouchers. A missing
            // date falls back to the invoice date, and the receiver document comes from the
            // invoice.
            var cbtesAsoc = asociadosParsed
                .Where(asoc => asoc.Tipo > 0)
                .Select(asoc => new CbteAsoc(
                    asoc.Tipo,
                    asoc.PuntoVenta,
                    asoc.Numero,
                    AfipNotaHelper.ObtenerCuitEmisorParaCbteAsoc(Settings.Default.CuitEmisor),
                    asoc.Fecha ?? _fechaFactura,
                    _factura.DocTipoReceptor,
                    _factura.DocNroReceptor))
                .ToList();

            var importesAsociados = new List<NotaImporteAsociado>(asociadosParsed.Count);
            bool validarImportesAsociados = DebeValidarMontosAsociados();
            foreach (var asoc in asociadosParsed)
            {
                var importeSeleccionado = asoc.Importe;

                // The principal voucher of a debit note always uses the invoice total. For credit
                // notes, the principal falls back to the invoice total only when no amount was
                // parsed.
                if (asoc.EsPrincipal && _tipoNota == AfipNotaTipo.Debito)
                {
                    importeSeleccionado = _totalFactura;
                }
                else if (!importeSeleccionado.HasValue && asoc.EsPrincipal)
                {
                    importeSeleccionado = _totalFactura;
                }

                // A voucher without an amount is an error only when DebeValidarMontosAsociados is
                // true; otherwise it is left out of the amounts list.
                if (!importeSeleccionado.HasValue)
                {
                    if (validarImportesAsociados)
                    {
                        var descripcion = FormatearDescripcionComprobante(asoc);
                        throw new InvalidOperationException($"Falta ingresar el importe del comprobante {descripcion}.");
                    }

                    continue;
                }

                // The sign is dropped before rounding, so -150.555 becomes 150.56. A zero amount
                // throws under validation and is skipped otherwise.
                var importeNormalizado = Math.Round(Math.Abs(importeSeleccionado.Value), 2, MidpointRounding.AwayFromZero);
                if (validarImportesAsociados && importeNormalizado <= 0m)
                {
                    var descripcion = FormatearDescripcionComprobante(asoc);
                    throw new InvalidOperationException($"El importe del comprobante {descripcion} debe ser mayor a cero.");
                }

                if (importeNormalizado <= 0m)
                {
                    continue;
                }

                importesAsociados.Add(new NotaImporteAsociado(
                    asoc.Tipo,
                    asoc.PuntoVenta,
                    asoc.Numero,
                    importeNormalizado,
                    asoc.EsPrincipal));
            }

            // A blank receiver name or address is sent as null.
            var nombreReceptor = string.IsNullOrWhiteSpace(_factura.NombreReceptor) ? null : _factura.NombreReceptor;
            var domicilioReceptor = string.IsNullOrWhiteSpace(_factura.DomicilioReceptor) ? null : _factura.DomicilioReceptor;

            // Arguments follow the request constructor's order, and the literal zeros and nulls
            // are passed on every call. A missing PtoVta becomes 0, Concepto 1, DocTipoReceptor 99
            // and DocNroReceptor 0. The totals and aliquots are those left by the last run of
            // RecalcularTotalesDebito.
            return new AfipFacturaRequest(
                _ventaId,
                _factura.PtoVta ?? 0,
                cbteTipo,
                0,
                _factura.Concepto ?? 1,
                _factura.DocTipoReceptor ?? 99,
                _factura.DocNroReceptor ?? 0,
                nombreReceptor,
                _factura.CondicionIVAReceptor,
                domicilioReceptor,
                null,
                TotalSeleccionado,
                NetoGravado,
                Iva,
                Exento,
                0m,
                ImpTotConc,
                _alicuotasAfip,
                DateTime.Now,
                FechaServicioDesde: null,
                FechaServicioHasta: null,
                FechaVencimientoPago: null,
                _monedaFactura,
                ObtenerCotizacionPreferida(null),
                ComprobantesAsociados: cbtesAsoc,
                OtrosTributos: null,
                TipoNota: _tipoNota,
                MotivoNota: string.IsNullOrWhiteSpace(_motivo) ? null : _motivo.Trim(),
                EsAnulacion: false,
                PeriodoAsociado: null,
                RequiereValidacionMontoAsociado: true,
                MensajesPrevios: string.IsNullOrWhiteSpace(_observaciones) ? null : new[] { _observaciones.Trim() },
                ComprobantesAsociadosMontos: importesAsociados,
                UsuarioEmisor: App.CurrentUser?.Username?.Trim(),
                MetodoPago: MetodoPagoDb,
                NotaNumeroInterno: null,
                ModalidadCredito: ModalidadCreditoParaPersistir,
                ClienteIdCuentaCorriente: EsCreditoCuentaCorrienteSeleccionado ? _clienteIdReceptor : null,
                RequiereRevisionAntesDeReemitir: false,
                ReceptorCorregido: false);
        }
    }
}
