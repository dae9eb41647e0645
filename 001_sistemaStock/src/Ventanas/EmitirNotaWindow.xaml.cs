/*
 * Code-behind for a WPF wizard window that issues a note against a sale and its invoice. The
 * constructor builds an EmitirNotaViewModel from the app's services and makes it the DataContext.
 * Each button handler logs through AppLog and then calls into that view model. The window keeps
 * itself inside the screen's work area: size changes and changes to CurrentStep or
 * MostrarPagosDebito merge into at most one queued call to WindowWorkAreaHelper.EnsureVisible at a
 * time. On close the handlers are unhooked and the view model is asked to release unconfirmed
 * reservations without waiting for it to finish.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Ventanas
{
    public partial class EmitirNotaWindow : Window
    {
        private readonly EmitirNotaViewModel _viewModel;
        /// <summary>
        /// True while a Background-priority ApplyWorkAreaConstraints call is queued and has not yet
        /// run, so further requests do not queue more calls.
        /// </summary>
        private bool _pendingWorkAreaUpdate;
        /// <summary>
        /// True only while EnsureVisible runs, so a nested ApplyWorkAreaConstraints call returns at
        /// once. A deferred request queued meanwhile still runs later.
        /// </summary>
        private bool _applyingWorkArea;

        public EmitirNotaWindow(long ventaId, FacturaAfip factura, bool facturaEsFiscal)
        {
            InitializeComponent();

            // The database helper goes through DocumentOriginScope.Bind before the view model
            // receives it.
            var dbHelper = DocumentOriginScope.Bind(App.ServiceProvider.GetRequiredService<IDatabaseHelper>());
            var afipService = App.ServiceProvider.GetRequiredService<IAfipService>();

            _viewModel = new EmitirNotaViewModel(ventaId, factura, dbHelper, afipService, facturaEsFiscal);
            DataContext = _viewModel;

            // OnEmitirNotaWindowLoaded unsubscribes itself, so the initial focus on the motivo box
            // happens only on the first Loaded.
            Loaded += OnEmitirNotaWindowLoaded;
            SizeChanged += OnWindowSizeChanged;
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;

            AppLog.Info("Notas", "AbrirAsistente", "Se abrio el asistente de notas.", "OK", extra: new System.Collections.Generic.Dictionary<string, string>
            {
                ["VentaId"] = ventaId.ToString(CultureInfo.InvariantCulture),
                ["FacturaId"] = factura.Id.ToString(CultureInfo.InvariantCulture),
                ["FacturaFiscal"] = facturaEsFiscal ? "Si" : "No"
            });
        }

        /// <summary>
        /// Runs an immediate work-area pass with the first rendered content. It then awaits
        /// InitializeAsync and queues a second pass, because the loaded data can change how much
        /// each step's scroll viewer needs.
        /// </summary>
        protected override async void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            RequestWorkAreaUpdate(immediate: true);
            await _viewModel.InitializeAsync();
            RequestWorkAreaUpdate(immediate: false);
        }

        private void OnEmitirNotaWindowLoaded(object sender, RoutedEventArgs e)
        {
            Loaded -= OnEmitirNotaWindowLoaded;
            FocusMotivoTextBox(selectAllText: true);
        }

        /// <summary>
        /// Removing both handlers stops the view model and later resizes from reaching a closed
        /// window.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            SizeChanged -= OnWindowSizeChanged;
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            AppLog.Info("Notas", "CerrarAsistente", "Se cerro el asistente de notas.", "OK");
            // The returned task is discarded, so the window finishes closing without waiting for
            // the reservations to be released.
            _ = _viewModel.LiberarReservasNoConfirmadasAsync();
        }

        private void OnWindowSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The event is filtered here, but RequestWorkAreaUpdate's pending flag still merges
            // bursts of resizes into one deferred pass.
            if (e.HeightChanged || e.WidthChanged)
            {
                RequestWorkAreaUpdate();
            }
        }

        private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only a step change or a change to MostrarPagosDebito can change the visible
            // content's height, so only these two properties trigger a work-area pass.
            if (e.PropertyName == nameof(EmitirNotaViewModel.CurrentStep) ||
                e.PropertyName == nameof(EmitirNotaViewModel.MostrarPagosDebito))
            {
                RequestWorkAreaUpdate();
            }
        }

        /// <summary>
        /// With immediate set, the pass runs synchronously and any pending flag is cleared.
        /// Otherwise only the first request queues a Background-priority call. For example, five
        /// SizeChanged events before the dispatcher idles queue one ApplyWorkAreaConstraints, and
        /// the other four return at the pending check.
        /// </summary>
        private void RequestWorkAreaUpdate(bool immediate = false)
        {
            if (immediate)
            {
                _pendingWorkAreaUpdate = false;
                ApplyWorkAreaConstraints();
                return;
            }

            if (_pendingWorkAreaUpdate)
            {
                return;
            }

            _pendingWorkAreaUpdate = true;
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(ApplyWorkAreaConstraints));
        }

        private void ApplyWorkAreaConstraints()
        {
            if (_applyingWorkArea)
            {
                return;
            }

            // The pending flag is cleared before the work runs, so a request made during or after
            // EnsureVisible queues a new pass instead of being dropped.
            _pendingWorkAreaUpdate = false;
            _applyingWorkArea = true;

            try
            {
                // The finally block resets the reentry flag even if EnsureVisible throws, so later
                // passes are not blocked for good.
                WindowWorkAreaHelper.EnsureVisible(this, ShouldExpandToWorkAreaHeight());
            }
            finally
            {
                _applyingWorkArea = false;
            }
        }

        /// <summary>
        /// Chooses the scroll viewer of the current step (0, 1 or 2) and reports whether the
        /// content overflows it. Any other step returns false.
        /// </summary>
        private bool ShouldExpandToWorkAreaHeight()
        {
            ScrollViewer? scrollViewer = _viewModel.CurrentStep switch
            {
                0 => DatosScrollViewer,
                1 => AjustesScrollViewer,
                2 => ResumenScrollViewer,
                _ => null
            };

            if (scrollViewer == null)
            {
                return false;
            }

            // A ScrollableHeight of 1 or less does not count by itself. For example, 0.5 with the
            // vertical bar not visible gives false, while 3 gives true.
            if (scrollViewer.ScrollableHeight > 1)
            {
                return true;
            }

            return scrollViewer.ComputedVerticalScrollBarVisibility == Visibility.Visible;
        }

        /// <summary>
        /// Changing the note type moves focus back to the motivo box and selects its text.
        /// </summary>
        private void TipoNotaRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            FocusMotivoTextBox(selectAllText: true);
        }


        /// <summary>
        /// Opens ClienteDialog with null to create a client. It does nothing if the dialog is
        /// cancelled or returns no Cliente. A non-blank error string from the view model is shown
        /// as a warning; blank or null means success.
        /// </summary>
        private async void NuevoClienteCuentaCorriente_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new ClienteDialog(null)
            {
                Owner = this
            };

            if (dialog.ShowDialog() != true || dialog.ClienteEditado is not Cliente cliente)
            {
                return;
            }

            var error = await _viewModel.GuardarClienteCuentaCorrienteAsync(cliente);
            if (!string.IsNullOrWhiteSpace(error))
            {
                CustomMessageBox.Show(this, error, "Clientes", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// The null check covers a call made before the named element exists. Focus is set at
        /// ContextIdle priority so that visibility and IsEnabled bindings have settled first. Text
        /// is selected only if Focus succeeded.
        /// </summary>
        private void FocusMotivoTextBox(bool selectAllText)
        {
            if (MotivoTextBox == null)
            {
                return;
            }

            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!MotivoTextBox.IsVisible || !MotivoTextBox.IsEnabled)
                {
                    return;
                }

                if (!MotivoTextBox.Focus())
                {
                    return;
                }

                if (selectAllText)
                {
                    MotivoTextBox.SelectAll();
                }
            }), DispatcherPriority.ContextIdle);
        }

        private void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            AppLog.Info("Notas", "CancelarAsistente", "El usuario cancelo la emision de la nota.", "OK", extra: new System.Collections.Generic.Dictionary<string, string>
            {
                ["PasoActual"] = _viewModel.CurrentStep.ToString(CultureInfo.InvariantCulture)
            });
            // The step that was open at cancel time is logged above, before DialogResult is set to
            // false and the window closed.
            DialogResult = false;
            Close();
        }

        private void Anterior_Click(object sender, RoutedEventArgs e)
        {
            AppLog.Info("Notas", "RetrocederPaso", "Se retrocede un paso en el asistente.", "OK", extra: new System.Collections.Generic.Dictionary<string, string>
            {
                ["PasoActual"] = _viewModel.CurrentStep.ToString(CultureInfo.InvariantCulture)
            });
            // The step is logged before Retroceder, so the log shows the step being left.
            _viewModel.Retroceder();
        }

        /// <summary>
        /// ButtonActionGuard.Enter gives a scope that is disposed when the method ends, including
        /// after the await. When it reports Skipped, the click does nothing. Steps 0 and 1 advance.
        /// Step 2 emits the note, asking first for confirmation if a current-account client is
        /// required and none is chosen.
        /// </summary>
        private async void AccionPrincipal_Click(object sender, RoutedEventArgs e)
        {
            using var accionUnica = ButtonActionGuard.Enter(sender, "Emitir nota");

            if (accionUnica.Skipped)
            {
                return;
            }

            if (_viewModel.CurrentStep < 2)
            {
                AppLog.Info("Notas", "AvanzarPaso", "Se avanza un paso en el asistente.", "OK", extra: new System.Collections.Generic.Dictionary<string, string>
                {
                    ["PasoActual"] = _viewModel.CurrentStep.ToString(CultureInfo.InvariantCulture)
                });
                _viewModel.Avanzar();
                return;
            }

            if (_viewModel.RequiereConfirmacionClienteCuentaCorriente)
            {
                var advertencia =
                    "Elegiste aplicar la nota de crédito a la cuenta corriente, pero no seleccionaste ningún cliente.\n\n" +
                    "Si continuás, la nota se emitirá sin acreditar el importe en ninguna cuenta corriente.\n\n" +
                    "¿Querés continuar igualmente?";
                var confirmacion = CustomMessageBox.Show(this, advertencia, "Cliente de cuenta corriente sin seleccionar",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (confirmacion != MessageBoxResult.Yes)
                {
                    AppLog.Info("Notas", "ConfirmarSinClienteCuentaCorriente",
                        "El usuario volvió a seleccionar el cliente de cuenta corriente.", "OK");
                    // Answering anything but Yes returns the wizard to step 0 instead of emitting.
                    _viewModel.CurrentStep = 0;
                    return;
                }

                AppLog.Advertencia("Notas", "ConfirmarSinClienteCuentaCorriente",
                    "El usuario confirmó emitir la nota de crédito a cuenta corriente sin cliente seleccionado.", "OK");
            }

            // On success the message is shown and the window closes with true through
            // DialogWindowHelper. On failure a message is logged and shown only if it is
            // non-blank, so an empty failure message leaves the window open silently.
            var resultado = await _viewModel.EmitirAsync();
            if (resultado.Exito)
            {
                AppLog.Info("Notas", "EmitirNota", "La nota se emitio correctamente.", "OK");
                CustomMessageBox.Show(resultado.Mensaje,
                    "Notas",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                DialogWindowHelper.CerrarConResultado(this, true);
                return;
            }

            if (!string.IsNullOrWhiteSpace(resultado.Mensaje))
            {
                AppLog.Advertencia("Notas", "EmitirNota", "La nota no se pudo emitir.", "FALLA", extra: new System.Collections.Generic.Dictionary<string, string>
                {
                    ["Motivo"] = resultado.Mensaje
                });
                CustomMessageBox.Show(resultado.Mensaje,
                    "Notas",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        private async void AgregarProductoDebito_Click(object sender, RoutedEventArgs e)
        {
            // The handler runs only when a debit note is selected; otherwise the click is ignored.
            if (!_viewModel.EsDebitoSeleccionado)
            {
                return;
            }

            try
            {
                // The price list of the first existing item seeds the product dialog, or 1 when
                // there are no items yet.
                int listaIdInicial = _viewModel.Items.Count > 0 ? _viewModel.Items[0].ListaPrecioId : 1;

                // The dialog receives a callback that forwards a product, quantity and price-list
                // id to AgregarNuevoItemDesdeProductoAsync.
                var dialog = new AddProductoVenta(
                    null,
                    null,
                    async (producto, cantidad, listaId) => await _viewModel.AgregarNuevoItemDesdeProductoAsync(producto, cantidad, listaId),
                    null,
                    false,
                    listaIdInicial)
                {
                    Owner = this
                };

                bool? dialogResult = dialog.ShowDialog();

                // The item is added and logged here only when the dialog returns true and
                // Resultado has a value.
                if (dialogResult == true && dialog.Resultado != null)
                {
                    var (producto, cantidad, listaId) = dialog.Resultado.Value;
                    await _viewModel.AgregarNuevoItemDesdeProductoAsync(producto, cantidad, listaId);
                    AppLog.Info("Notas", "AgregarProductoDebito", "Se agrego un producto a la nota de debito.", "OK", extra: new System.Collections.Generic.Dictionary<string, string>
                    {
                        ["ProductoId"] = producto.Id.ToString(CultureInfo.InvariantCulture),
                        ["Cantidad"] = cantidad.ToString(CultureInfo.InvariantCulture),
                        ["ListaPrecioId"] = listaId.ToString(CultureInfo.InvariantCulture)
                    });
                }
            }
            catch (Exception ex)
            {
                AppLog.Error("Notas", "AgregarProductoDebito", "Error al agregar producto a la nota de debito.", ex, "FALLA");
                CustomMessageBox.Show(
                    "No fue posible agregar el producto seleccionado: " + ex.Message,
                    "Notas",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void AgregarManualDebito_Click(object sender, RoutedEventArgs e)
        {
            if (!_viewModel.EsDebitoSeleccionado)
            {
                return;
            }

            try
            {
                var dialog = new IngresoManual
                {
                    Owner = this
                };

                // A blank product name is ignored even when the dialog returns true.
                if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.ProductoName))
                {
                    _viewModel.AgregarNuevoItemManual(dialog.ProductoName, dialog.Precio, dialog.Cantidad, dialog.AlicuotaIvaPct);
                    AppLog.Info("Notas", "AgregarItemManualDebito", "Se agrego un item manual a la nota de debito.", "OK", extra: new System.Collections.Generic.Dictionary<string, string>
                    {
                        ["Descripcion"] = dialog.ProductoName,
                        ["Cantidad"] = dialog.Cantidad.ToString(CultureInfo.InvariantCulture),
                        ["Precio"] = dialog.Precio.ToString(CultureInfo.InvariantCulture)
                    });
                }
            }
            catch (Exception ex)
            {
                AppLog.Error("Notas", "AgregarItemManualDebito", "Error al agregar un item manual a la nota de debito.", ex, "FALLA");
                CustomMessageBox.Show(
                    "No pudimos registrar el ítem manual: " + ex.Message,
                    "Notas",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Requires a debit note, an idle view model and a positive total of new items in ARS. A
        /// total of 0 or less shows an informational message instead of opening the dialog.
        /// </summary>
        private void AplicarAjusteDebito_Click(object sender, RoutedEventArgs e)
        {
            if (!_viewModel.EsDebitoSeleccionado)
            {
                return;
            }

            if (_viewModel.IsBusy)
            {
                return;
            }

            decimal totalRef = _viewModel.TotalNuevosItemsEnArs;
            if (totalRef <= 0m)
            {
                CustomMessageBox.Show(
                    "Para aplicar un ajuste primero agregá productos nuevos a la nota.",
                    "Ajuste no disponible",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            string monedaActual = _viewModel.MonedaActualItems;
            decimal cotizacionActual = _viewModel.CotizacionMonedaActual;
            // The ARS total is passed through CurrencyHelper.ConvertAmount with the current items'
            // currency and rate, rounded to 2 decimals. The dialog receives both amounts.
            decimal totalRefOriginal = CurrencyHelper.ConvertAmount(totalRef, monedaActual, cotizacionActual, 2);

            var dialog = new AjusteVentana(totalRef, totalRefOriginal, monedaActual, cotizacionActual)
            {
                Owner = this
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            decimal ajuste = dialog.Ajuste;
            // A zero adjustment is treated as no change, and nothing is logged.
            if (ajuste == 0)
            {
                return;
            }

            // When the view model rejects the adjustment, its message is logged and shown only if
            // non-blank. Either way the method returns without the success log.
            if (!_viewModel.IntentarAgregarAjusteDebito(ajuste, out string mensaje))
            {
                if (!string.IsNullOrWhiteSpace(mensaje))
                {
                    AppLog.Advertencia("Notas", "AjusteDebito", "No se pudo aplicar el ajuste de debito.", "FALLA", extra: new System.Collections.Generic.Dictionary<string, string>
                    {
                        ["Motivo"] = mensaje,
                        ["AjusteArs"] = ajuste.ToString(CultureInfo.InvariantCulture)
                    });
                    CustomMessageBox.Show(
                        mensaje,
                        "Ajuste no aplicado",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }

                return;
            }

            AppLog.Info("Notas", "AjusteDebito", "Se aplico un ajuste a la nota de debito.", "OK", extra: new System.Collections.Generic.Dictionary<string, string>
            {
                ["AjusteArs"] = ajuste.ToString(CultureInfo.InvariantCulture)
            });
        }

        private void AddPagoDebito_Click(object sender, RoutedEventArgs e)
        {
            // Payments can only be added when the view model says the note needs them.
            if (!_viewModel.RequierePagosNota)
            {
                return;
            }

            _viewModel.AgregarPagoDebito();
            AppLog.Info("Notas", "AgregarPagoDebito", "Se agrego un pago a la nota de debito.", "OK");
        }

        private void RemovePagoDebito_Click(object sender, RoutedEventArgs e)
        {
            // The remove button's DataContext is the PagoDetalle of its row. Any other sender or
            // context is ignored.
            if (sender is FrameworkElement element && element.DataContext is PagoDetalle pagoDetalle)
            {
                _viewModel.QuitarPagoDebito(pagoDetalle);
                AppLog.Info("Notas", "QuitarPagoDebito", "Se quito un pago de la nota de debito.", "OK", extra: new System.Collections.Generic.Dictionary<string, string>
                {
                    ["Metodo"] = pagoDetalle.Metodo,
                    ["Monto"] = pagoDetalle.Monto.ToString(CultureInfo.InvariantCulture)
                });
            }
        }

        private void MetodoPagoDebito_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The payment recalculation and its log are skipped unless the note requires payments.
            if (!_viewModel.RequierePagosNota)
            {
                return;
            }

            _viewModel.ActualizarPagosDebito();
            AppLog.Info("Notas", "ActualizarPagosDebito", "Se actualizan los medios de liquidación de la nota.", "OK");
        }

        private void NuevosItemsDataGrid_PreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e)
        {
            // Only the column whose header is exactly the string "Cantidad" is handled; a header
            // that is not a string never matches.
            if (!(e.Column.Header as string is var header &&
                  header != null &&
                  string.Equals(header, "Cantidad", StringComparison.Ordinal)))
            {
                return;
            }

            var tb = FindCantidadEditor(e.EditingElement);
            if (tb != null)
            {
                // Focus and select-all are queued at Input priority so they run after the editing
                // element has been placed in the cell.
                tb.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
                {
                    tb.Focus();
                    tb.SelectAll();
                }));
            }
        }

        /// <summary>
        /// Makes a single click on an editable Cantidad cell enter edit mode. It focuses the cell,
        /// selects its row, and starts editing with the click event, which it marks handled. If
        /// BeginEdit throws NullReferenceException, the edit is cancelled instead.
        /// </summary>
        private void CantidadCell_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not DataGridCell cell || cell.IsEditing || cell.IsReadOnly)
            {
                return;
            }

            if (cell.DataContext == null)
            {
                return;
            }

            if (!cell.IsFocused)
            {
                cell.Focus();
            }

            if (!cell.IsSelected)
            {
                var row = cell.FindAncestor<DataGridRow>();
                if (row != null && !row.IsSelected)
                {
                    row.IsSelected = true;
                }
            }

            var grid = cell.FindAncestor<DataGrid>();
            if (grid != null)
            {
                try
                {
                    grid.BeginEdit(e);
                    e.Handled = true;
                }
                catch (NullReferenceException)
                {
                    grid.CancelEdit();
                }
            }
        }

        /// <summary>
        /// The first click on an editor without keyboard focus is consumed and turned into a Focus
        /// call, so the click does not place a caret and undo the select-all done on focus.
        /// </summary>
        private void CantidadEditTextBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is TextBox tb && !tb.IsKeyboardFocusWithin)
            {
                e.Handled = true;
                tb.Focus();
            }
        }

        private void CantidadEditTextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is TextBox tb)
            {
                tb.SelectAll();
            }
        }

        /// <summary>
        /// When the editor already has focus at load time, GotKeyboardFocus may already have fired,
        /// so the text is selected here instead.
        /// </summary>
        private void CantidadEditTextBox_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox tb && tb.IsKeyboardFocusWithin)
            {
                tb.SelectAll();
            }
        }

        /// <summary>
        /// Finds the editor in one of three ways. It returns the element itself if it is a TextBox.
        /// For a ContentPresenter, it applies the template so the named CantidadEditTextBox exists
        /// and then looks it up. Otherwise it falls back to the first descendant TextBox, and
        /// returns null if there is none.
        /// </summary>
        private static TextBox? FindCantidadEditor(FrameworkElement editingElement)
        {
            if (editingElement is TextBox direct)
            {
                return direct;
            }

            if (editingElement is ContentPresenter cp)
            {
                cp.ApplyTemplate();
                if (cp.ContentTemplate?.FindName("CantidadEditTextBox", cp) is TextBox tb)
                {
                    return tb;
                }
            }

            return editingElement.FindDescendant<TextBox>();
        }
    }
}
