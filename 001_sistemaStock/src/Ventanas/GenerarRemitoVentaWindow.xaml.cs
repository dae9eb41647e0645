/*
 * Lets an operator choose how much of each still-pending sale line goes on a delivery note, then
 * saves the note and produces its outputs. On load the window reads the sale header, its lines and
 * the quantities already delivered. It builds one FilaItem per line that still has a positive
 * balance and binds these rows to the grid, and every row change reruns Validar, which sets the
 * form error and enables the Continue button. The cell-edit handlers filter keystrokes and pastes
 * and check each typed amount against the row balance, restoring the value captured at
 * BeginningEdit when an amount is rejected. Continuar_Click opens CrearDocumentoNoFiscalWindow for
 * delivery details, and GenerarRemitoAsync then inserts the Remito and runs the follow-up steps in
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using sistemaStock.Converters;
using sistemaStock.Models;
using sistemaStock.Helpers;
using sistemaStock.Services;

namespace sistemaStock.Ventanas
{
    /// <summary>
    /// Permite seleccionar cantidades pendientes de una venta y generar remitos parciales.
    /// </summary>
    public partial class GenerarRemitoVentaWindow : Window
    {
        /// <summary>
        /// Source sale, set once in the constructor; it is used for every query and is stored as
        /// VentaOrigenId on the note.
        /// </summary>
        private readonly long _ventaId;
        /// <summary>
        /// Stays null until Window_Loaded has read the sale; Continuar_Click returns early while it
        /// is null, so a failed load can never produce a note.
        /// </summary>
        private Venta? _ventaCabecera;
        private readonly IDatabaseHelper _dbHelper;
        /// <summary>
        /// Guards Window_Loaded so its queries and event wiring run only once, even if the Loaded
        /// event is raised again.
        /// </summary>
        private bool _cargaIniciada;
        /// <summary>
        /// Quantity the row had when its cell entered edit mode; RestaurarCantidadOriginal writes
        /// it back when an edit is rejected. It is one shared field, so it only holds a value for
        /// the cell currently being edited.
        /// </summary>
        private decimal _cantidadOriginal;

        /// <summary>
        /// Identificador del remito generado cuando el operador confirma el dialogo.
        /// </summary>
        public long RemitoGeneradoId { get; private set; }

        /// <summary>
        /// Inicializa la ventana con la venta origen que se desea remitir.
        /// </summary>
        public GenerarRemitoVentaWindow(long ventaId)
        {
            InitializeComponent();
            DataContext = this;
            _ventaId = ventaId;
            try
            {
                // If resolving the helper from App.ServiceProvider throws, a NullDatabaseHelper is
                // used instead, so the constructor itself does not fail; what the later loads
                // return then depends on that class.
                _dbHelper = DocumentOriginScope.Bind(Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<IDatabaseHelper>(App.ServiceProvider));
            }
            catch
            {
                _dbHelper = new NullDatabaseHelper();
            }
            // Placeholder text and a disabled Continue button remain until Window_Loaded fills the
            // grid and Validar decides the button state.
            txtVentaInfo.Text = "Cargando datos de la venta...";
            btnContinuar.IsEnabled = false;
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Set before the first await, so a second Loaded event that arrives while the queries
            // are still running also returns here.
            if (_cargaIniciada) { return; }
            _cargaIniciada = true;
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try
            {
                var venta = await _dbHelper.GetVentaCabeceraAsync(_ventaId);
                // A missing header is turned into an exception so that the catch below logs it,
                // reports it, shows the message and closes the window.
                if (venta is null) { throw new InvalidOperationException("No se encontro la venta indicada."); }

                // A null line list is treated as empty, which ends in the "no pending quantities"
                // message instead of an exception.
                var items = await _dbHelper.GetVentaItemsByVentaIdAsync(_ventaId) ?? new List<VentaItem>();
                // Dictionary keyed by VentaItem.Id holding the quantity already delivered; lines
                // missing from it count as 0 in the projection below.
                var remitado = await _dbHelper.GetCantidadesRemitidasAsync(_ventaId);

                _ventaCabecera = venta;
                txtVentaInfo.Text = $"Venta {venta.IdentificadorSucursal} · {venta.FechaHora:dd/MM/yyyy HH:mm}" +
                                    (string.IsNullOrWhiteSpace(venta.RazonSocialReceptor) ? string.Empty : " · " + venta.RazonSocialReceptor);

                // Example: a line sold 10 with 4 already delivered becomes a row with Saldo 6 and
                // a preset quantity of 6, while a line sold 5 with 5 delivered has Saldo 0 and is
                // dropped by the Where filter.
                var filas = items.Select(i =>
                {
                    var yaRemitido = remitado.TryGetValue(i.Id, out var acumulado) ? acumulado : 0m;
                    return new FilaItem(i, yaRemitido);
                })
                .Where(f => f.Saldo > 0m)
                .ToList();

                // The bound list is the only store of rows; the Filas property reads the same
                // objects back from ItemsSource.
                dgItems.ItemsSource = filas;
                foreach (var fila in filas)
                {
                    // Any row property change (quantity, text or error) reruns Validar. The
                    // explicit call that follows covers the initial state, which raises no events.
                    fila.PropertyChanged += (_, _) => Validar();
                }
                Validar();

                if (filas.Count == 0)
                {
                    txtErrorFormulario.Text = "La venta no tiene cantidades pendientes para remitir.";
                    txtErrorFormulario.Visibility = Visibility.Visible;
                }

                // The cursor is released before thumbnails start loading so the grid is usable
                // while images arrive; the finally block resets it again for the error path.
                Mouse.OverrideCursor = null;
                // Thumbnails load in parallel. CargarMiniaturaAsync catches its own resolve
                // errors, so a failed image keeps the placeholder and does not reach the catch
                // below.
                await Task.WhenAll(filas.Select(fila => fila.CargarMiniaturaAsync()));
                // The operator may close the window while thumbnails are still loading, so the
                // grid is only refreshed if the window is still loaded.
                if (IsLoaded)
                {
                    dgItems.Items.Refresh();
                }
            }
            catch (Exception ex)
            {
                // Any load failure is logged with the sale id, reported without waiting, shown to
                // the operator, and the window is then closed.
                AppLog.Error("Remitos", "GenerarRemito.CargarVenta",
                    "No se pudo cargar la venta para generar el remito.", ex, "FALLA",
                    extra: new Dictionary<string, string> { ["VentaId"] = _ventaId.ToString(System.Globalization.CultureInfo.InvariantCulture) });
                _ = ErrorReportHelper.SendErrorReportAsync(ex);
                CustomMessageBox.Show(this,
                    "No se pudo cargar la venta para generar el remito: " + ex.Message,
                    "Remito", MessageBoxButton.OK, MessageBoxImage.Error);
                Close();
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Builds a new list on each access; it is empty before the grid is bound. The elements are
        /// the bound row objects themselves, so changes made through them show in the grid.
        /// </summary>
        private List<FilaItem> Filas => dgItems.ItemsSource?.Cast<FilaItem>().ToList() ?? new List<FilaItem>();

        /// <summary>
        /// Finaliza la edición de cantidades al hacer clic fuera de la grilla.
        /// </summary>
        private void Window_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A click anywhere outside the grid commits an open quantity edit, so a value still
            // sitting in the editor is not left out of validation.
            if (!dgItems.IsLoaded || e.OriginalSource is not DependencyObject source)
            {
                return;
            }

            // Clicks inside the grid are left to the grid's own editing logic.
            if (ReferenceEquals(source, dgItems)
                || VisualTreeHelpers.FindAncestor<System.Windows.Controls.DataGrid>(source) == dgItems)
            {
                return;
            }

            if (!DataGridEditDismissBehavior.HasPendingTransactionState(dgItems))
            {
                return;
            }

            // When pending edits cannot be finalized, the click is marked handled so it does not
            // reach the control under the mouse while the edit is still open.
            if (!DataGridEditDismissBehavior.FinalizePendingEditsSafely(dgItems))
            {
                e.Handled = true;
                return;
            }

            // Keyboard focus is cleared later, at Input priority, and only if the grid still holds
            // focus by then, so a focus change caused by this same click is not undone.
            Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    if (!dgItems.IsLoaded || !dgItems.IsKeyboardFocusWithin)
                    {
                        return;
                    }

                    System.Windows.Input.Keyboard.ClearFocus();
                }),
                System.Windows.Threading.DispatcherPriority.Input);
        }

        private void DgItems_BeginningEdit(object? sender, System.Windows.Controls.DataGridBeginningEditEventArgs e)
        {
            // Only the quantity column is tracked; edits in other columns do not touch
            // _cantidadOriginal.
            if (!ReferenceEquals(e.Column, colCantidadRemitir) || e.Row.Item is not FilaItem fila)
            {
                return;
            }

            // Captures the value that RestaurarCantidadOriginal will write back if the edit is
            // rejected, and clears any earlier error on this row.
            _cantidadOriginal = fila.CantidadElegida;
            fila.EstablecerError(null);
        }

        private void DgItems_PreparingCellForEdit(object? sender, System.Windows.Controls.DataGridPreparingCellForEditEventArgs e)
        {
            if (!ReferenceEquals(e.Column, colCantidadRemitir))
            {
                return;
            }

            var editor = FindCantidadEditor(e.EditingElement);
            if (editor is null)
            {
                return;
            }

            // Focus and select-all are queued at Background priority so they run after the editing
            // element has been loaded and laid out; selecting the text lets the first keystroke
            // replace the whole value.
            editor.Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    editor.Focus();
                    editor.SelectAll();
                }),
                System.Windows.Threading.DispatcherPriority.Background);
        }

        private void DgItems_CellEditEnding(object? sender, System.Windows.Controls.DataGridCellEditEndingEventArgs e)
        {
            // Cancelled edits keep the row as it was; only commits on the quantity column are
            // checked.
            if (e.EditAction == System.Windows.Controls.DataGridEditAction.Cancel
                || !ReferenceEquals(e.Column, colCantidadRemitir)
                || e.Row.Item is not FilaItem fila)
            {
                return;
            }

            var editor = FindCantidadEditor(e.EditingElement);
            // On failure TryObtenerCantidadEditada has already restored the original value and
            // shown a dialog; setting e.Cancel keeps the cell in edit mode.
            if (!TryObtenerCantidadEditada(fila, editor, out var cantidad))
            {
                fila.EstablecerError("La cantidad ingresada no es válida. Revisá el valor.");
                e.Cancel = true;
                return;
            }

            // Stores the checked value, which is then run through PesoHelper.AjustarAPeso. The
            // editor text is replaced with the row's formatted text so it shows the stored value
            // rather than what was typed.
            fila.EstablecerCantidad(cantidad);
            if (editor is not null)
            {
                editor.Text = fila.CantidadTexto;
            }
        }

        /// <summary>
        /// Makes one click start editing: an editable cell not yet in edit mode is focused, its row
        /// is selected, and BeginEdit receives the mouse event.
        /// </summary>
        private void RemitoEditableCell_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is not System.Windows.Controls.DataGridCell cell || cell.IsEditing || cell.IsReadOnly)
            {
                return;
            }

            if (cell.DataContext is null)
            {
                return;
            }

            if (!cell.IsFocused)
            {
                cell.Focus();
            }

            if (!cell.IsSelected)
            {
                var row = VisualTreeHelpers.FindAncestor<System.Windows.Controls.DataGridRow>(cell);
                if (row is not null && !row.IsSelected)
                {
                    row.IsSelected = true;
                }
            }

            var grid = VisualTreeHelpers.FindAncestor<System.Windows.Controls.DataGrid>(cell);
            if (grid is null)
            {
                return;
            }

            // A NullReferenceException raised by BeginEdit is caught and the edit is cancelled, so
            // the click leaves the grid out of edit mode instead of propagating the exception.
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

        /// <summary>
        /// The first click on an unfocused box is consumed and only focuses it, so placing the
        /// caret does not undo the select-all performed in GotKeyboardFocus.
        /// </summary>
        private void RemitoInlineTextBox_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is System.Windows.Controls.TextBox textBox && !textBox.IsKeyboardFocusWithin)
            {
                e.Handled = true;
                textBox.Focus();
            }
        }

        private void RemitoInlineTextBox_GotKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            if (sender is System.Windows.Controls.TextBox textBox)
            {
                textBox.SelectAll();
            }
        }

        /// <summary>
        /// Covers an editor that already holds focus when it loads, which means GotKeyboardFocus
        /// will not fire for it again.
        /// </summary>
        private void RemitoInlineTextBox_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.TextBox textBox && textBox.IsKeyboardFocusWithin)
            {
                textBox.SelectAll();
            }
        }

        private void RemitoCantidadEditTextBox_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            if (sender is System.Windows.Controls.TextBox textBox)
            {
                // Blocks any keystroke whose resulting text EsEntradaCantidadPermitida would
                // reject.
                e.Handled = !EsEntradaCantidadPermitida(textBox, e.Text);
            }
        }

        private void RemitoCantidadEditTextBox_Paste(object sender, DataObjectPastingEventArgs e)
        {
            // Pastes that carry no string data are cancelled outright; string pastes go through
            // the same check as typed input.
            if (sender is not System.Windows.Controls.TextBox textBox
                || !e.DataObject.GetDataPresent(typeof(string)))
            {
                e.CancelCommand();
                return;
            }

            var texto = (string)e.DataObject.GetData(typeof(string));
            if (!EsEntradaCantidadPermitida(textBox, texto))
            {
                e.CancelCommand();
            }
        }

        /// <summary>
        /// Updates the row error on every keystroke; because EstablecerError raises
        /// PropertyChanged, Validar refreshes the form message and the Continue button as the
        /// operator types.
        /// </summary>
        private void RemitoCantidadEditTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (sender is System.Windows.Controls.TextBox textBox && textBox.DataContext is FilaItem fila)
            {
                fila.EstablecerError(ObtenerErrorCantidad(fila, textBox.Text));
            }
        }

        /// <summary>
        /// Without an editor the current text of the row is checked and cantidad keeps its value;
        /// with an editor the typed text is parsed and tested. Every failure restores the original
        /// value and shows a modal warning. Example with Saldo 6: typing 7 gives 7 &gt; 6.000001,
        /// so it is rejected; typing 6 is accepted.
        /// </summary>
        private bool TryObtenerCantidadEditada(FilaItem fila, System.Windows.Controls.TextBox? editor, out decimal cantidad)
        {
            cantidad = fila.CantidadElegida;
            if (editor is null)
            {
                var errorActual = ObtenerErrorCantidad(fila, fila.CantidadTexto);
                if (errorActual is not null)
                {
                    RestaurarCantidadOriginal(fila, null);
                    MostrarErrorCantidad(errorActual);
                    return false;
                }

                return true;
            }

            if (!NumberParsingHelper.TryParseCantidad(editor.Text, out var cantidadIngresada)
                || cantidadIngresada < 0m)
            {
                RestaurarCantidadOriginal(fila, editor);
                MostrarErrorCantidad("Ingresá una cantidad numérica mayor o igual a cero.");
                return false;
            }

            // The same PesoHelper adjustment is applied to Saldo in FilaItem, so both sides of the
            // comparison are adjusted alike; the 0.000001 margin leaves room for tiny decimal
            // differences.
            cantidadIngresada = PesoHelper.AjustarAPeso(cantidadIngresada);
            if (cantidadIngresada > fila.Saldo + 0.000001m)
            {
                RestaurarCantidadOriginal(fila, editor);
                MostrarErrorCantidad("La cantidad no puede superar el saldo disponible (" + fila.SaldoTexto + ").");
                return false;
            }

            cantidad = cantidadIngresada;
            return true;
        }

        /// <summary>
        /// Writing through EstablecerCantidad also clears the row error and raises change events,
        /// so Validar runs once more.
        /// </summary>
        private void RestaurarCantidadOriginal(FilaItem fila, System.Windows.Controls.TextBox? editor)
        {
            fila.EstablecerCantidad(_cantidadOriginal);
            if (editor is not null)
            {
                editor.Text = fila.CantidadTexto;
            }
        }

        /// <summary>
        /// Same rules as TryObtenerCantidadEditada, but with no dialog and no state change; it
        /// returns null when the text is valid. Blank text counts as an error, while "0" is valid
        /// and means the line is skipped.
        /// </summary>
        private string? ObtenerErrorCantidad(FilaItem fila, string? texto)
        {
            if (string.IsNullOrWhiteSpace(texto))
            {
                return "Ingresá una cantidad o usá 0 para no remitir este artículo.";
            }

            if (!NumberParsingHelper.TryParseCantidad(texto, out var cantidad) || cantidad < 0m)
            {
                return "Ingresá una cantidad numérica mayor o igual a cero.";
            }

            cantidad = PesoHelper.AjustarAPeso(cantidad);
            return cantidad <= fila.Saldo + 0.000001m
                ? null
                : "Máximo disponible: " + fila.SaldoTexto + ".";
        }

        /// <summary>
        /// Checks the text the box would hold after the input replaces the current selection.
        /// Example: text "12", caret at 2, input "5" gives "125", which is accepted only if
        /// NumberParsingHelper.TryParseCantidad parses it to a non-negative value.
        /// </summary>
        private static bool EsEntradaCantidadPermitida(System.Windows.Controls.TextBox textBox, string entrada)
        {
            // Empty input, such as an empty composition, is always let through.
            if (string.IsNullOrEmpty(entrada))
            {
                return true;
            }

            // Only digits, '.' and ',' pass, so minus signs, spaces and letters are refused before
            // any parsing is done.
            if (entrada.Any(ch => !char.IsDigit(ch) && ch != '.' && ch != ','))
            {
                return false;
            }

            var resultado = textBox.Text.Remove(textBox.SelectionStart, textBox.SelectionLength);
            resultado = resultado.Insert(textBox.SelectionStart, entrada);
            if (string.IsNullOrWhiteSpace(resultado))
            {
                return true;
            }

            return NumberParsingHelper.TryParseCantidad(resultado, out var decimalParcial) && decimalParcial >= 0m;
        }

        /// <summary>
        /// The editing element may be the TextBox itself, a ContentPresenter built from a template,
        /// or some other element containing the TextBox; each form is tried in that order.
        /// </summary>
        private static System.Windows.Controls.TextBox? FindCantidadEditor(object editingElement)
        {
            if (editingElement is System.Windows.Controls.TextBox directTextBox)
            {
                return directTextBox;
            }

            if (editingElement is System.Windows.Controls.ContentPresenter presenter)
            {
                // Applying the template first makes sure its content exists before FindName looks
                // for the named editor box.
                presenter.ApplyTemplate();
                if (presenter.ContentTemplate?.FindName("CantidadRemitirEditTextBox", presenter) is System.Windows.Controls.TextBox namedTextBox)
                {
                    return namedTextBox;
                }
            }

            // Falls back to the first TextBox found among the descendants, and returns null when
            // the element is not a FrameworkElement.
            return editingElement is FrameworkElement element
                ? VisualTreeHelpers.FindDescendant<System.Windows.Controls.TextBox>(element)
                : null;
        }

        private void MostrarErrorCantidad(string mensaje)
        {
            CustomMessageBox.Show(this,
                mensaje,
                "Cantidad a remitir",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        /// <summary>
        /// Actualiza textos de error y habilitación del botón Continuar.
        /// </summary>
        private void Validar()
        {
            // Rules, in order of priority: an empty grid shows its own message; otherwise the
            // first row error is shown; otherwise a prompt appears when every quantity is 0.
            // Example: rows holding 0 and 2 with no errors give an empty, hidden message and an
            // enabled button.
            var filas = Filas;
            var hayCantidad = filas.Any(f => f.CantidadElegida > 0m);
            var primerError = filas.Select(f => f.ErrorCantidad).FirstOrDefault(e => !string.IsNullOrWhiteSpace(e));
            txtErrorFormulario.Text = filas.Count == 0
                ? "La venta no tiene cantidades pendientes para remitir."
                : primerError ?? (hayCantidad ? string.Empty : "Ingresá al menos una cantidad a remitir.");
            txtErrorFormulario.Visibility = string.IsNullOrWhiteSpace(txtErrorFormulario.Text)
                ? Visibility.Collapsed
                : Visibility.Visible;
            btnContinuar.IsEnabled = hayCantidad && primerError is null;
        }

        /// <summary>
        /// Toma las filas con cantidad asignada y abre el asistente de identificación y salida.
        /// </summary>
        private async void Continuar_Click(object sender, RoutedEventArgs e)
        {
            // Commits the cell and then the row so a value still open in the editor reaches its
            // FilaItem before Validar runs; a rejected value leaves its row error set, and that
            // error keeps the button disabled.
            dgItems.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Cell, true);
            dgItems.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
            Validar();
            if (!btnContinuar.IsEnabled || _ventaCabecera is null) { return; }

            // Rows with quantity 0 are left off the note.
            var filas = Filas.Where(f => f.CantidadElegida > 0m).ToList();
            if (filas.Count == 0) { return; }

            try
            {
                // Disabling the button keeps a second click from opening another wizard; the
                // finally block re-enables it through Validar when nothing was saved.
                btnContinuar.IsEnabled = false;
                // Each line is rounded before summing, the same way RemitoItem.Importe is computed
                // later, so Subtotal equals the sum of the item amounts. Example: 12.345 × 3 =
                // 37.035, which rounds away from zero to 37.04.
                var subtotal = filas.Sum(f => Math.Round(ObtenerPrecioUnitario(f.VentaItemOrigen) * f.CantidadElegida, 2, MidpointRounding.AwayFromZero));
                // A blank currency defaults to ARS. USD is shown with no prefix and a " USD"
                // suffix; every other currency gets a "$" prefix.
                var moneda = string.IsNullOrWhiteSpace(_ventaCabecera.MonedaId) ? "ARS" : _ventaCabecera.MonedaId;
                var prefijo = moneda.Equals("USD", StringComparison.OrdinalIgnoreCase) ? string.Empty : "$";
                var sufijo = moneda.Equals("USD", StringComparison.OrdinalIgnoreCase) ? " USD" : string.Empty;
                // Client, address, today's date, name and document number are taken from the sale
                // header to prefill the wizard; the document number is written in invariant
                // culture.
                var datosIniciales = new CrearDocumentoNoFiscalWindow.RemitoDatosIniciales(
                    _ventaCabecera.ClienteId,
                    _ventaCabecera.DomicilioReceptor,
                    DateTime.Today,
                    _ventaCabecera.RazonSocialReceptor,
                    _ventaCabecera.NroDocReceptor?.ToString(System.Globalization.CultureInfo.InvariantCulture));
                var wizard = new CrearDocumentoNoFiscalWindow(
                    subtotal, moneda, prefijo, sufijo, false, false, true,
                    CrearDocumentoNoFiscalWindow.DocumentoNoFiscal.Remito,
                    bloquearTab: true,
                    remitoInicial: datosIniciales);
                wizard.Owner = this;
                // A cancelled wizard, or one that returns no RemitoSolicitud, ends here; the
                // finally block then re-enables Continue.
                if (wizard.ShowDialog() != true || wizard.ResultadoRemito is not CrearDocumentoNoFiscalWindow.RemitoSolicitud solicitud)
                {
                    return;
                }

                await GenerarRemitoAsync(_ventaCabecera, filas, solicitud, subtotal, moneda);
            }
            catch (Exception ex)
            {
                // GenerarRemitoAsync handles its own exceptions, so this mainly catches failures
                // while preparing or showing the wizard.
                AppLog.Error("Remitos", "GenerarRemito.Finalizar",
                    "No se pudo abrir o finalizar el remito.", ex, "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["VentaId"] = _ventaId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        ["Filas"] = filas.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    });
                _ = ErrorReportHelper.SendErrorReportAsync(ex);
                CustomMessageBox.Show(this,
                    "No se pudo finalizar el remito: " + ex.Message,
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // After a save the window closes with a result and RemitoGeneradoId is non-zero,
                // so Validar is skipped; otherwise it restores the button state.
                if (IsVisible && RemitoGeneradoId == 0)
                {
                    Validar();
                }
            }
        }

        /// <summary>
        /// Builds the note from the sale header, the wizard request and the chosen rows, and
        /// inserts it before anything else runs. From the moment InsertRemitoAsync returns an id,
        /// every later failure counts as "saved with warning", so nothing can lead the operator to
        /// issue the same note twice.
        /// </summary>
        private async Task GenerarRemitoAsync(
            Venta ventaCabecera,
            IReadOnlyList<FilaItem> filas,
            CrearDocumentoNoFiscalWindow.RemitoSolicitud solicitud,
            decimal subtotal,
            string moneda)
        {
            try
            {
                Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                // The note is created as issued, with no stock effect, no discount or surcharge
                // and TotalFinal equal to Subtotal. A rate of 0 or less becomes 1. ClienteId is 0
                // when the client is not identified or has no id. Issuer data comes from Settings,
                // with non-positive numbers and the minimum date turned into empty strings. Items
                // copy the sale line, with ProductoId null when 0 or less and MontoIvaItem at 0.
                var remito = new Remito
                {
                    FechaHora = DateTime.Now,
                    NumeroInterno = string.Empty,
                    Origen = RemitoOrigen.Venta,
                    Estado = RemitoEstado.Emitido,
                    ImpactaStock = false,
                    VentaOrigenId = _ventaId,
                    MostrarPrecios = solicitud.MostrarPrecios,
                    MonedaId = moneda,
                    MonedaCotizacion = ventaCabecera.MonedaCotizacion <= 0m ? 1m : ventaCabecera.MonedaCotizacion,
                    Subtotal = subtotal,
                    Descuento = 0m,
                    Recargo = 0m,
                    TotalFinal = subtotal,
                    ListaPrecioId = ventaCabecera.ListaPrecioId,
                    ClienteId = solicitud.IdentificarCliente ? solicitud.Cliente.ClienteId ?? 0 : 0,
                    RazonSocialReceptor = ObtenerRazonSocialReceptor(ventaCabecera, solicitud),
                    TipoDocReceptor = solicitud.IdentificarCliente ? MapearTipoDocumentoAfip(solicitud.Cliente.TipoDocumento) : null,
                    NroDocReceptor = solicitud.IdentificarCliente ? SoloDigitos(solicitud.Cliente.Documento) : null,
                    CondicionIvaReceptor = solicitud.IdentificarCliente ? solicitud.Cliente.CondicionIva : null,
                    DomicilioEntrega = solicitud.DomicilioEntrega.Trim(),
                    FechaEntrega = solicitud.FechaEntrega,
                    ReceptorNombre = solicitud.ReceptorNombre,
                    ReceptorDocumento = solicitud.ReceptorDocumento,
                    Transportista = solicitud.Transportista,
                    Vehiculo = solicitud.Vehiculo,
                    Patente = solicitud.Patente,
                    CantidadBultos = solicitud.CantidadBultos,
                    OrdenCompra = solicitud.OrdenCompra,
                    Observaciones = string.IsNullOrWhiteSpace(solicitud.Observaciones) ? null : solicitud.Observaciones.Trim(),
                    Leyenda = string.IsNullOrWhiteSpace(solicitud.Leyenda) ? null : solicitud.Leyenda.Trim(),
                    EmisorRazonSocial = (Settings.Default.RazonSocialEmisor ?? string.Empty).Trim(),
                    EmisorDomicilio = (Settings.Default.DomicilioComercial ?? string.Empty).Trim(),
                    EmisorCondicionIva = IvaHelper.NormalizarCondicionIvaEmisor(Settings.Default.CondicionIvaEmisor),
                    EmisorBusinessName = (Settings.Default.BusinessName ?? string.Empty).Trim(),
                    EmisorBusinessAddress = (Settings.Default.BusinessAddress ?? string.Empty).Trim(),
                    EmisorIngresosBrutos = Settings.Default.IngresosBrutos > 0 ? Settings.Default.IngresosBrutos.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty,
                    EmisorProvincia = (Settings.Default.ProvinciaFacturacion ?? string.Empty).Trim(),
                    EmisorCuit = Settings.Default.CuitEmisor > 0 ? Settings.Default.CuitEmisor.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty,
                    EmisorInicioActividades = Settings.Default.FechaInicioActividades > DateTime.MinValue ? Settings.Default.FechaInicioActividades.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : string.Empty,
                    VendedorId = App.CurrentUser?.Id,
                    Items = filas.Select(f => new RemitoItem
                    {
                        ProductoId = f.VentaItemOrigen.ProductoId > 0 ? f.VentaItemOrigen.ProductoId : null,
                        VentaItemOrigenId = f.VentaItemOrigen.Id,
                        Articulo = f.VentaItemOrigen.Articulo ?? string.Empty,
                        Marca = f.VentaItemOrigen.Marca,
                        Categoria = f.VentaItemOrigen.Categoria,
                        CodigoBarra = f.VentaItemOrigen.CodigoBarra,
                        ImagenPath = f.VentaItemOrigen.ImagenPath,
                        ImagenUrl = f.VentaItemOrigen.ImagenUrl,
                        Cantidad = f.CantidadElegida,
                        PrecioUnitario = ObtenerPrecioUnitario(f.VentaItemOrigen),
                        Importe = Math.Round(ObtenerPrecioUnitario(f.VentaItemOrigen) * f.CantidadElegida, 2, MidpointRounding.AwayFromZero),
                        ListaPrecioId = f.VentaItemOrigen.ListaPrecioId,
                        VentaPorPeso = f.VentaItemOrigen.VentaPorPeso,
                        UnidadMedida = f.VentaItemOrigen.UnidadMedida,
                        Talle = f.VentaItemOrigen.Talle,
                        Color = f.VentaItemOrigen.Color,
                        Atributo1Nombre = f.VentaItemOrigen.Atributo1Nombre,
                        Atributo2Nombre = f.VentaItemOrigen.Atributo2Nombre,
                        AlicuotaIvaAplicada = f.VentaItemOrigen.AlicuotaIva,
                        MontoIvaItem = 0m,
                        CostoUnitario = f.VentaItemOrigen.CostoUnitarioAlVender
                    }).ToList()
                };

                // RemitoGeneradoId changes from 0 only here. The steps after it run in sequence:
                // saving the default legend, updating the client email, producing outputs,
                // remembering the document type and saving settings.
                RemitoGeneradoId = await _dbHelper.InsertRemitoAsync(remito);
                RemitoLeyendaHelper.PersistirPredeterminada(solicitud.Leyenda, solicitud.RecordarLeyenda);
                await GuardarEmailEnClienteAsync(solicitud);
                await GenerarSalidaRemitoAsync(remito, solicitud);
                Settings.Default.UltimoDocumentoNoFiscalGuardado = "Remito";
                UserSettingsSaveHelper.TrySaveFromCaller();
                // Closes the dialog with a true result only after all follow-up steps have run or
                // handled their own errors.
                DialogWindowHelper.CerrarConResultado(this, true);
            }
            catch (Exception ex) when (RemitoGeneradoId > 0L)
            {
                AppLog.Error("Remitos", "GenerarRemito.PostGuardado",
                    "Remito guardado; falló una tarea posterior. No volver a emitir.",
                    ex, "GUARDADO_CON_ADVERTENCIA", entidad: "Remito", entidadId: RemitoGeneradoId.ToString(System.Globalization.CultureInfo.InvariantCulture));
                CustomMessageBox.Show(this,
                    "El remito quedó guardado, pero no se pudo completar una tarea posterior. Revisalo en Historial; no lo vuelvas a emitir.",
                    "Remito guardado con advertencia", MessageBoxButton.OK, MessageBoxImage.Warning);
                DialogWindowHelper.CerrarConResultado(this, true);
            }
            catch (InvalidOperationException ex)
            {
                AppLog.Advertencia("Remitos", "GenerarRemito.ValidarSaldo",
                    ex.Message, "VALIDACION", extra: new Dictionary<string, string> { ["VentaId"] = _ventaId.ToString(System.Globalization.CultureInfo.InvariantCulture) });
                CustomMessageBox.Show(this, ex.Message, "Saldo insuficiente", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                AppLog.Error("Remitos", "GenerarRemito.Generar",
                    "No se pudo generar el remito.", ex, "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["VentaId"] = _ventaId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        ["Filas"] = filas.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    });
                _ = ErrorReportHelper.SendErrorReportAsync(ex);
                // When DatabaseOutcomeUnknownException.Contains reports that the save outcome is
                // unknown, the whole window is disabled so the same note cannot be submitted again
                // until the operator checks the history.
                var ambiguo = DatabaseOutcomeUnknownException.Contains(ex);
                if (ambiguo)
                {
                    IsEnabled = false;
                }

                CustomMessageBox.Show(this,
                    ambiguo
                        ? "No se pudo confirmar el guardado del remito. Verificá Historial antes de volver a emitirlo."
                        : "No se pudo generar el remito. El error quedó registrado para su revisión.",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Runs only when the request asks for it, the client has a positive id and an email was
        /// entered. The client is saved only when its email differs once case and surrounding
        /// spaces are ignored. Errors are logged and not rethrown, so a failure here does not
        /// interrupt the later steps.
        /// </summary>
        private async Task GuardarEmailEnClienteAsync(CrearDocumentoNoFiscalWindow.RemitoSolicitud solicitud)
        {
            if (!solicitud.GuardarEmailEnCliente
                || !solicitud.Cliente.ClienteId.HasValue
                || solicitud.Cliente.ClienteId.Value <= 0
                || string.IsNullOrWhiteSpace(solicitud.EmailDestinatario))
            {
                return;
            }

            try
            {
                var cliente = await _dbHelper.GetClienteByIdAsync(solicitud.Cliente.ClienteId.Value);
                if (cliente is not null
                    && !string.Equals(cliente.Email?.Trim(), solicitud.EmailDestinatario.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    cliente.Email = solicitud.EmailDestinatario.Trim();
                    await _dbHelper.SaveClienteAsync(cliente, isUpdate: true);
                }
            }
            catch (Exception ex)
            {
                AppLog.Error("Remitos", "GuardarEmailCliente",
                    "Remito guardado; no se pudo actualizar el email del cliente.", ex, "GUARDADO_CON_ADVERTENCIA");
            }
        }

        private async Task GenerarSalidaRemitoAsync(Remito remito, CrearDocumentoNoFiscalWindow.RemitoSolicitud solicitud)
        {
            // If no folder can be resolved, a warning is shown and no PDF, printing or email is
            // produced; the note itself is already saved.
            var destino = FileHelpers.ResolveDestinoPdf(esFiscal: false);
            if (!destino.Success)
            {
                CustomMessageBox.Show(this,
                    destino.WarningMessage ?? "No se pudo preparar la carpeta para guardar el remito.",
                    "Carpeta de remitos", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // A fallback folder is still used, but the operator is told about it first.
            if (destino.UsedFallback && !string.IsNullOrWhiteSpace(destino.WarningMessage))
            {
                CustomMessageBox.Show(this, destino.WarningMessage!,
                    "Carpeta de remitos", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // The file name uses NumeroInterno, or the id when that is blank; for example, id 42
            // gives "remito-42.pdf".
            var nombreBase = string.IsNullOrWhiteSpace(remito.NumeroInterno) ? remito.Id.ToString(System.Globalization.CultureInfo.InvariantCulture) : remito.NumeroInterno;
            var pathPdfFinal = System.IO.Path.Combine(destino.Path, "remito-" + nombreBase + ".pdf");
            string? pdfEmailPath = null;

            try
            {
                var formato = solicitud.Formato.Formato;
                PdfHelper.GenerarRemito(
                    remito,
                    pathPdfFinal,
                    formato,
                    App.CurrentUser?.Username,
                    UserRoleHelper.DebeMostrarVendedorEnComprobante(App.CurrentUser?.Role),
                    formato == sistemaStock.Helpers.PdfHelper.TicketFormato.A4 ? Math.Clamp(solicitud.Copias, 1, 3) : solicitud.Copias);

                if (solicitud.EnviarPorEmail)
                {
                    // The email attachment is always A4. An A4 note reuses the saved file; any
                    // other format gets a separate single-copy A4 PDF at a random temporary path.
                    pdfEmailPath = formato == sistemaStock.Helpers.PdfHelper.TicketFormato.A4
                        ? pathPdfFinal
                        : System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"remito-email-{Guid.NewGuid():N}.pdf");
                    if (!string.Equals(pdfEmailPath, pathPdfFinal, StringComparison.OrdinalIgnoreCase))
                    {
                        PdfHelper.GenerarRemito(remito, pdfEmailPath, PdfHelper.TicketFormato.A4,
                            App.CurrentUser?.Username,
                            UserRoleHelper.DebeMostrarVendedorEnComprobante(App.CurrentUser?.Role),
                            1);
                    }
                }

                // For A4 the print call asks for 1 copy, since the copy count was already passed
                // to PDF generation; other formats pass solicitud.Copias to both calls. Print
                // errors are caught here, so the email is still attempted.
                if (solicitud.Imprimir)
                {
                    try
                    {
                        PrintHelpers.ImprimirSilencioso(pathPdfFinal,
                            formato == sistemaStock.Helpers.PdfHelper.TicketFormato.A4 ? 1 : solicitud.Copias,
                            solicitud.Formato.PaperWidthMm,
                            solicitud.Impresora);
                    }
                    catch (Exception ex)
                    {
                        AppLog.Error("Remitos", "Imprimir",
                            "Remito guardado; impresión pendiente.", ex, "GUARDADO_CON_ADVERTENCIA");
                        CustomMessageBox.Show(this, "No se pudo imprimir el remito. Verificá la impresora.",
                            "Error de impresión", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }

                if (solicitud.EnviarPorEmail && !string.IsNullOrWhiteSpace(solicitud.EmailDestinatario))
                {
                    await EnviarRemitoPorEmailAsync(remito, solicitud, pdfEmailPath ?? pathPdfFinal);
                }
            }
            catch (Exception ex)
            {
                AppLog.Error("Remitos", "GenerarRemito.Pdf",
                    "El remito se guardó pero no se pudo preparar su salida.", ex, "GUARDADO_CON_ADVERTENCIA",
                    extra: new Dictionary<string, string> { ["RemitoId"] = remito.Id.ToString(System.Globalization.CultureInfo.InvariantCulture) });
                CustomMessageBox.Show(this,
                    "El remito se guardó pero no se pudo generar el PDF. Podés reimprimirlo desde Historial.",
                    "Advertencia", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                try
                {
                    // Only the temporary email PDF is deleted; the saved A4 file is never removed
                    // even when it was also attached.
                    if (!string.IsNullOrWhiteSpace(pdfEmailPath)
                        && !string.Equals(pdfEmailPath, pathPdfFinal, StringComparison.OrdinalIgnoreCase)
                        && System.IO.File.Exists(pdfEmailPath))
                    {
                        System.IO.File.Delete(pdfEmailPath);
                    }
                }
                catch
                {
                    // Temp file cleanup failure must not affect the already generated delivery.
                }
            }
        }

        private async Task EnviarRemitoPorEmailAsync(Remito remito, CrearDocumentoNoFiscalWindow.RemitoSolicitud solicitud, string pdfPath)
        {
            try
            {
                // The amount is formatted as a number plus " USD" for USD and as es-AR currency
                // otherwise. The number and date come from the saved note object.
                var datos = new FacturaEmailDatos
                {
                    NombreComercio = Settings.Default.BusinessName,
                    NombreCliente = ConstruirNombreCompletoCliente(solicitud.Cliente),
                    NumeroComprobante = remito.NumeroInterno,
                    Fecha = remito.FechaHora.ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture),
                    TotalTexto = remito.MonedaId.Equals("USD", StringComparison.OrdinalIgnoreCase)
                        ? sistemaStock.Helpers.CurrencyFormatter.FormatNumber(remito.TotalFinal) + " USD"
                        : sistemaStock.Helpers.DecimalFormatExtensions.ToCurrencyClean(remito.TotalFinal, System.Globalization.CultureInfo.GetCultureInfo("es-AR"))
                };
                // A false result and a thrown exception both end in a warning dialog; only an
                // exception is written to the log, and the exception object itself is not passed
                // to it.
                var ok = await FacturaEmailService.EnviarFacturaAsync(solicitud.EmailDestinatario, datos, pdfPath, tipoDocumento: "remito");
                CustomMessageBox.Show(this,
                    ok ? "Remito enviado por email a " + solicitud.EmailDestinatario + "." : "No se pudo enviar el email del remito.",
                    "Envío por email", MessageBoxButton.OK, ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            catch (Exception)
            {
                AppLog.Advertencia("Email", "RemitoEnvio", "No se pudo enviar el remito por email.", "FALLA");
                CustomMessageBox.Show(this, "No se pudo enviar el email del remito.", "Envío por email",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Returns "Consumidor Final" when the client is not identified. When the chosen client is
        /// the sale's own client and the sale has a name, that name is reused. Otherwise the name
        /// is built from the client data, falling back to "Consumidor Final" when it is empty.
        /// </summary>
        private static string ObtenerRazonSocialReceptor(Venta venta, CrearDocumentoNoFiscalWindow.RemitoSolicitud solicitud)
        {
            if (!solicitud.IdentificarCliente)
            {
                return "Consumidor Final";
            }

            if (solicitud.Cliente.ClienteId == venta.ClienteId && !string.IsNullOrWhiteSpace(venta.RazonSocialReceptor))
            {
                return venta.RazonSocialReceptor.Trim();
            }

            var nombre = ConstruirRazonSocialCliente(solicitud.Cliente);
            if (!string.IsNullOrWhiteSpace(nombre))
            {
                return nombre;
            }

            return "Consumidor Final";
        }

        private static string ConstruirRazonSocialCliente(CrearPresupuestoWindow.PresupuestoCliente cliente)
        {
            // Example: Nombre " Ana " and Apellido null give "Ana"; when both parts are blank, the
            // trimmed document is used, or an empty string if that is missing too.
            var partesNombre = new[]
            {
                cliente.Nombre?.Trim(),
                cliente.Apellido?.Trim()
            }.Where(part => !string.IsNullOrWhiteSpace(part)).ToArray();

            return partesNombre.Length > 0
                ? string.Join(" ", partesNombre)
                : cliente.Documento?.Trim() ?? string.Empty;
        }

        private static string ConstruirNombreCompletoCliente(CrearPresupuestoWindow.PresupuestoCliente cliente)
        {
            // Same joining as ConstruirRazonSocialCliente but with no document fallback, so it
            // returns an empty string when both name parts are blank.
            return string.Join(" ", new[]
            {
                cliente.Nombre?.Trim(),
                cliente.Apellido?.Trim()
            }.Where(part => !string.IsNullOrWhiteSpace(part)));
        }

        /// <summary>
        /// Takes the first positive value among PrecioUnitarioVenta and PrecioVenta; otherwise it
        /// derives the price from the line total. Example: Importe 100 and Cantidad 3 give 33.33. A
        /// line with Cantidad 0 gives 0.
        /// </summary>
        private static decimal ObtenerPrecioUnitario(VentaItem item)
        {
            if (item.PrecioUnitarioVenta is decimal unitarioPackConfirmado
                && unitarioPackConfirmado > 0m)
            {
                return unitarioPackConfirmado;
            }

            if (item.PrecioVenta > 0m)
            {
                return item.PrecioVenta;
            }

            return item.Cantidad > 0m
                ? Math.Round(item.Importe / item.Cantidad, 2, MidpointRounding.AwayFromZero)
                : 0m;
        }

        /// <summary>
        /// Keeps only the digits, so "12.345.678" becomes "12345678"; null gives an empty string.
        /// </summary>
        private static string SoloDigitos(string valor)
            => new string((valor ?? string.Empty).Where(char.IsDigit).ToArray());

        private static int MapearTipoDocumentoAfip(string tipo)
        {
            // Matching is done on the trimmed, upper-cased text, so "dni" maps like "DNI"; null or
            // any other text maps to 99.
            return (tipo?.Trim().ToUpperInvariant()) switch
            {
                "CUIT" => 80,
                "CUIL" => 86,
                "DNI" => 96,
                _ => 99
            };
        }

        /// <summary>
        /// Cierra el dialogo sin generar remitos.
        /// </summary>
        private void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Fila editable de la grilla con el saldo pendiente de un artículo vendido.
        /// </summary>
        private sealed class FilaItem : System.ComponentModel.INotifyPropertyChanged
        {
            /// <summary>
            /// Null until CargarMiniaturaAsync succeeds; until then ThumbnailSource returns the
            /// placeholder image.
            /// </summary>
            private BitmapSource? _thumbnailSource;
            /// <summary>
            /// Text and value are always changed together in EstablecerCantidad, so the grid text
            /// and the number used for the note stay in step.
            /// </summary>
            private string _cantidadTexto;
            private decimal _cantidadElegida;

            public VentaItem VentaItemOrigen { get; }

            public decimal Saldo { get; }

            public string? ImagenPath { get; }

            public string? ImagenUrl { get; }

            public BitmapSource ThumbnailSource => _thumbnailSource ?? ProductThumbnailConverter.PlaceholderImage;

            public FilaItem(VentaItem src, decimal remitado)
            {
                VentaItemOrigen = src;
                ImagenPath = ResolverImagenPath(src.ImagenPath);
                ImagenUrl = src.ImagenUrl;
                // Remitado is adjusted first because Saldo is computed from it. Every row starts
                // with its full balance selected, so Continue is enabled right after load when
                // every row is valid.
                Remitado = PesoHelper.AjustarAPeso(remitado);
                Saldo = PesoHelper.AjustarAPeso(src.Cantidad - Remitado);
                _cantidadElegida = Saldo > 0m ? Saldo : 0m;
                // A zero start shows blank text, while EstablecerCantidad writes "0" for zero.
                _cantidadTexto = _cantidadElegida > 0m ? FormatearCantidad(_cantidadElegida) : string.Empty;
            }

            public decimal Remitado { get; }

            public string Descripcion
            {
                get
                {
                    // Example: Articulo "Remera" with Talle "M" and a blank Color gives "Remera
                    // (M)"; when both are blank, only the article is shown.
                    if (!string.IsNullOrWhiteSpace(VentaItemOrigen.Talle) || !string.IsNullOrWhiteSpace(VentaItemOrigen.Color))
                    {
                        return VentaItemOrigen.Articulo + " (" + string.Join(" ", new[]
                        {
                            VentaItemOrigen.Talle,
                            VentaItemOrigen.Color
                        }.Where(p => !string.IsNullOrWhiteSpace(p))) + ")";
                    }

                    return VentaItemOrigen.Articulo ?? string.Empty;
                }
            }

            public string VendidoTexto => FormatearCantidad(VentaItemOrigen.Cantidad);

            public string RemitadoTexto => FormatearCantidad(Remitado);

            public string SaldoTexto => FormatearCantidad(Saldo);

            /// <summary>
            /// Set only through EstablecerError and cleared by EstablecerCantidad; Validar reads it
            /// to block Continue.
            /// </summary>
            public string? ErrorCantidad { get; private set; }

            public string CantidadTexto => _cantidadTexto;

            public decimal CantidadElegida => _cantidadElegida;

            internal void EstablecerCantidad(decimal cantidad)
            {
                // Negative values are clamped to 0 before the weight adjustment. Each of the three
                // notifications reruns the window's Validar.
                _cantidadElegida = PesoHelper.AjustarAPeso(Math.Max(0m, cantidad));
                _cantidadTexto = _cantidadElegida > 0m ? FormatearCantidad(_cantidadElegida) : "0";
                ErrorCantidad = null;
                OnPropertyChanged(nameof(CantidadTexto));
                OnPropertyChanged(nameof(CantidadElegida));
                OnPropertyChanged(nameof(ErrorCantidad));
            }

            internal void EstablecerError(string? error)
            {
                // An unchanged error raises no event, so typing that keeps the same message does
                // not rerun Validar.
                if (string.Equals(ErrorCantidad, error, StringComparison.Ordinal))
                {
                    return;
                }

                ErrorCantidad = error;
                OnPropertyChanged(nameof(ErrorCantidad));
            }

            /// <summary>
            /// Grouped, with up to three decimals in the current culture; for example, 1234.5 shows
            /// as "1.234,5" under es-AR.
            /// </summary>
            private static string FormatearCantidad(decimal cantidad)
                => cantidad.ToString("#,##0.###", System.Globalization.CultureInfo.CurrentCulture);

            public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

            private void OnPropertyChanged(string n)
                => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));

            /// <summary>
            /// Resuelve la miniatura del artículo y la publica en el hilo de la interfaz.
            /// </summary>
            internal async Task CargarMiniaturaAsync()
            {
                // Rows with neither a URL nor a path keep the placeholder and make no resolve
                // call.
                if (string.IsNullOrWhiteSpace(ImagenUrl) && string.IsNullOrWhiteSpace(ImagenPath))
                {
                    return;
                }

                try
                {
                    // ConfigureAwait(false) lets the code after this await run off the UI thread,
                    // which is why the result is applied through the dispatcher below.
                    var thumbnail = await ProductThumbnailConverter.ResolveAsync(ImagenUrl, ImagenPath).ConfigureAwait(false);
                    Action aplicar = () =>
                    {
                        _thumbnailSource = thumbnail;
                        OnPropertyChanged(nameof(ThumbnailSource));
                    };

                    var dispatcher = Application.Current?.Dispatcher;
                    // The field is set and the notification raised on the UI thread; when already
                    // there, or when there is no application dispatcher, the action runs directly.
                    if (dispatcher is not null && !dispatcher.CheckAccess())
                    {
                        await dispatcher.InvokeAsync(aplicar);
                        return;
                    }

                    aplicar();
                }
                catch (Exception)
                {
                    // Sin miniatura se conserva la imagen de reemplazo.
                }
            }

            private static string? ResolverImagenPath(string? rawPath)
            {
                // Blank paths become null, so CargarMiniaturaAsync can tell that no local image
                // exists.
                if (string.IsNullOrWhiteSpace(rawPath))
                {
                    return null;
                }

                // The raw path is passed through the Producto.ImagenPath property, and whatever
                // that property returns is used as the row's path.
                return new Producto { ImagenPath = rawPath }.ImagenPath;
            }
        }
    }
}
