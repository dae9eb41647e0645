/*
 * Edits stock grid cells in place, deletes a product from the context menu and loads the price
 * lists that drive the sale-price columns. An edit flows from the cell's editor
 * (ExtractInlineEditor) into PrepareInlineEditAsync, which validates the raw text for the column
 * on a clone and returns Invalid, NoChanges or Changed; ApplyInlineEditToViewModel then copies
 * only that column's fields onto the grid row. The caches that hold product copies
 * (_selectedProductsById, _pagedProducts, _currentSourceProducts, _quickSearchSourceProducts) are
 * then kept in step by the sync helpers, and variant edits recompute the parent's quantity from
 * the database. Columns are told apart by reference against the named column fields, so every
 * column switch here must list the same fields. The text-box handlers filter keystrokes and pastes
 * so numeric editors only ever hold text the later parsers accept.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using sistemaStock.Helpers;
using sistemaStock.Models;
using Clipboard = System.Windows.Clipboard;
using Cursors = System.Windows.Input.Cursors;
using DataFormats = System.Windows.DataFormats;
using Keyboard = System.Windows.Input.Keyboard;
using Brushes = System.Windows.Media.Brushes;
using MessageBox = System.Windows.MessageBox;
using MessageBoxResult = System.Windows.MessageBoxResult;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using UserControl = System.Windows.Controls.UserControl;
using Image = System.Windows.Controls.Image;
using sistemaStock.Services;
using System.Net.Http.Headers;
using System.Windows.Threading;
using sistemaStock.Ventanas;
using System.Windows.Media.Animation;
using Color = System.Windows.Media.Color;
using Microsoft.WindowsAPICodePack.Dialogs;
using ClosedXML.Excel;
using QRCoder;
using System.Collections.Concurrent;

namespace sistemaStock.Ventanas
{
    /// <summary>
    /// Lógica de interacción para VerStock.xaml
    /// </summary>
    public partial class VerStock : UserControl
    {
        /// <summary>
        /// Resolves the TextBox that holds the typed value: the editing element may be the TextBox
        /// itself or a template root that contains one, so the visual tree is searched for a
        /// descendant. Anything that is not a FrameworkElement, including null, yields null.
        /// </summary>
        private static TextBox? ExtractInlineEditor(object? editingElement)
        {
            if (editingElement is TextBox directTextBox)
            {
                return directTextBox;
            }

            if (editingElement is not FrameworkElement root)
            {
                return null;
            }

            return VisualTreeHelpers.FindDescendant<TextBox>(root);
        }

        /// <summary>
        /// Validates the text typed into one cell and builds the product as it would look after the
        /// edit. All changes go onto a clone, so the caller's row stays untouched until it decides
        /// to apply the result. Each column branch ends in Invalid (with a message, or with null),
        /// NoChanges or Changed. Values are normalized before comparing: for Marca, a stored "Acme"
        /// and typed "  Acme " both become "Acme", so nothing is saved. Any column without a branch
        /// falls through to Invalid(null) at the end.
        /// </summary>
        private async Task<InlineEditPreparationResult> PrepareInlineEditAsync(
            Producto producto,
            DataGridColumn column,
            string? rawText,
            IDatabaseHelper db,
            CancellationToken cancellationToken)
        {
            Producto updated = producto.Clone();

            // Articulo is the only required text field. The ordinal comparison treats a change of
            // case as a change: "mesa" edited to "Mesa" returns Changed.
            if (ReferenceEquals(column, colArticulo))
            {
                string? nuevoArticulo = rawText.Trim();
                if (string.IsNullOrWhiteSpace(nuevoArticulo))
                {
                    return InlineEditPreparationResult.Invalid("El artículo no puede quedar vacío.");
                }

                if (string.Equals(producto.Articulo, nuevoArticulo, StringComparison.Ordinal))
                {
                    return InlineEditPreparationResult.NoChanges();
                }

                updated.Articulo = nuevoArticulo;
                return InlineEditPreparationResult.Changed(updated);
            }

            if (ReferenceEquals(column, colMarca))
            {
                // Optional text fields treat blank input as null. Both sides are normalized, so a
                // stored empty or whitespace value and an emptied cell compare equal and report
                // NoChanges.
                string? nuevaMarca = NormalizeOptionalInlineText(rawText);
                if (string.Equals(NormalizeOptionalInlineText(producto.Marca), nuevaMarca, StringComparison.Ordinal))
                {
                    return InlineEditPreparationResult.NoChanges();
                }

                updated.Marca = nuevaMarca;
                return InlineEditPreparationResult.Changed(updated);
            }

            if (ReferenceEquals(column, colCodigoBarra))
            {
                string? nuevoCodigo = NormalizeOptionalInlineText(rawText);
                if (string.Equals(NormalizeOptionalInlineText(producto.CodigoBarra), nuevoCodigo, StringComparison.Ordinal))
                {
                    return InlineEditPreparationResult.NoChanges();
                }

                // Validation only runs once a real change is detected, and it receives the old
                // code too so the rule can compare against it.
                string? codigoError = StockInlineEditRules.ValidateCodigo(nuevoCodigo, producto.CodigoBarra);
                if (codigoError != null)
                {
                    return InlineEditPreparationResult.Invalid(codigoError);
                }

                // The duplicate lookup is skipped when the code is being cleared, since a null
                // code cannot collide.
                if (nuevoCodigo != null)
                {
                    string? duplicado = await StockInlineEditRules.FindDuplicateArticuloAsync(db, producto, nuevoCodigo, cancellationToken);
                    if (duplicado != null)
                    {
                        // A repeated code is allowed only after the user confirms in this modal
                        // dialog. Any answer other than Yes rejects the edit with a null message,
                        // unlike the other rejections, which carry text.
                        MessageBoxResult confirmacion = CustomMessageBox.Show(
                            $"El código '{nuevoCodigo}' ya lo tiene '{duplicado}'. Si lo repetís, el lector va a encontrar dos productos.{Environment.NewLine}{Environment.NewLine}¿Guardarlo igual?",
                            "Código repetido",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Warning);
                        if (confirmacion != MessageBoxResult.Yes)
                        {
                            return InlineEditPreparationResult.Invalid(null);
                        }
                    }
                }

                updated.CodigoBarra = nuevoCodigo;
                return InlineEditPreparationResult.Changed(updated);
            }

            if (ReferenceEquals(column, colCategoria))
            {
                string? nuevaCategoria = NormalizeOptionalInlineText(rawText);
                if (string.Equals(NormalizeOptionalInlineText(producto.Categoria), nuevaCategoria, StringComparison.Ordinal))
                {
                    return InlineEditPreparationResult.NoChanges();
                }

                updated.Categoria = nuevaCategoria;
                // Category and provider changes set refreshMetadata, the only two columns here
                // that do.
                return InlineEditPreparationResult.Changed(updated, refreshMetadata: true);
            }

            if (ReferenceEquals(column, colDato))
            {
                string? nuevoDato = NormalizeOptionalInlineText(rawText);
                if (string.Equals(NormalizeOptionalInlineText(producto.Dato), nuevoDato, StringComparison.Ordinal))
                {
                    return InlineEditPreparationResult.NoChanges();
                }

                updated.Dato = nuevoDato;
                return InlineEditPreparationResult.Changed(updated);
            }

            if (ReferenceEquals(column, colProveedor))
            {
                string? nombreProveedor = NormalizeOptionalInlineText(rawText);
                // Provider names compare case-insensitively, so typing "acme" over "Acme" is
                // NoChanges and triggers no database lookup.
                if (string.Equals(NormalizeOptionalInlineText(producto.NombreProveedor), nombreProveedor, StringComparison.OrdinalIgnoreCase))
                {
                    return InlineEditPreparationResult.NoChanges();
                }

                // Clearing the provider drops both the name and the default provider ID together,
                // so the row never keeps an ID without a name.
                if (string.IsNullOrWhiteSpace(nombreProveedor))
                {
                    updated.NombreProveedor = null;
                    updated.ProveedorPredeterminadoID = null;
                    return InlineEditPreparationResult.Changed(updated, refreshMetadata: true);
                }

                // The typed name must match an existing provider. The saved name is taken from the
                // database record, so its casing follows the stored provider rather than what was
                // typed.
                Proveedor? proveedor = await db.GetProveedorPorNombreAsync(nombreProveedor, cancellationToken);
                if (proveedor == null)
                {
                    return InlineEditPreparationResult.Invalid($"El proveedor '{nombreProveedor}' no existe.");
                }

                updated.NombreProveedor = proveedor.Nombre;
                updated.ProveedorPredeterminadoID = proveedor.Id;
                return InlineEditPreparationResult.Changed(updated, refreshMetadata: true);
            }

            if (ReferenceEquals(column, colCantidad))
            {
                // Parent products in variant mode cannot take a typed quantity; see
                // IsInlineEditBlocked.
                if (IsInlineEditBlocked(producto, column))
                {
                    return InlineEditPreparationResult.Invalid("La cantidad del producto padre se calcula automáticamente a partir de sus variantes.");
                }

                // Quantities use the quantity parser rather than the flexible decimal one, and
                // negatives are rejected.
                if (!NumberParsingHelper.TryParseCantidad(rawText, out decimal nuevaCantidad) || nuevaCantidad < 0)
                {
                    return InlineEditPreparationResult.Invalid("La cantidad debe ser un número válido mayor o igual a cero.");
                }

                // The value is adjusted by PesoHelper before the comparison, so input that adjusts
                // to the current quantity counts as NoChanges.
                nuevaCantidad = PesoHelper.AjustarAPeso(nuevaCantidad);
                if (producto.Cantidad == nuevaCantidad)
                {
                    return InlineEditPreparationResult.NoChanges();
                }

                updated.Cantidad = nuevaCantidad;
                return InlineEditPreparationResult.Changed(updated);
            }

            if (ReferenceEquals(column, colStockMinimo))
            {
                if (IsInlineEditBlocked(producto, column))
                {
                    return InlineEditPreparationResult.Invalid("El stock mínimo del producto padre se configura en sus variantes.");
                }

                // An empty stock minimum means "use the general minimum" and is stored as null. It
                // is only a change when a value was set before.
                string? rawStockMinimo = rawText.Trim();
                if (string.IsNullOrWhiteSpace(rawStockMinimo))
                {
                    if (!producto.StockMinimo.HasValue)
                    {
                        return InlineEditPreparationResult.NoChanges();
                    }

                    updated.StockMinimo = null;
                    return InlineEditPreparationResult.Changed(updated);
                }

                if (!NumberParsingHelper.TryParseCantidad(rawStockMinimo, out decimal nuevoStockMinimo) || nuevoStockMinimo < 0)
                {
                    return InlineEditPreparationResult.Invalid("El stock mínimo debe ser un número mayor o igual a cero, o dejalo vacío para usar el general.");
                }

                // The parsed value is written to the clone before the comparison. On NoChanges the
                // clone is discarded, so the write has no effect.
                updated.StockMinimo = nuevoStockMinimo;
                if (producto.StockMinimo == updated.StockMinimo)
                {
                    return InlineEditPreparationResult.NoChanges();
                }

                return InlineEditPreparationResult.Changed(updated);
            }

            if (ReferenceEquals(column, colPrecioCosto))
            {
                // Cost prices, like sale prices 2 to 5, accept zero. Only the main sale price
                // below passes requirePositive.
                return PrepareInlineDecimalEdit(
                    updated,
                    rawText,
                    producto.Precio,
                    value => updated.Precio = value,
                    "El precio de costo debe ser un número válido.");
            }

            if (ReferenceEquals(column, colPrecioUnitarioCosto))
            {
                return PrepareInlineDecimalEdit(
                    updated,
                    rawText,
                    producto.PrecioUnitario,
                    value => updated.PrecioUnitario = value,
                    "El precio unitario debe ser un número válido.");
            }

            if (ReferenceEquals(column, colPrecioVenta))
            {
                return PrepareInlineDecimalEdit(
                    updated,
                    rawText,
                    producto.PrecioVenta,
                    value => updated.PrecioVenta = value,
                    "El precio de venta debe ser un número válido.",
                    requirePositive: true);
            }

            if (ReferenceEquals(column, colPrecioVenta2))
            {
                return PrepareInlineDecimalEdit(
                    updated,
                    rawText,
                    producto.PrecioVenta2,
                    value => updated.PrecioVenta2 = value,
                    "El precio de venta 2 debe ser un número válido.");
            }

            if (ReferenceEquals(column, colPrecioVenta3))
            {
                return PrepareInlineDecimalEdit(
                    updated,
                    rawText,
                    producto.PrecioVenta3,
                    value => updated.PrecioVenta3 = value,
                    "El precio de venta 3 debe ser un número válido.");
            }

            if (ReferenceEquals(column, colPrecioVenta4))
            {
                return PrepareInlineDecimalEdit(
                    updated,
                    rawText,
                    producto.PrecioVenta4,
                    value => updated.PrecioVenta4 = value,
                    "El precio de venta 4 debe ser un número válido.");
            }

            if (ReferenceEquals(column, colPrecioVenta5))
            {
                return PrepareInlineDecimalEdit(
                    updated,
                    rawText,
                    producto.PrecioVenta5,
                    value => updated.PrecioVenta5 = value,
                    "El precio de venta 5 debe ser un número válido.");
            }

            return InlineEditPreparationResult.Invalid(null);
        }

        /// <summary>
        /// Shared parser for the price columns. applyValue is a closure over the same clone passed
        /// as updated, so calling it fills in the returned product. Negatives and unparsable text
        /// return the column's own message. With requirePositive, zero is caught by the second
        /// check: "0" passes the first test (0 is not below 0) and then fails parsedValue &lt;= 0
        /// with the fixed sale-price message.
        /// </summary>
        private static InlineEditPreparationResult PrepareInlineDecimalEdit(
            Producto updated,
            string? rawText,
            decimal currentValue,
            Action<decimal> applyValue,
            string invalidMessage,
            bool requirePositive = false)
        {
            if (!NumberParsingHelper.TryParseDecimalFlexible(rawText, out decimal parsedValue) || parsedValue < 0)
            {
                return InlineEditPreparationResult.Invalid(invalidMessage);
            }

            if (requirePositive && parsedValue <= 0)
            {
                return InlineEditPreparationResult.Invalid("El precio de venta tiene que ser mayor que 0.");
            }

            if (currentValue == parsedValue)
            {
                return InlineEditPreparationResult.NoChanges();
            }

            applyValue(parsedValue);
            return InlineEditPreparationResult.Changed(updated);
        }

        /// <summary>
        /// Copies back only the properties that belong to the edited column, so the row's other
        /// fields keep their current values instead of being replaced wholesale by the clone. The
        /// provider column copies both name and ID. A column not listed here changes nothing.
        /// </summary>
        private void ApplyInlineEditToViewModel(Producto target, Producto updated, DataGridColumn column)
        {
            if (ReferenceEquals(column, colArticulo))
            {
                target.Articulo = updated.Articulo;
                return;
            }

            if (ReferenceEquals(column, colMarca))
            {
                target.Marca = updated.Marca;
                return;
            }

            if (ReferenceEquals(column, colCodigoBarra))
            {
                target.CodigoBarra = updated.CodigoBarra;
                return;
            }

            if (ReferenceEquals(column, colCategoria))
            {
                target.Categoria = updated.Categoria;
                return;
            }

            if (ReferenceEquals(column, colDato))
            {
                target.Dato = updated.Dato;
                return;
            }

            if (ReferenceEquals(column, colProveedor))
            {
                target.NombreProveedor = updated.NombreProveedor;
                target.ProveedorPredeterminadoID = updated.ProveedorPredeterminadoID;
                return;
            }

            if (ReferenceEquals(column, colCantidad))
            {
                target.Cantidad = updated.Cantidad;
                return;
            }

            if (ReferenceEquals(column, colStockMinimo))
            {
                target.StockMinimo = updated.StockMinimo;
                return;
            }

            if (ReferenceEquals(column, colPrecioCosto))
            {
                target.Precio = updated.Precio;
                return;
            }

            if (ReferenceEquals(column, colPrecioUnitarioCosto))
            {
                target.PrecioUnitario = updated.PrecioUnitario;
                return;
            }

            if (ReferenceEquals(column, colPrecioVenta))
            {
                target.PrecioVenta = updated.PrecioVenta;
                return;
            }

            if (ReferenceEquals(column, colPrecioVenta2))
            {
                target.PrecioVenta2 = updated.PrecioVenta2;
                return;
            }

            if (ReferenceEquals(column, colPrecioVenta3))
            {
                target.PrecioVenta3 = updated.PrecioVenta3;
                return;
            }

            if (ReferenceEquals(column, colPrecioVenta4))
            {
                target.PrecioVenta4 = updated.PrecioVenta4;
                return;
            }

            if (ReferenceEquals(column, colPrecioVenta5))
            {
                target.PrecioVenta5 = updated.PrecioVenta5;
            }
        }

        /// <summary>
        /// Blocking applies only to the quantity and stock-minimum columns, only while variant mode
        /// is on, and only for rows flagged as visual parents. Every other combination stays
        /// editable.
        /// </summary>
        private bool IsInlineEditBlocked(Producto producto, DataGridColumn column)
        {
            if (!ReferenceEquals(column, colCantidad) && !ReferenceEquals(column, colStockMinimo))
            {
                return false;
            }

            if (!VariantModeHelper.AreVariantsEnabled())
            {
                return false;
            }

            return producto.EsProductoPadreVisual;
        }

        /// <summary>
        /// Refreshes the stored copy of a product only if it is already selected; it never adds a
        /// product to the selection. A clone is stored, so later edits to the grid row do not
        /// silently change the snapshot.
        /// </summary>
        private void SyncInlineEditedSelectionSnapshot(Producto producto)
        {
            if (_selectedProductsById.ContainsKey(producto.Id))
            {
                _selectedProductsById[producto.Id] = producto.Clone();
            }
        }

        /// <summary>
        /// After a variant changes, recomputes the parent's quantity as the SQL sum of all its
        /// variants' Cantidad. It stops when variant mode is off or the child has no positive
        /// PadreID. SUM over no rows yields NULL, which arrives as null and leaves the parent
        /// untouched.
        /// </summary>
        private async Task RefreshParentQuantityAfterVariantEditAsync(Producto updatedChild, IDatabaseHelper db, CancellationToken cancellationToken)
        {
            if (!VariantModeHelper.AreVariantsEnabled())
            {
                return;
            }

            if (!updatedChild.PadreID.HasValue || updatedChild.PadreID.Value <= 0)
            {
                return;
            }

            int parentId = updatedChild.PadreID.Value;
            decimal? sumaVariantes = await db.ExecuteScalarAsync<decimal?>(
                "SELECT CAST(SUM(Cantidad) AS DECIMAL(18,3)) FROM Productos WHERE PadreID = @Id",
                new { Id = parentId },
                cancellationToken,
                "RefreshParentQuantityAfterVariantEditAsync");

            if (!sumaVariantes.HasValue)
            {
                return;
            }

            // The same PesoHelper adjustment used for typed quantities is applied to the sum, e.g.
            // variants of 1.5 and 2.25 give 3.75 before adjustment.
            decimal parentQty = PesoHelper.AjustarAPeso(sumaVariantes.Value);

            // The page list and the source list are searched and updated separately. Only the page
            // copy also refreshes the selection snapshot.
            var parentInPage = _pagedProducts.FirstOrDefault(p => p.Id == parentId);
            if (parentInPage != null)
            {
                parentInPage.Cantidad = parentQty;
                SyncInlineEditedSelectionSnapshot(parentInPage);
            }

            var parentInSource = _currentSourceProducts.FirstOrDefault(p => p.Id == parentId);
            if (parentInSource != null)
            {
                parentInSource.Cantidad = parentQty;
            }

            // The quick-search cache may not exist yet; when it does, its entry is updated in
            // place by index.
            if (_quickSearchSourceProducts != null)
            {
                int qsIndex = _quickSearchSourceProducts.FindIndex(p => p.Id == parentId);
                if (qsIndex >= 0)
                {
                    _quickSearchSourceProducts[qsIndex].Cantidad = parentQty;
                }
            }
        }

        /// <summary>
        /// Replaces the quick-search cache entry with a clone of the edited product. It does
        /// nothing when there is no cache, when the Id is not positive, or when the product is not
        /// in the cache.
        /// </summary>
        private void UpdateQuickSearchCacheProduct(Producto updated)
        {
            var cache = _quickSearchSourceProducts;
            if (cache == null || updated.Id <= 0)
            {
                return;
            }

            int idx = cache.FindIndex(p => p.Id == updated.Id);
            if (idx >= 0)
            {
                cache[idx] = updated.Clone();
            }
        }

        /// <summary>
        /// Trims optional text and maps blank to null: "  Rojo " becomes "Rojo", "   " becomes
        /// null. Callers rely on null, never an empty string, for "no value".
        /// </summary>
        private static string? NormalizeOptionalInlineText(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            string trimmed = value.Trim();
            return trimmed.Length == 0 ? null : trimmed;
        }

        /// <summary>
        /// Display names for the editable columns; null marks a column with no inline edit support.
        /// This list must cover the same columns as PrepareInlineEditAsync.
        /// </summary>
        private string? GetInlineEditableFieldName(DataGridColumn column)
        {
            if (ReferenceEquals(column, colArticulo))
            {
                return "Artículo";
            }

            if (ReferenceEquals(column, colMarca))
            {
                return "Marca";
            }

            if (ReferenceEquals(column, colCodigoBarra))
            {
                return "Código de barra";
            }

            if (ReferenceEquals(column, colCategoria))
            {
                return "Categoría";
            }

            if (ReferenceEquals(column, colDato))
            {
                return "Dato";
            }

            if (ReferenceEquals(column, colProveedor))
            {
                return "Proveedor";
            }

            if (ReferenceEquals(column, colCantidad))
            {
                return "Cantidad";
            }

            if (ReferenceEquals(column, colStockMinimo))
            {
                return "Stock mínimo";
            }

            if (ReferenceEquals(column, colPrecioCosto))
            {
                return "P. Costo (Lote)";
            }

            if (ReferenceEquals(column, colPrecioUnitarioCosto))
            {
                return "P. Unit. Costo";
            }

            if (ReferenceEquals(column, colPrecioVenta))
            {
                return "P. Venta";
            }

            if (ReferenceEquals(column, colPrecioVenta2))
            {
                return "P. Venta 2";
            }

            if (ReferenceEquals(column, colPrecioVenta3))
            {
                return "P. Venta 3";
            }

            if (ReferenceEquals(column, colPrecioVenta4))
            {
                return "P. Venta 4";
            }

            if (ReferenceEquals(column, colPrecioVenta5))
            {
                return "P. Venta 5";
            }

            return null;
        }

        /// <summary>
        /// A first click on an unfocused editor is swallowed and focus is given explicitly. Without
        /// this, the click would place the caret and undo the select-all done when focus arrives.
        /// </summary>
        private void StockInlineTextBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is TextBox textBox && !textBox.IsKeyboardFocusWithin)
            {
                e.Handled = true;
                textBox.Focus();
            }
        }

        /// <summary>
        /// Selecting all on focus lets typing replace the whole value instead of inserting into it.
        /// </summary>
        private void StockInlineTextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                textBox.SelectAll();
            }
        }

        /// <summary>
        /// Covers editors that already have keyboard focus when they load, so they also start with
        /// their text selected.
        /// </summary>
        private void StockInlineTextBox_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox textBox && textBox.IsKeyboardFocusWithin)
            {
                textBox.SelectAll();
            }
        }

        /// <summary>
        /// Quantity editors validate with the quantity parser; the decimal handler below uses the
        /// flexible price parser.
        /// </summary>
        private void StockCantidadEditTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (sender is not TextBox textBox)
            {
                return;
            }

            e.Handled = !IsInlineNumericInputAllowed(textBox, e.Text, useCantidadParser: true);
        }

        private void StockDecimalEditTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (sender is not TextBox textBox)
            {
                return;
            }

            e.Handled = !IsInlineNumericInputAllowed(textBox, e.Text, useCantidadParser: false);
        }

        /// <summary>
        /// Pastes without text data are cancelled outright. The parser is picked by the TextBox
        /// name, so renaming CantidadEditTextBox in the markup would switch quantity pastes to the
        /// price parser.
        /// </summary>
        private void StockNumericTextBox_Paste(object sender, DataObjectPastingEventArgs e)
        {
            if (sender is not TextBox textBox || !e.DataObject.GetDataPresent(typeof(string)))
            {
                e.CancelCommand();
                return;
            }

            string pastedText = (string)e.DataObject.GetData(typeof(string));
            bool useCantidadParser = string.Equals(textBox.Name, "CantidadEditTextBox", StringComparison.Ordinal);
            if (!IsInlineNumericInputAllowed(textBox, pastedText, useCantidadParser))
            {
                e.CancelCommand();
            }
        }

        /// <summary>
        /// Accepts input only if the text that would result still parses as a non-negative number.
        /// Only digits, '.' and ',' may be typed, so a minus sign never gets in. The result is
        /// built by removing the selection and inserting at the caret: with "12,5", the "5"
        /// selected (start 3, length 1) and "7" typed, the candidate is "12,7". Empty input and a
        /// blank result are allowed so the user can clear the field.
        /// </summary>
        private static bool IsInlineNumericInputAllowed(TextBox tb, string entrada, bool useCantidadParser)
        {
            if (string.IsNullOrEmpty(entrada))
            {
                return true;
            }

            if (entrada.Any(ch => !char.IsDigit(ch) && ch != '.' && ch != ','))
            {
                return false;
            }

            string textConEntrada = tb.Text.Remove(tb.SelectionStart, tb.SelectionLength);
            textConEntrada = textConEntrada.Insert(tb.SelectionStart, entrada);

            if (string.IsNullOrWhiteSpace(textConEntrada))
            {
                return true;
            }

            return useCantidadParser
                ? NumberParsingHelper.TryParseCantidad(textConEntrada, out decimal cantidad) && cantidad >= 0
                : NumberParsingHelper.TryParseDecimalFlexible(textConEntrada, out decimal valor) && valor >= 0;
        }

        /// <summary>
        /// Queues a check at Render priority, so it runs only after the dispatcher has worked
        /// through the selection change's higher-priority work. It then reads the stopwatch and
        /// logs a slow-selection warning when the elapsed time reaches SlowSelectionWarningMs.
        /// Nothing is logged if the control has unloaded by then. The returned operation is
        /// discarded on purpose, so the caller never waits.
        /// </summary>
        private void ScheduleSelectionRenderProbe(string operationId, Stopwatch sw, Producto producto, bool isChecked)
        {
            _ = Dispatcher.InvokeAsync(() =>
            {
                if (!_isControlLoaded)
                {
                    return;
                }

                long uiMs = sw.ElapsedMilliseconds;
                if (uiMs < SlowSelectionWarningMs)
                {
                    return;
                }

                AppLog.Advertencia(
                    "Stock",
                    "SeleccionStockLenta",
                    "La selección en la grilla de Stock demoró en reflejarse.",
                    resultado: "LENTO",
                    operacionId: operationId,
                    duracionMs: uiMs,
                    extra: BuildSelectionLogExtra(producto, isChecked));
            }, DispatcherPriority.Render);
        }

        /// <summary>
        /// The operation ID and click time are logged and passed on, so the editor opening can be
        /// tied back to this request in the log.
        /// </summary>
        private void EditarProductoContext_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem mi && mi.CommandParameter is Producto prod)
            {
                string operationId = BuildPerfOperationId("STKEDIT");
                DateTime clicStartedUtc = DateTime.UtcNow;
                AppLog.Info(
                    "Stock",
                    "EditarProductoSolicitado",
                    "Se solicita editar producto desde menu contextual.",
                    resultado: "OK",
                    operacionId: operationId,
                    extra: new Dictionary<string, string>
                    {
                        ["Source"] = "MenuContextual",
                        ["ProductoId"] = prod.Id.ToString(CultureInfo.InvariantCulture)
                    });
                AbrirEdicionProducto(prod, operationId, clicStartedUtc);
            }
        }

        /// <summary>
        /// Deletes one product chosen from the context menu. It validates before showing the
        /// confirmation dialog and again after confirmation, because the product may change while
        /// the dialog is open. Each pass may return a different instance, which then replaces
        /// producto. A null result from either pass ends the operation silently.
        /// </summary>
        private async void EliminarProductoContext_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem mi || mi.CommandParameter is not Producto producto)
            {
                return;
            }

            // Resolves a database helper on demand from the service provider when none is usable.
            // If that also fails, the code falls back to a NullDatabaseHelper.
            if (_dbHelper == null || _dbHelper is NullDatabaseHelper)
            {
                var dbFromProvider = App.ServiceProvider?.GetService<IDatabaseHelper>();
                if (dbFromProvider != null)
                {
                    _dbHelper = CreateStockDatabaseHelper(dbFromProvider);
                }
            }

            IDatabaseHelper db = _dbHelper ?? new NullDatabaseHelper();

            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                var productosValidadosIniciales = await ValidateProductsForDeletionAsync(new[] { producto }, db, "MenuContextual");
                if (productosValidadosIniciales == null)
                {
                    return;
                }

                producto = productosValidadosIniciales[0];

                // The wait cursor is cleared before the modal dialog and set again after it. The
                // finally block clears it on every exit, including the early returns.
                Mouse.OverrideCursor = null;

                AppLog.Info(
                    "Stock",
                    "EliminarProductoSolicitado",
                    "Se solicita confirmacion para eliminar un producto desde el menu contextual.",
                    resultado: "PENDIENTE",
                    extra: BuildDeleteLogExtra(new[] { producto }, "MenuContextual"));

                var confirmDialog = new DeleteConfirmationWindow(productosValidadosIniciales)
                {
                    Owner = Window.GetWindow(this)
                };

                if (confirmDialog.ShowDialog() != true)
                {
                    AppLog.Info(
                        "Stock",
                        "EliminarProductoCancelado",
                        "El usuario cancelo la eliminacion desde el menu contextual.",
                        resultado: "CANCELADO",
                        extra: BuildDeleteLogExtra(new[] { producto }, "MenuContextual"));
                    return;
                }

                Mouse.OverrideCursor = Cursors.Wait;
                var productosValidados = await ValidateProductsForDeletionAsync(new[] { producto }, db, "MenuContextualConfirmacion");
                if (productosValidados == null)
                {
                    return;
                }

                producto = productosValidados[0];

                // Products without a positive PadreID are deleted together with their variants; a
                // variant is deleted alone.
                if (producto.PadreID == null || producto.PadreID <= 0)
                {
                    await db.DeleteProductoConVariantesAsync(producto.Id);
                }
                else
                {
                    await db.DeleteProductoAsync(producto.Id);
                }

                // Remote images are removed only after the database delete succeeds, using keys
                // taken from the validated product.
                var remoteImageKeys = CollectRemoteImageKeys(new[] { producto });
                await TryDeleteRemoteImagesAsync(remoteImageKeys);
                // Caches are invalidated and the list reloaded from page 1 so the deleted row does
                // not linger in any cached copy.
                _geminiService?.InvalidateProductCache();
                InvalidateQuickSearchCache();

                ClearSelection();
                _currentPage = 1;
                await CargarProductosAsync();
                AppLog.Info(
                    "Stock",
                    "EliminarProducto",
                    "Producto eliminado desde menu contextual.",
                    resultado: "OK",
                    extra: BuildDeleteLogExtra(new[] { producto }, "MenuContextual", eliminados: 1, errores: 0));
            }
            catch (Exception ex)
            {
                Msg("Error eliminando: " + ex.Message);
                AppLog.Error(
                    "Stock",
                    "EliminarProducto",
                    "Error al eliminar producto desde menu contextual.",
                    ex,
                    resultado: "FALLA");
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Loads the price lists through the background read path with a timeout and falls back to
        /// _listasPreciosDefault when none can be read. A cancellation requested by the caller
        /// propagates; a timeout or any other error only switches to the defaults. Whatever the
        /// outcome, the active set, sale-price headers and filters are rebuilt afterwards.
        /// </summary>
        private async Task CargarListasPreciosAsync(CancellationToken cancellationToken = default)
        {
            if (!_isControlLoaded)
            {
                return;
            }

            if (_dbHelper == null || _dbHelper is NullDatabaseHelper)
            {
                var dbFromProvider = App.ServiceProvider?.GetService<IDatabaseHelper>();
                if (dbFromProvider != null)
                {
                    _dbHelper = CreateStockDatabaseHelper(dbFromProvider);
                }
            }

            // Without a usable background reader the defaults are shown at once. This path returns
            // before ApplyColumnPreferences, unlike the normal path.
            if (!TryResolveStockBackgroundReadDb(_dbHelper ?? new NullDatabaseHelper(), out var readDb))
            {
                _listasPrecios = _listasPreciosDefault;
                ActualizarListasPreciosActivas();
                ActualizarHeadersPrecioVenta();
                ActualizarFiltrosListasPrecios();
                return;
            }

            try
            {
                using var timeoutCts = CreateStockBackgroundTimeout(cancellationToken, CloudStockBackgroundTimeoutMs);
                var listas = await CloudOfflineUiFallbackHelper.ExecuteReadAsync(
                    readDb,
                    (helper, ct) => helper.GetListasPreciosAsync(ct),
                    "VerStock.ListasPrecios",
                    timeoutCts.Token);
                // The control may have unloaded during the await, so the result is dropped rather
                // than applied to a dead view.
                cancellationToken.ThrowIfCancellationRequested();
                if (!_isControlLoaded)
                {
                    return;
                }

                _listasPrecios = PrecioListaHelper.NormalizeListas(listas);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Espera larga de nube: se usan las listas por defecto.
                _listasPrecios = _listasPreciosDefault;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Nube temporalmente inalcanzable: se muestran las listas por defecto y
                // se sigue trabajando.
                _listasPrecios = _listasPreciosDefault;
            }

            ActualizarListasPreciosActivas();
            ActualizarHeadersPrecioVenta();
            ActualizarFiltrosListasPrecios();
            // Column preferences get true only when the grid is loaded and no load is in progress.
            ApplyColumnPreferences(gridProductos?.IsLoaded == true && !_isLoading);
        }

        /// <summary>
        /// Rebuilds the active list IDs from scratch; clearing first ensures lists that became
        /// inactive drop out.
        /// </summary>
        private void ActualizarListasPreciosActivas()
        {
            _listasPreciosActivas.Clear();
            foreach (var lista in _listasPrecios)
            {
                if (lista.Activa)
                {
                    _listasPreciosActivas.Add(lista.Id);
                }
            }
        }
    }
}
