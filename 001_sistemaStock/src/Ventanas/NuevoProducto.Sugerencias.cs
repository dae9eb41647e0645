/*
 * Backs the product entry form. It filters numeric input, derives the unit price, drives the
 * article, brand and category autocomplete popups, checks required fields and barcodes, resets the
 * form, builds the save messages, and cleans up images uploaded during the session. Each
 * suggestion request starts in a TextChanged handler. PrepararSolicitudSugerencias cancels the
 * previous CancellationTokenSource held in a per-field member and creates a new one.
 * ActualizarSugerenciasAsync then debounces, filters on a worker thread, and fills the popup only
 * if the box still has focus and the same text. Local files and cloud keys created in the session
 * are tracked in lists so Limpiar can delete the ones that were never saved.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using sistemaStock.Converters;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.DependencyInjection;

namespace sistemaStock.Ventanas
{
    public partial class NuevoProducto : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// When _dbHelper is the concrete DatabaseHelper, the overload with queueTiendaNubeSync set
        /// to false is used, so this save does not enqueue a store sync. Any other helper
        /// implementation gets the three-argument overload, which has no such option.
        /// </summary>
        private Task<int> SaveProductoLocalAsync(Producto producto, bool isUpdate, CancellationToken cancellationToken = default)
        {
            if (_dbHelper is DatabaseHelper localDbHelper)
            {
                return localDbHelper.SaveProductoAsync(
                    producto,
                    isUpdate,
                    queueTiendaNubeSync: false,
                    cancellationToken: cancellationToken);
            }

            return _dbHelper.SaveProductoAsync(producto, isUpdate, cancellationToken);
        }

        private void Decimal_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (sender is not TextBox tb)
            {
                return;
            }

            // Builds the text as it would read once the typed characters land at the caret. The
            // keystroke is rejected (Handled = true) unless the whole result parses as a
            // non-negative amount.
            string candidate = tb.Text.Insert(tb.SelectionStart, e.Text);
            e.Handled = !GananciaPrecio.TryParseImporte(candidate, out decimal value) || value < 0;
        }

        /// <summary>
        /// Non-string clipboard data is cancelled outright. Otherwise the pasted text replaces the
        /// current selection, and the paste is cancelled unless the result parses as a non-negative
        /// amount.
        /// </summary>
        private void Decimal_Paste(object sender, DataObjectPastingEventArgs e)
        {
            if (!e.DataObject.GetDataPresent(typeof(string)))
            {
                e.CancelCommand();
                return;
            }

            var tb = (TextBox)sender;
            var pasted = (string)e.DataObject.GetData(typeof(string))!;
            string candidate = tb.Text.Remove(tb.SelectionStart, tb.SelectionLength)
                                      .Insert(tb.SelectionStart, pasted);
            if (!GananciaPrecio.TryParseImporte(candidate, out decimal value) || value < 0)
            {
                e.CancelCommand();
            }
        }

        /// <summary>
        /// On leaving the box, empty text resets ToleranciaPeso to 0 and rewrites the box from
        /// ToleranciaPesoTexto. A valid non-negative quantity is stored and reformatted the same
        /// way. Invalid or negative text stays as typed and leaves the property unchanged.
        /// </summary>
        private void ToleranciaPeso_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is not TextBox tb)
            {
                return;
            }

            var txt = tb.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(txt))
            {
                ToleranciaPeso = 0m;
                tb.Text = ToleranciaPesoTexto;
                return;
            }

            if (NumberParsingHelper.TryParseCantidad(txt, out var v) && v >= 0)
            {
                ToleranciaPeso = v;
                tb.Text = ToleranciaPesoTexto; 
            }
        }

        /// <summary>
        /// Formats with the form's current VentaPorPeso flag.
        /// </summary>
        private string FormatCantidad(decimal v) => FormatCantidad(v, VentaPorPeso);

        /// <summary>
        /// Adjusts the value with PesoHelper.AjustarAPeso and prints at most three decimals in
        /// culture _c, dropping trailing zeros.
        /// </summary>
        private string FormatDecimalInput(decimal value) =>
            PesoHelper.AjustarAPeso(value).ToString("0.###", _c);

        /// <summary>
        /// Weight-style formatting applies only when selling by weight and the ModoIndumentaria
        /// setting is off.
        /// </summary>
        private string FormatCantidad(decimal v, bool ventaPorPeso)
           => PesoHelper.FormatCantidadEditable(v, ventaPorPeso && !Properties.Settings.Default.ModoIndumentaria, _c);

        static string FormatMoneda(decimal v) => GananciaPrecio.FormatearImporte(v);

        /// <summary>
        /// True only when both values are positive and the sale price is below cost. For example,
        /// 80 against a cost of 100 gives true, while 0 against 100 gives false, so blank prices
        /// never trigger the warning.
        /// </summary>
        internal static bool DebeAvisarVentaBajoCosto(decimal precioVenta, decimal costoUnitario)
            => precioVenta > 0m && costoUnitario > 0m && precioVenta < costoUnitario;

        /// <summary>
        /// Any change to the cost or quantity text refreshes the derived unit price and then pushes
        /// the parent prices to the variants.
        /// </summary>
        private void TextBox_ValueChanged(object s, TextChangedEventArgs e)
        {
            MostrarPU();
            SincronizarVariantesConPreciosPadreActuales();
        }

        /// <summary>
        /// In unit-price entry mode the work goes to SincronizarCostosDesdeUnitario instead.
        /// _lockPU suppresses the recalculation. Otherwise unit price = subtotal / quantity rounded
        /// to 2 decimals; for example, 1000 / 3 shows 333.33.
        /// </summary>
        private void MostrarPU()
        {
            if (IngresoPorPrecioUnitario) { SincronizarCostosDesdeUnitario(); return; }
            if (_lockPU) { return; }

            bool cantidadOk = NumberParsingHelper.TryParseCantidad(txtCantidad.Text, out var cant);
            bool precioOk = GananciaPrecio.TryParseImporte(txtPrecio.Text, out var sub);

            // A non-positive quantity or a failed parse blanks the field, which also avoids
            // dividing by zero.
            if (cantidadOk && cant > 0 && precioOk)
                txtPrecioUnitario.Text = FormatMoneda(Math.Round(sub / cant, 2));
            else
                txtPrecioUnitario.Text = string.Empty;
        }

        /// <summary>
        /// Clears the caller's field before cancelling, so the field ends up null even if Cancel
        /// throws. Exceptions from Cancel, such as those from registered callbacks, and from
        /// Dispose are swallowed.
        /// </summary>
        private static void CancelarSugerencias(ref CancellationTokenSource? cts)
        {
            var anterior = cts;
            cts = null;
            if (anterior == null) return;
            try { anterior.Cancel(); }
            catch { }
            finally { try { anterior.Dispose(); } catch { } }
        }

        /// <summary>
        /// Always cancels the pending request first, so each new keystroke supersedes the last one.
        /// Returns false and empties the popup when the control is not loaded, suggestions are
        /// blocked, the box lacks keyboard focus, or the text is blank. On success it stores a
        /// fresh source in the ref field, which the caller then reads.
        /// </summary>
        private bool PrepararSolicitudSugerencias(
            TextBox? textBox,
            ListBox? listBox,
            Popup? popup,
            out string texto,
            ref CancellationTokenSource? cts)
        {
            // The trimmed text is assigned before the null checks so the out parameter is set on
            // every path.
            texto = textBox?.Text?.Trim() ?? string.Empty;

            CancelarSugerencias(ref cts);

            if (textBox == null || listBox == null || popup == null)
            {
                return false;
            }

            if (!IsLoaded || _bloquearSugerencias || !textBox.IsKeyboardFocused || string.IsNullOrWhiteSpace(texto))
            {
                listBox.ItemsSource = null;
                popup.IsOpen = false;
                return false;
            }

            cts = new CancellationTokenSource();
            return true;
        }

        /// <summary>
        /// Returns at most maxResults distinct values, compared case-insensitively. Prefix matches
        /// come first in source order, then items containing the text elsewhere. For example, base
        /// ["Camisa", "Pantalón camisero", "camisa"] with "cam" gives "Camisa" (the lowercase
        /// duplicate is skipped) and then "Pantalón camisero". It touches no UI state, so it can
        /// run inside Task.Run.
        /// </summary>
        private static IReadOnlyList<string> ObtenerSugerencias(
            IReadOnlyList<string> baseItems,
            string texto,
            int maxResults)
        {
            if (baseItems.Count == 0 || string.IsNullOrWhiteSpace(texto))
            {
                return Array.Empty<string>();
            }

            string busqueda = texto.Trim();
            var resultados = new List<string>(maxResults);
            var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Returns false only to stop scanning, meaning the limit was already reached or has
            // just been reached by this addition. Blank and already-seen values are skipped, but
            // scanning continues.
            bool IntentarAgregar(string valor, List<string> resultadosLocales, HashSet<string> vistosLocales, int limite)
            {
                if (resultadosLocales.Count >= limite)
                {
                    return false;
                }

                if (string.IsNullOrWhiteSpace(valor) || !vistosLocales.Add(valor))
                {
                    return true;
                }

                resultadosLocales.Add(valor);
                return resultadosLocales.Count < limite;
            }

            foreach (string item in baseItems)
            {
                if (item.StartsWith(busqueda, StringComparison.OrdinalIgnoreCase)
                    && !IntentarAgregar(item, resultados, vistos, maxResults))
                {
                    return resultados;
                }
            }

            // The second pass excludes prefix matches, so items already considered in the first
            // pass are not evaluated again.
            foreach (string item in baseItems)
            {
                if (!item.StartsWith(busqueda, StringComparison.OrdinalIgnoreCase)
                    && item.Contains(busqueda, StringComparison.OrdinalIgnoreCase)
                    && !IntentarAgregar(item, resultados, vistos, maxResults))
                {
                    return resultados;
                }
            }

            return resultados;
        }

        /// <summary>
        /// Waits SuggestionDebounceMs so that rapid typing cancels earlier requests before any
        /// filtering happens. After filtering it rechecks cancellation, focus and the trimmed text,
        /// because the user may have moved on. Only then does it bind the results, clear the
        /// selection and open the popup if anything matched.
        /// </summary>
        private async Task ActualizarSugerenciasAsync(
            TextBox? textBox,
            ListBox? listBox,
            Popup? popup,
            IReadOnlyList<string> baseItems,
            string texto,
            CancellationToken token)
        {
            try
            {
                // Task.Delay throws OperationCanceledException once the token is cancelled, which
                // ends superseded requests quietly through the catch below.
                await Task.Delay(SuggestionDebounceMs, token);

                var resultados = await Task.Run(
                    () => ObtenerSugerencias(baseItems, texto, SuggestionMaxResults),
                    token);

                token.ThrowIfCancellationRequested();

                if (!IsLoaded || textBox == null || listBox == null || popup == null)
                {
                    return;
                }

                if (!textBox.IsKeyboardFocused || !string.Equals(textBox.Text.Trim(), texto, StringComparison.Ordinal))
                {
                    return;
                }

                listBox.ItemsSource = resultados;
                listBox.SelectedIndex = -1;
                popup.IsOpen = resultados.Count > 0;
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Non-empty text that does not end in "%" is read as a literal price. Empty or percentage
        /// text goes to PrecioVentaInput.TryCalcular together with the unit cost.
        /// </summary>
        private bool TryCalcularPrecioVenta(string src, decimal costoUnitario, out decimal pv)
        {
            string t = src?.Trim() ?? string.Empty;
            if (t.Length > 0 && !t.EndsWith("%", StringComparison.Ordinal))
            {
                return GananciaPrecio.TryParseImporte(t, out pv);
            }

            return PrecioVentaInput.TryCalcular(src, costoUnitario, out pv);
        }

        /// <summary>
        /// Selection wraps around in both directions. With 4 items, Down from index 3 goes to 0 and
        /// Down from no selection (-1) also goes to 0. Up from 0 or -1 goes to index 3.
        /// </summary>
        private static void MoverSeleccionSugerencias(ListBox listBox, int direction)
        {
            int count = listBox.Items.Count;
            if (count == 0)
            {
                return;
            }

            int actual = listBox.SelectedIndex;
            int next = direction > 0
                ? (actual + 1) % count
                : (actual <= 0 ? count - 1 : actual - 1);

            listBox.SelectedIndex = next;
            listBox.ScrollIntoView(listBox.SelectedItem);
        }

        /// <summary>
        /// Maps the clicked visual element to its ListBoxItem container and returns that item's
        /// DataContext. Returns null when the click lands outside any item, for example on the
        /// scroll bar.
        /// </summary>
        private static object? GetClickedSuggestion(ListBox listBox, MouseButtonEventArgs e)
        {
            DependencyObject? original = e.OriginalSource as DependencyObject;
            if (original == null)
            {
                return null;
            }

            ListBoxItem? listBoxItem = ItemsControl.ContainerFromElement(listBox, original) as ListBoxItem;
            return listBoxItem?.DataContext;
        }

        /// <summary>
        /// Takes the explicit item first, then the current selection, then the first item
        /// (selecting it). A blank result does nothing. Otherwise it writes the text through
        /// SetTextoSilencioso, closes the popup, refocuses the box and puts the caret at the end.
        /// </summary>
        private void ConfirmarSugerencia(TextBox textBox, ListBox listBox, Popup popup, object? item = null)
        {
            string? valor = item as string ?? listBox.SelectedItem as string;
            if (valor == null && listBox.Items.Count > 0)
            {
                listBox.SelectedIndex = 0;
                valor = listBox.SelectedItem as string;
            }

            if (string.IsNullOrWhiteSpace(valor))
            {
                return;
            }

            SetTextoSilencioso(textBox, valor);
            popup.IsOpen = false;
            textBox.Focus();
            textBox.CaretIndex = textBox.Text.Length;
        }

        /// <summary>
        /// Acts only while the popup is open with items, so the arrow keys, Enter, Tab and Escape
        /// keep their normal behaviour in the box otherwise. Handled keys do not reach the TextBox.
        /// </summary>
        private void ManejarTecladoSugerencias(
            TextBox textBox,
            ListBox listBox,
            Popup popup,
            KeyEventArgs e)
        {
            if (!popup.IsOpen || listBox.Items.Count == 0)
            {
                return;
            }

            switch (e.Key)
            {
                case Key.Down:
                    MoverSeleccionSugerencias(listBox, 1);
                    e.Handled = true;
                    break;
                case Key.Up:
                    MoverSeleccionSugerencias(listBox, -1);
                    e.Handled = true;
                    break;
                case Key.Enter:
                case Key.Tab:
                    ConfirmarSugerencia(textBox, listBox, popup);
                    e.Handled = true;
                    break;
                case Key.Escape:
                    popup.IsOpen = false;
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// Used when focus is inside the list itself, so it does not check whether the popup is
        /// open. Escape also sends focus back to the TextBox.
        /// </summary>
        private void ManejarTecladoListaSugerencias(
            TextBox textBox,
            ListBox listBox,
            Popup popup,
            KeyEventArgs e)
        {
            if (listBox.Items.Count == 0)
            {
                return;
            }

            switch (e.Key)
            {
                case Key.Down:
                    MoverSeleccionSugerencias(listBox, 1);
                    e.Handled = true;
                    break;
                case Key.Up:
                    MoverSeleccionSugerencias(listBox, -1);
                    e.Handled = true;
                    break;
                case Key.Enter:
                case Key.Tab:
                    ConfirmarSugerencia(textBox, listBox, popup);
                    e.Handled = true;
                    break;
                case Key.Escape:
                    popup.IsOpen = false;
                    textBox.Focus();
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// Keeps a local reference to this call's source. The finally block disposes it and clears
        /// the field only if no newer keystroke has replaced it; a replaced source was already
        /// cancelled and disposed by CancelarSugerencias. The brand and category handlers repeat
        /// this pattern.
        /// </summary>
        private async void TxtArticulo_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!PrepararSolicitudSugerencias(txtArticulo, lstArticuloSugerencias, popupArticulos, out string texto, ref _articuloSugerenciasCts))
            {
                return;
            }

            // The null-forgiving operator holds because PrepararSolicitudSugerencias returned true
            // and so set the field.
            CancellationTokenSource localCts = _articuloSugerenciasCts!;
            try
            {
                await ActualizarSugerenciasAsync(txtArticulo, lstArticuloSugerencias, popupArticulos, _articulosBase, texto, localCts.Token);
            }
            finally
            {
                if (ReferenceEquals(_articuloSugerenciasCts, localCts))
                {
                    localCts.Dispose();
                    _articuloSugerenciasCts = null;
                }
            }
        }

        private void TxtArticulo_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            ManejarTecladoSugerencias(txtArticulo, lstArticuloSugerencias, popupArticulos, e);
        }

        private void LstArticuloSugerencias_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Confirms only when the click hit an actual item; otherwise the event is left
            // unhandled.
            var item = GetClickedSuggestion(lstArticuloSugerencias, e);
            if (item != null)
            {
                ConfirmarSugerencia(txtArticulo, lstArticuloSugerencias, popupArticulos, item);
                e.Handled = true;
            }
        }

        private void LstArticuloSugerencias_KeyDown(object sender, KeyEventArgs e)
        {
            ManejarTecladoListaSugerencias(txtArticulo, lstArticuloSugerencias, popupArticulos, e);
        }

        /// <summary>
        /// Same cancel-and-replace flow as the article box, using the brand list and its own source
        /// field.
        /// </summary>
        private async void TxtMarca_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!PrepararSolicitudSugerencias(txtMarca, lstMarcaSugerencias, popupMarcas, out string texto, ref _marcaSugerenciasCts))
            {
                return;
            }

            CancellationTokenSource localCts = _marcaSugerenciasCts!;
            try
            {
                await ActualizarSugerenciasAsync(txtMarca, lstMarcaSugerencias, popupMarcas, _marcasBase, texto, localCts.Token);
            }
            finally
            {
                if (ReferenceEquals(_marcaSugerenciasCts, localCts))
                {
                    localCts.Dispose();
                    _marcaSugerenciasCts = null;
                }
            }
        }

        private void TxtMarca_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            ManejarTecladoSugerencias(txtMarca, lstMarcaSugerencias, popupMarcas, e);
        }

        private void LstMarcaSugerencias_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var item = GetClickedSuggestion(lstMarcaSugerencias, e);
            if (item != null)
            {
                ConfirmarSugerencia(txtMarca, lstMarcaSugerencias, popupMarcas, item);
                e.Handled = true;
            }
        }

        private void LstMarcaSugerencias_KeyDown(object sender, KeyEventArgs e)
        {
            ManejarTecladoListaSugerencias(txtMarca, lstMarcaSugerencias, popupMarcas, e);
        }

        /// <summary>
        /// Same cancel-and-replace flow as the article box, using the category list and its own
        /// source field.
        /// </summary>
        private async void TxtCategoria_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!PrepararSolicitudSugerencias(txtCategoria, lstCategoriaSugerencias, popupCategorias, out string texto, ref _categoriaSugerenciasCts))
            {
                return;
            }

            CancellationTokenSource localCts = _categoriaSugerenciasCts!;
            try
            {
                await ActualizarSugerenciasAsync(txtCategoria, lstCategoriaSugerencias, popupCategorias, _categoriasBase, texto, localCts.Token);
            }
            finally
            {
                if (ReferenceEquals(_categoriaSugerenciasCts, localCts))
                {
                    localCts.Dispose();
                    _categoriaSugerenciasCts = null;
                }
            }
        }

        private void TxtCategoria_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            ManejarTecladoSugerencias(txtCategoria, lstCategoriaSugerencias, popupCategorias, e);
        }

        private void LstCategoriaSugerencias_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var item = GetClickedSuggestion(lstCategoriaSugerencias, e);
            if (item != null)
            {
                ConfirmarSugerencia(txtCategoria, lstCategoriaSugerencias, popupCategorias, item);
                e.Handled = true;
            }
        }

        private void LstCategoriaSugerencias_KeyDown(object sender, KeyEventArgs e)
        {
            ManejarTecladoListaSugerencias(txtCategoria, lstCategoriaSugerencias, popupCategorias, e);
        }

        /// <summary>
        /// True when any of the given boxes is empty or whitespace.
        /// </summary>
        private static bool Falta(params TextBox[] tbs)
            => tbs.Any(tb => string.IsNullOrWhiteSpace(tb.Text));

        /// <summary>
        /// The order must match the order of the boxes passed to DescribirCamposFaltantes. The cost
        /// label depends on VentaPorPeso.
        /// </summary>
        private string[] NombresCamposObligatorios =>
        [
            "Artículo", "Cantidad",
            VentaPorPeso ? "Costo por kg" : "Costo por unidad",
            "Precio de venta"
        ];

        /// <summary>
        /// A blank code passes, which makes the barcode optional. Otherwise the trimmed code needs
        /// at least 5 characters: "1234" fails and "12345" passes.
        /// </summary>
        private static bool CodigoBarraEsValido(string codigo)
        {
            if (string.IsNullOrWhiteSpace(codigo))
                return true;
            return codigo.Trim().Length >= 5;
        }

        /// <summary>
        /// When editing, a code that fails the length rule is still accepted if it equals the
        /// originally loaded code after trimming (ordinal comparison). This lets an existing
        /// product with a short code be saved unchanged.
        /// </summary>
        private bool CodigoBarraSePuedeGuardar(string codigo)
        {
            if (CodigoBarraEsValido(codigo))
                return true;

            if (EsEdicion && !string.IsNullOrWhiteSpace(_codigoBarraOriginalCargado))
            {
                return string.Equals((codigo ?? string.Empty).Trim(), _codigoBarraOriginalCargado, StringComparison.Ordinal);
            }

            return false;
        }

        /// <summary>
        /// Pairs boxes and labels by index, stopping at the shorter array. For example, blank
        /// Cantidad and Precio de venta boxes give "Cantidad, Precio de venta". The result is an
        /// empty string when nothing is missing.
        /// </summary>
        private string DescribirCamposFaltantes(params TextBox[] tbs)
        {
            var nombres = new List<string>();
            var labels = NombresCamposObligatorios; // mismo orden que se pasa
            for (int i = 0; i < tbs.Length && i < labels.Length; i++)
                if (string.IsNullOrWhiteSpace(tbs[i].Text))
                    nombres.Add(labels[i]);
            return nombres.Count > 0 ? string.Join(", ", nombres) : string.Empty;
        }

        /// <summary>
        /// Removing the handler before adding it keeps exactly one subscription, even if the same
        /// box is highlighted several times. A resource reference is used so the brush follows
        /// theme resources.
        /// </summary>
        private static void ResaltarCampoInvalido(TextBox tb)
        {
            tb.SetResourceReference(Control.BorderBrushProperty, "AppDangerBrush");
            tb.LostFocus -= CampoInvalido_LostFocus;
            tb.LostFocus += CampoInvalido_LostFocus;
        }

        private static void CampoInvalido_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox tb)
            {
                // Restaurar el color neutro propio de los campos de esta ventana.
                tb.SetResourceReference(Control.BorderBrushProperty, "NuevoProductoInputBorderBrush");
                // The handler unsubscribes itself, so the border resets on the first focus loss
                // only.
                tb.LostFocus -= CampoInvalido_LostFocus;
            }
        }

        /// <summary>
        /// Unsaved images are discarded first, while the session lists still describe what was
        /// uploaded. The image state fields are cleared further down.
        /// </summary>
        private void Limpiar()
        {
            // Borrar del disco las imágenes recién subidas que no se usaron y
            // restaurar las manuales de los colores renombrados que sí quedan.
            DescartarImagenesNoGuardadas();
            _imagenesVariantesOriginales.Clear();

            // 1) Datos
            txtArticulo.Clear(); txtMarca.Clear(); txtCodigoBarra.Clear(); txtCategoria.Clear();
            // Empties each suggestion list and closes its popup so no stale results appear on the
            // next product.
            lstArticuloSugerencias.ItemsSource = null; popupArticulos.IsOpen = false;
            lstMarcaSugerencias.ItemsSource = null; popupMarcas.IsOpen = false;
            lstCategoriaSugerencias.ItemsSource = null; popupCategorias.IsOpen = false;
            txtDato.Clear(); cmbUnidadMedida.SelectedIndex = -1; txtCantidad.Clear(); txtStockMinimo.Clear();
            RestablecerIvaPredeterminadaDeAlta();
            // The margin-priority flag is reset together with the cost and price boxes.
            txtPrecio.Clear(); txtPrecioUnitario.Clear(); _gananciaManda = false; txtGananciaPct.Clear(); txtPrecioVenta.Clear();
            txtPrecioVenta2.Clear(); txtPrecioVenta3.Clear(); txtPrecioVenta4.Clear(); txtPrecioVenta5.Clear();
            // The backing values for price lists 2–5 are zeroed alongside their text boxes.
            _precioVenta2 = _precioVenta3 = _precioVenta4 = _precioVenta5 = 0m;
            _listaPrecioManual.Clear();
            ActualizarSeleccionarTodas();
            ActualizarVisibilidadListasPrecios();
            ActualizarModoIngresoCosto();
            txtTalleEdit.Clear(); txtColorEdit.Clear();
            VarianteAtributo1Nombre = null; VarianteAtributo2Nombre = null;
            // Clearing ProductoId returns the form to new-product mode. The scan buffer is emptied
            // so partial scanner input does not carry into the next product.
            ProductoId = null; _lockPU = false; _scanBuffer.Clear();

            // 2) Cursor listo para el próximo escaneo
            txtCodigoBarra.Focus();

            // 3) Imagen
            LimpiarImagenSeleccionada();
            // Dropping the loaded image references means a later save treats the form as having no
            // previous image.
            _imagenOriginal = null;
            _imagenUrlOriginal = null;
            _imagenKeyOriginal = null;
            _imagenEliminadaManual = false;

            // 4) Variantes
            Variantes.Clear();
        }

        private void Msg(string m) => CustomMessageBox.Show(m, "Nuevo Producto",
                    MessageBoxButton.OK, MessageBoxImage.Information);

        /// <summary>
        /// Callers that await this are delayed half a second after the message is queued.
        /// </summary>
        private async Task SnackAsync(string m)
        {
            _messageQueue.Enqueue(m);
            await Task.Delay(500);
        }

        /// <summary>
        /// Offers a label only for a newly created product that received a positive id.
        /// </summary>
        internal static bool DebeOfrecerEtiqueta(bool esProductoNuevo, int productoId)
            => esProductoNuevo && productoId > 0;

        /// <summary>
        /// Passes a single-id list, the origin name and true to the supplied opener. Taking the
        /// opener as a delegate keeps this method independent of the main window.
        /// </summary>
        internal static Task<bool> AbrirEtiquetaGuardadaAsync(
            int productoId,
            Func<IReadOnlyCollection<int>, string, bool, Task<bool>> abrirEtiquetas)
            => abrirEtiquetas(new[] { productoId }, "NuevoProducto", true);

        /// <summary>
        /// Shows a snackbar with a print action that starts printing for the saved id without
        /// waiting. The message is never merged as a duplicate and stays for 8 seconds.
        /// </summary>
        private void SnackConEtiqueta(string mensaje, int productoId)
        {
            _messageQueue.Enqueue(
                mensaje,
                "Imprimir etiqueta",
                id => _ = ImprimirEtiquetaGuardadaAsync(id),
                productoId,
                promote: false,
                neverConsiderToBeDuplicate: true,
                durationOverride: TimeSpan.FromSeconds(8));
        }

        /// <summary>
        /// Returns silently when the main window is not a MainWindow. Failures are logged rather
        /// than rethrown, because the snackbar action does not observe the task.
        /// </summary>
        private async Task ImprimirEtiquetaGuardadaAsync(int productoId)
        {
            if (Application.Current.MainWindow is not MainWindow mainWindow)
            {
                return;
            }

            try
            {
                await AbrirEtiquetaGuardadaAsync(productoId, mainWindow.AbrirEtiquetasAsync);
            }
            catch (Exception ex)
            {
                AppLog.Error(
                    "Stock",
                    "ImprimirEtiquetaProductoNuevo",
                    "No se pudo abrir las etiquetas del producto guardado.",
                    ex);
            }
        }

        /// <summary>
        /// Mentions the store sync only when cloud mode is on, the plan allows the integration, a
        /// real database helper exists, an enabled offline runtime is connected, and at least one
        /// connection row has Status = 'connected'. Any query failure falls back to the generic
        /// message.
        /// </summary>
        private async Task<string> GetSaveSuccessMessageAsync()
        {
            var puedeConsultarTn =
                IsCloudMode &&
                PlanGatingHelper.PlanPermiteIntegracionTiendaNube() &&
                _dbHelper != null &&
                _dbHelper is not NullDatabaseHelper;

            if (!puedeConsultarTn)
                return "Producto guardado exitosamente.";

            var cloudRuntime = App.ServiceProvider.GetService<CloudOfflineRuntimeService>();
            if (cloudRuntime?.Enabled == true && !cloudRuntime.IsConnected)
                return "Producto guardado exitosamente.";

            try
            {
                var count = await _dbHelper!.ExecuteScalarAsync<int>(
                    "SELECT COUNT(*) FROM TiendaNubeConnection WHERE Status = 'connected';");

                return count > 0
                    ? "Producto guardado. Se sincronizará con TiendaNube."
                    : "Producto guardado exitosamente.";
            }
            catch
            {
                return "Producto guardado exitosamente.";
            }
        }

        /// <summary>
        /// Copies the parent image into the images folder as
        /// "&lt;barcode&gt;_&lt;talle&gt;_&lt;color&gt;.webp", using a new GUID when the barcode is
        /// blank and stripping invalid filename characters from the suffix. A missing source or any
        /// IO error returns the parent path unchanged. An existing destination is overwritten.
        /// </summary>
        private string CopiarImagenVariante(string parentPath, Variante v, List<string>? copiasCreadas = null)
        {
            if (string.IsNullOrWhiteSpace(parentPath) || !File.Exists(parentPath))
                return parentPath;

            try
            {
                Directory.CreateDirectory(_imagenesDir);
                
                var barcode = !string.IsNullOrWhiteSpace(txtCodigoBarra.Text) ? txtCodigoBarra.Text.Trim() : Guid.NewGuid().ToString();
                var suffix = (v.Talle + "_" + v.Color).Trim();
                suffix = string.Join("", suffix.Split(Path.GetInvalidFileNameChars()));
                if (!string.IsNullOrWhiteSpace(suffix)) barcode = $"{barcode}_{suffix}";
                
                var destPath = Path.Combine(_imagenesDir, $"{barcode}.webp");
                bool existiaDestino = File.Exists(destPath);
                File.Copy(parentPath, destPath, overwrite: true);
                // Solo los archivos creados en esta operación cuentan como del
                // formulario: si reemplazan uno preexistente (imagen manual de
                // una variante al re-sincronizar precios), no debe borrarse.
                if (!existiaDestino)
                {
                    copiasCreadas?.Add(destPath);
                }
                return destPath;
            }
            catch
            {
                return parentPath;
            }
        }
        /// <summary>
        /// Returns zero when no quantity was loaded or the text still matches the loaded text, so
        /// reformatting alone does not create a stock adjustment. Otherwise it returns the
        /// difference adjusted by AjustarAPeso; for example, loaded 10 and typed 12.5 gives 2.5.
        /// </summary>
        private decimal CalcularDeltaStockEditado(decimal cantidadEscrita)
        {
            if (!_cantidadCargada.HasValue ||
                string.Equals(txtCantidad.Text?.Trim(), _cantidadTextoCargada?.Trim(), StringComparison.Ordinal))
                return 0m;
            return PesoHelper.AjustarAPeso(cantidadEscrita - _cantidadCargada.Value);
        }

        /// <summary>
        /// Paths are de-duplicated case-insensitively.
        /// </summary>
        private void RegistrarArchivoSesion(string archivo)
        {
            if (!string.IsNullOrWhiteSpace(archivo)
                && !_archivosImagenSesion.Contains(archivo, StringComparer.OrdinalIgnoreCase))
            {
                _archivosImagenSesion.Add(archivo);
            }
        }

        /// <summary>
        /// Deletes the file only if it was registered in this session; unregistered paths are left
        /// on disk.
        /// </summary>
        private void DescartarArchivoSesion(string archivo)
        {
            if (string.IsNullOrWhiteSpace(archivo))
                return;

            int idx = _archivosImagenSesion.FindIndex(a => string.Equals(a, archivo, StringComparison.OrdinalIgnoreCase));
            if (idx < 0)
                return;

            _archivosImagenSesion.RemoveAt(idx);
            BorrarArchivosImagen(new[] { archivo });
        }

        private void DescartarClaveNubeSesion(string clave)
        {
            // Remove returning false means the key was not created in this session, so nothing is
            // deleted.
            if (string.IsNullOrWhiteSpace(clave) || !_clavesNubeSesion.Remove(clave))
                return;

            BorrarObjetosNube(new[] { clave });
        }

        /// <summary>
        /// Copies the service to a local before starting background work. Nothing happens when
        /// there are no keys or the service is not configured. Keys are deleted one at a time in
        /// the background, and each failure is ignored so the remaining keys are still tried; the
        /// caller does not wait.
        /// </summary>
        private void BorrarObjetosNube(IReadOnlyCollection<string> claves)
        {
            var servicio = _cloudImageService;
            if (claves.Count == 0 || servicio is not { IsConfigured: true })
                return;

            _ = Task.Run(async () =>
            {
                foreach (var clave in claves)
                {
                    try { await servicio.DeleteImageAsync(clave); }
                    catch (Exception) { }
                }
            });
        }

        /// <summary>
        /// Passes ToList snapshots because the lists are cleared right after the calls, while cloud
        /// deletion enumerates later in the background.
        /// </summary>
        private void DescartarImagenesNoGuardadas()
        {
            if (_archivosImagenSesion.Count > 0)
            {
                BorrarArchivosImagen(_archivosImagenSesion.ToList());
                _archivosImagenSesion.Clear();
            }

            if (_clavesNubeSesion.Count > 0)
            {
                BorrarObjetosNube(_clavesNubeSesion.ToList());
                _clavesNubeSesion.Clear();
            }

            // The pending-deletion list is emptied without deleting those files.
            _archivosPendientesDeBorrado.Clear();
        }
    }
}
