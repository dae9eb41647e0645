/*
 * Handles quantity edits on sales cart lines: it filters what can be typed or pasted into the
 * inline quantity editor, applies the new quantity, and reserves or releases stock for the
 * difference on stock-backed lines. If the reservation fails, it puts back the previous quantity.
 * ProcesarEdicionCantidadAsync and RestaurarCantidadOriginal both read _cantidadOriginal, so that
 * field must hold the pre-edit value before an edit is committed. Cart-changing entry points first
 * take a mutation from CheckoutGate and do nothing if none is granted. The rest covers manual line
 * entry, recognition of adjustment lines (discount, surcharge, saldo a favor), and checks on an
 * applied credit note before charging.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Linq;
using System.Windows.Threading;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using SkiaSharp;
using QRCoder;
using System.Windows.Documents;
using sistemaStock.Models;
using sistemaStock.Helpers;
using sistemaStock.Services;
using System.Net.Sockets;
using System.Drawing;
using System.Drawing.Printing;
using System.Drawing.Text;
using System.Globalization;
using System.Data;
using Formatting = System.Xml.Formatting;
using Microsoft.Win32;
using ClosedXML.Excel;
using DataFormat = ClosedXML.Excel.XLDataType;
using System.Windows.Shell;

using System.Collections.Concurrent;

namespace sistemaStock.Ventanas;

public partial class Ventas : UserControl, INotifyPropertyChanged
{
    /// <summary>
    /// Returns true when the new quantity was applied and false when it was rejected or reverted.
    /// There are three paths: manual lines (product id 0), stock-free budget mode, and stock-backed
    /// lines, which try the FIFO adjustment first and then fall back to a plain reservation of the
    /// difference.
    /// </summary>
    private async Task<bool> ProcesarEdicionCantidadAsync(VentaItemViewModel itemVm, decimal nuevaCantidad, TextBox? tb)
	    {
	        // A null mutation means the edit is refused with false and nothing is touched. The
	        // granted mutation is disposed when the method returns, so it stays held across the
	        // awaits below.
	        using var cartMutation = CheckoutGate.TryBeginMutation();
	        if (cartMutation is null)
	        {
	            return false;
	        }

	        // A product id of 0 marks a manual line with no stock behind it, so only the quantity
	        // and totals change. Unlike the other paths, the editor text is not reformatted here.
	        if (itemVm.VentaItemProductoId == 0)
	        {
            // Item manual — no toca stock
            itemVm.Cantidad = nuevaCantidad;
            NotifyTotalChanged();
			            AppLog.Info("Ventas", "EditarCantidad", "Cantidad editada para item manual.", "OK", extra: new System.Collections.Generic.Dictionary<string, string>
	            {
	                ["Producto"] = itemVm.Articulo,
	                ["Cantidad"] = nuevaCantidad.ToString(CultureInfo.InvariantCulture)
	            });
	            return true;
	        }

        // In this mode the cart reserves no stock, so the quantity is applied directly. The text
        // box is rewritten in the canonical editable format.
        if (CarritoSinReservaStock)
        {
            itemVm.Cantidad = nuevaCantidad;
            if (tb is not null)
            {
                tb.Text = FormatCantidadEditable(itemVm, itemVm.Cantidad);
            }

            NotifyTotalChanged();
	            AppLog.Info("Ventas", "EditarCantidad", "Cantidad editada en modo presupuesto sin tocar stock.", "OK", extra: new System.Collections.Generic.Dictionary<string, string>
	            {
	                ["ProductoId"] = itemVm.VentaItemProductoId.ToString(CultureInfo.InvariantCulture),
	                ["Producto"] = itemVm.Articulo,
	                ["Cantidad"] = nuevaCantidad.ToString(CultureInfo.InvariantCulture)
	            });
	            return true;
	        }

        // Only the Aplicado and Rechazado results end the method here. Any other result falls
        // through to the generic delta reservation below.
        var resultado = await TryAjustarCantidadConFifoAsync(itemVm, nuevaCantidad, tb);
        if (resultado == AjusteCantidadResultado.Aplicado) return true;
        if (resultado == AjusteCantidadResultado.Rechazado) return false;

        // The change is measured from the value captured before editing, normalized by
        // PesoHelper.AjustarAPeso. For example, original 2 and new 5 give a delta of 3, so the
        // reservation call below receives -3; going from 5 to 2 gives -3 and the call receives +3.
        var delta = PesoHelper.AjustarAPeso(nuevaCantidad - _cantidadOriginal);
        // delta > 0 cuando aumenta la cantidad
        // delta < 0 cuando disminuye la cantidad
        try
        {
	            if (delta != 0m)
	            {
	                // The reservation returns the verified stock value. That value is copied into
	                // every cart line sharing the product id, so duplicate lines of the same
	                // product show the same available stock.
	                var valorVerificado = await UpdateCartStockReservationAsync(itemVm.ProductoOriginal, -delta);

                foreach (var itemDup in _carrito.Where(vm =>
                    vm.VentaItemProductoId == itemVm.VentaItemProductoId))
                {
                    itemDup.ProductoOriginal.Cantidad = valorVerificado;
                }
            }

            // This is reached only if the reservation did not throw. On an exception this
            // assignment is skipped and the catch blocks revert to _cantidadOriginal.
            itemVm.Cantidad = nuevaCantidad;
            if (tb is not null)
            {
                tb.Text = FormatCantidadEditable(itemVm, itemVm.Cantidad);
            }

	            // A global stock-changed notification is raised only when the cart is not
	            // buffering stock locally. The product cache is invalidated in either case.
	            _geminiService?.InvalidateProductCache();
	            if (!UsesBufferedLocalCartStock())
	            {
	                App.RaiseStockLevelsChanged();
	            }
	            NotifyTotalChanged();
	            AppLog.Info("Ventas", "EditarCantidad", "Cantidad editada en carrito.", "OK", extra: new System.Collections.Generic.Dictionary<string, string>
	            {
	                ["ProductoId"] = itemVm.VentaItemProductoId.ToString(CultureInfo.InvariantCulture),
	                ["Producto"] = itemVm.Articulo,
	                ["Cantidad"] = nuevaCantidad.ToString(CultureInfo.InvariantCulture)
	            });
	            return true;
	        }
	        catch (StockInsuficienteException ex)
        {
            // Each specific handler reverts the line first, then informs the user and logs with a
            // Motivo or result tag. These handlers sit ahead of the general catch so their
            // messages take precedence.
            RestaurarCantidadOriginal(itemVm, tb);
            Msg(ex.Message, "Stock insuficiente", MessageBoxImage.Warning, false);
	            AppLog.Advertencia("Ventas", "EditarCantidad", "Stock insuficiente al editar cantidad.", "FALLA", extra: new System.Collections.Generic.Dictionary<string, string>
	            {
	                ["ProductoId"] = itemVm.VentaItemProductoId.ToString(CultureInfo.InvariantCulture),
	                ["Producto"] = itemVm.Articulo,
	                ["Cantidad"] = nuevaCantidad.ToString(CultureInfo.InvariantCulture)
	            });
	            return false;
	        }
	        catch (OverflowException ex)
	        {
	            RestaurarCantidadOriginal(itemVm, tb);
	            Msg(ex.Message, "Edición Inválida", MessageBoxImage.Warning, false);
	            AppLog.Advertencia("Ventas", "EditarCantidad", "Cantidad fuera de rango al editar cantidad.", "FALLA", extra: new System.Collections.Generic.Dictionary<string, string>
	            {
	                ["ProductoId"] = itemVm.VentaItemProductoId.ToString(CultureInfo.InvariantCulture),
	                ["Producto"] = itemVm.Articulo,
	                ["Cantidad"] = nuevaCantidad.ToString(CultureInfo.InvariantCulture),
	                ["Motivo"] = "Overflow"
	            });
	            return false;
	        }
	        catch (StockCantidadFueraDeRangoException ex)
	        {
	            RestaurarCantidadOriginal(itemVm, tb);
	            Msg(ex.Message, "Cantidad fuera de rango", MessageBoxImage.Warning, false);
	            AppLog.Advertencia("Ventas", "EditarCantidad", "Cantidad fuera de rango para persistencia de stock.", "FALLA", extra: new System.Collections.Generic.Dictionary<string, string>
	            {
	                ["ProductoId"] = itemVm.VentaItemProductoId.ToString(CultureInfo.InvariantCulture),
	                ["Producto"] = itemVm.Articulo,
	                ["Cantidad"] = nuevaCantidad.ToString(CultureInfo.InvariantCulture),
	                ["Motivo"] = "StorageRange"
	            });
	            return false;
	        }
	        catch (Exception ex) when (IsCloudResyncException(ex))
	        {
	            // A cloud resync is not treated as a failure. The edit is reverted, an
	            // informational message is shown, and the log entry is tagged as a retry.
	            RestaurarCantidadOriginal(itemVm, tb);
	            Msg(CloudResyncStockMessage, "Stock", MessageBoxImage.Information, false);
	            AppLog.Advertencia("Ventas", "EditarCantidadResync", "La edición de cantidad se pospuso porque PRIRATO Nube está actualizando operaciones pendientes.", "REINTENTO");
	            return false;
	        }
	        catch (Exception ex)
	        {
	            // For unexpected errors the message is shown before the revert, the reverse of the
	            // order used in the other handlers.
	            Msg("Error actualizando cantidad: " + ex.Message, "Error Interno", MessageBoxImage.Error, false);
	            RestaurarCantidadOriginal(itemVm, tb);
	            AppLog.Error("Ventas", "EditarCantidad", "Error al editar cantidad.", ex, "FALLA", extra: new System.Collections.Generic.Dictionary<string, string>
	            {
	                ["ProductoId"] = itemVm.VentaItemProductoId.ToString(CultureInfo.InvariantCulture),
	                ["Producto"] = itemVm.Articulo,
	                ["Cantidad"] = nuevaCantidad.ToString(CultureInfo.InvariantCulture)
	            });
	            return false;
	        }
	    }

    /// <summary>
    /// Resets the line to _cantidadOriginal and recomputes totals. When an inline editor is given,
    /// its text is rewritten only if it differs. Selection and focus are applied immediately and
    /// queued again at Input priority, so they are reapplied after the current input handling
    /// finishes.
    /// </summary>
    private void RestaurarCantidadOriginal(VentaItemViewModel itemVm, TextBox? tb)
    {
        // Revertir el valor en la memoria objeto
        itemVm.Cantidad = _cantidadOriginal;
        NotifyTotalChanged();

        // Si es el editor inline abierto, restaura su texto también
        if (tb != null)
        {
            var originalText = FormatCantidadEditable(itemVm, _cantidadOriginal);
            if (!string.Equals(tb.Text, originalText, StringComparison.Ordinal))
                tb.Text = originalText;

            tb.SelectAll();
            tb.Focus();
            tb.Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
            {
                tb.SelectAll();
                tb.Focus();
            });
        }
    }
    /// <summary>
    /// The query is deferred, so it reflects the cart at the time it is enumerated. When
    /// listaPrecioId is null, lines from any price list match.
    /// </summary>
    private IEnumerable<VentaItemViewModel> ObtenerFamiliaItems(Producto referencia, int? listaPrecioId = null)
    {
        return _carrito.Where(vm =>
            EsMismaFamilia(vm.ProductoOriginal, referencia)
            && (!listaPrecioId.HasValue || vm.ListaPrecioId == listaPrecioId.Value));
    }

    /// <summary>
    /// Two products are in the same family when all six descriptive fields match
    /// case-insensitively. Null is treated as empty for every field except Articulo; for example,
    /// Marca null and Marca "" count as equal.
    /// </summary>
    private static bool EsMismaFamilia(Producto candidato, Producto referencia)
    {
        if (candidato is null || referencia is null)
            return false;

        return string.Equals(candidato.Articulo, referencia.Articulo, StringComparison.OrdinalIgnoreCase)
           && string.Equals(candidato.Marca ?? string.Empty, referencia.Marca ?? string.Empty, StringComparison.OrdinalIgnoreCase)
           && string.Equals(candidato.Categoria ?? string.Empty, referencia.Categoria ?? string.Empty, StringComparison.OrdinalIgnoreCase)
           && string.Equals(candidato.CodigoBarra ?? string.Empty, referencia.CodigoBarra ?? string.Empty, StringComparison.OrdinalIgnoreCase)
           && string.Equals(candidato.Talle ?? string.Empty, referencia.Talle ?? string.Empty, StringComparison.OrdinalIgnoreCase)
           && string.Equals(candidato.Color ?? string.Empty, referencia.Color ?? string.Empty, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A null line is formatted as not sold by weight. When no culture is passed, the current
    /// culture is used.
    /// </summary>
    private static string FormatCantidadEditable(VentaItemViewModel itemVm, decimal cantidad, CultureInfo? culture = null)
    {
        return PesoHelper.FormatCantidadEditable(cantidad, itemVm?.VentaPorPeso ?? false, culture ?? CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Tries three lookups in order: the element itself, the template part named
    /// CantidadEditTextBox (after forcing the template to apply so the part exists), and finally
    /// the first TextBox found in the visual tree.
    /// </summary>
    private static TextBox? FindCantidadEditor(FrameworkElement editingElement)
    {
        if (editingElement is TextBox tb)
            return tb;

        if (editingElement is ContentPresenter cp)
        {
            cp.ApplyTemplate();

            if (cp.ContentTemplate?.FindName("CantidadEditTextBox", cp) is TextBox template)
                return template;
        }

        return FindVisualChild<TextBox>(editingElement);
    }

    /// <summary>
    /// A zero operand short-circuits to 0 with success. An overflow returns false with result left
    /// at 0; for example, decimal.MaxValue times 2 fails instead of throwing.
    /// </summary>
    private static bool TrySafeMultiply(decimal left, decimal right, out decimal result)
    {
        result = 0m;

        if (left == 0m || right == 0m)
            return true;

        try
        {
            result = left * right;
            return true;
        }
        catch (OverflowException)
        {
            return false;
        }
    }

    /// <summary>
    /// Searches depth-first: each child is checked, then its whole subtree, before the next
    /// sibling. The parent itself is never returned.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject? parent) where T : DependencyObject
    {
        if (parent is null)
            return null;

        int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < childrenCount; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T result)
                return result;

            var descendant = FindVisualChild<T>(child);
            if (descendant is not null)
                return descendant;
        }

        return null;
    }

    /// <summary>
    /// The guards run in this order: cart mutation, conversion-in-progress check, permission,
    /// owning window. Any one of them stops the entry before the dialog opens. The finally block
    /// refocuses for the scanner whether the dialog was accepted, cancelled or failed.
    /// </summary>
    private async Task IngresoManualAsync()
    {
        using var cartMutation = CheckoutGate.TryBeginMutation();
        if (cartMutation is null)
        {
            return;
        }

        if (RechazarMutacionDuranteConversion(true))
        {
            return;
        }

        if (!await _permissionService.HasPermissionAsync("Ventas.IngresoManual"))
        {
            Msg("No tenés permiso para ingreso manual.", "Acceso Denegado", MessageBoxImage.Warning, false);
            return;
        }

        Window? w = Window.GetWindow(this);
        if (w is null)
        {
            Msg("Error: Ventana contenedora no encontrada.", "Error UI", MessageBoxImage.Error, false);
            return;
        }

        try
        {
            IngresoManual dlg = new IngresoManual { Owner = w };
            if (dlg.ShowDialog() == true && dlg.ProductoName is not null)
            {
                // Discount and surcharge lines are recognized by their article text. This check
                // stops a manual line from being named like the saldo a favor line; the comparison
                // trims the name and ignores case.
                if (string.Equals(dlg.ProductoName.Trim(), SaldoAFavorLabel, StringComparison.OrdinalIgnoreCase))
                {
                    Msg("No se puede usar \"Saldo a Favor\" como artículo. Para aplicarlo usá Aplicar ajuste (F3) > Nota de crédito.", SaldoAFavorLabel, MessageBoxImage.Information, false);
                    return;
                }

                // In USD sales the dialog price is converted to pesos first; for example, 10 at a
                // rate of 1000 gives 10000. UpdateCurrency then sets the line's display currency.
                // New lines go to the top of the cart.
                decimal p = SaleCurrency == "USD" ? dlg.Precio * SaleRate : dlg.Precio;
                var vm = new VentaItemViewModel(dlg.ProductoName, p, dlg.Cantidad, alicuotaIvaPct: dlg.AlicuotaIvaPct, ivaGestionPorcentaje: dlg.IvaGestionPorcentaje);
                vm.UpdateCurrency(SaleCurrency, SaleRate);
                _carrito.Insert(0, vm);
                NotifyTotalChanged();
            }
        }
        finally
        {
            ReenfocarParaScanner();
        }
    }

    /// <summary>
    /// Opens the quantity editor on the first click: it focuses the cell, selects its row and
    /// starts editing with the mouse event, which it then marks handled. A NullReferenceException
    /// from BeginEdit is answered by cancelling the edit.
    /// </summary>
    private void CantidadCell_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not DataGridCell cell ||
            cell.IsEditing ||
            cell.IsReadOnly ||
            cell.DataContext is null)
        {
            return;
        }

        if (!cell.IsFocused)
            cell.Focus();

        if (!cell.IsSelected)
        {
            var row = VisualTreeHelpers.FindAncestor<DataGridRow>(cell);
            if (row != null && !row.IsSelected)
                row.IsSelected = true;
        }

        var grid = VisualTreeHelpers.FindAncestor<DataGrid>(cell);
        if (grid is not null)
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
    /// When the box is not yet focused, the click is swallowed and only focus is given. The caret
    /// placement from the click therefore cannot undo the SelectAll done in GotKeyboardFocus.
    /// </summary>
    private void CantidadEditTextBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not TextBox tb)
            return;

        if (!tb.IsKeyboardFocusWithin)
        {
            e.Handled = true;
            tb.Focus();
        }
    }

    private void CantidadEditTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (sender is not TextBox tb)
            return;

        // Typed text is blocked whenever the box text it would produce is not an acceptable
        // quantity.
        e.Handled = !EsEntradaCantidadPermitida(tb, e.Text);
    }

    private void CantidadEditTextBox_Paste(object sender, DataObjectPastingEventArgs e)
    {
        // A paste without string data is cancelled outright. A text paste is validated the same
        // way as typing.
        if (sender is not TextBox tb || !e.DataObject.GetDataPresent(typeof(string)))
        {
            e.CancelCommand();
            return;
        }

        var pasteText = (string)e.DataObject.GetData(typeof(string));
        if (!EsEntradaCantidadPermitida(tb, pasteText))
            e.CancelCommand();
    }

    /// <summary>
    /// Simulates the edit by replacing the current selection with the entry and then validates the
    /// resulting text. Empty entries and a blank result are allowed, so the box can be cleared.
    /// Only digits, '.' and ',' pass the character filter, so "-" or "a" are rejected at once;
    /// typing "5" after "12" yields "125", which must parse as a non-negative quantity.
    /// </summary>
    private static bool EsEntradaCantidadPermitida(TextBox tb, string? entrada)
    {
        if (string.IsNullOrEmpty(entrada))
            return true;

        if (entrada.Any(ch => !char.IsDigit(ch) && ch != '.' && ch != ','))
            return false;

        var texto = tb.Text.Remove(tb.SelectionStart, tb.SelectionLength);
        texto = texto.Insert(tb.SelectionStart, entrada);

        if (string.IsNullOrWhiteSpace(texto))
            return true;

        return NumberParsingHelper.TryParseCantidad(texto, out var valor)
            && valor >= 0m;
    }

    private void CantidadEditTextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is TextBox tb)
            tb.SelectAll();
    }

    private void CantidadEditTextBox_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox tb && tb.IsKeyboardFocusWithin)
            tb.SelectAll();
    }

    /// <summary>
    /// Discount and surcharge lines are identified by their article label. Saldo a favor lines are
    /// identified by the line's own flag.
    /// </summary>
    private static bool EsItemDescuento(VentaItemViewModel vm)
        => string.Equals(vm.Articulo, AjusteDescuentoLabel, StringComparison.OrdinalIgnoreCase);

    private static bool EsItemRecargo(VentaItemViewModel vm)
        => string.Equals(vm.Articulo, AjusteRecargoLabel, StringComparison.OrdinalIgnoreCase);

    private static bool EsItemSaldoAFavor(VentaItemViewModel vm) => vm.EsSaldoAFavor;

    private static bool EsItemAjuste(VentaItemViewModel vm)
        => EsItemDescuento(vm) || EsItemRecargo(vm) || EsItemSaldoAFavor(vm);

    /// <summary>
    /// Walks the InnerException chain, so a NotaCreditoYaUtilizadaException wrapped by other
    /// exceptions is still found.
    /// </summary>
    internal static bool ContieneNotaCreditoYaUtilizada(Exception? ex)
    {
        for (Exception? current = ex; current is not null; current = current.InnerException)
        {
            if (current is NotaCreditoYaUtilizadaException)
                return true;
        }

        return false;
    }

    // Aplicar un saldo a favor mayor que el total a cobrar perdería la diferencia y dejaría la
    // venta en $0 por el exceso: se bloquea hasta que el saldo sea menor o igual al total.
    internal static string? ValidarSaldoAFavorContraTotal(decimal saldoAFavorArs, decimal totalSinSaldoArs)
    {
        // A non-positive saldo never blocks. A tolerance of 0.01 absorbs rounding: saldo 100.01
        // against a total of 100 passes, while 100.02 produces the message.
        if (saldoAFavorArs <= 0m || saldoAFavorArs <= totalSinSaldoArs + 0.01m)
        {
            return null;
        }

        // Amounts are formatted with es-AR conventions. A negative total is shown as 0 in the
        // message.
        var cultura = CultureInfo.GetCultureInfo("es-AR");
        return "El saldo a favor aplicado " +
               $"(${CurrencyFormatter.FormatNumber(saldoAFavorArs, cultura)}) " +
               "es mayor que el total de la venta " +
               $"(${CurrencyFormatter.FormatNumber(Math.Max(0m, totalSinSaldoArs), cultura)}). " +
               "Si el saldo se usara así, la diferencia se perdería. " +
               "Quitá la línea «Saldo a favor» del carrito y volvé a aplicarla con el total actual, o agregá artículos.";
    }

    private void QuitarSaldoAFavorDelCarrito()
    {
        // The matches are copied with ToList before removal, so the cart is not modified while it
        // is being enumerated. The applied note reference is cleared as well.
        foreach (var item in _carrito.Where(EsItemSaldoAFavor).ToList())
            _carrito.Remove(item);

        _notaCreditoAplicada = null;
        NotifyTotalChanged();
        RefreshVentasGrid();
    }

    // Defensa en el cobro: re-chequea que la NC siga consumible y que su monto no supere
    // el total actual (por si se quitó otra línea después de aplicarla).
    private async Task<string?> VerificarSaldoAFavorAplicadoAsync(decimal totalSinSaldoArs, decimal saldoAFavorArs)
    {
        // The amount check runs first. Without an applied note there is no database lookup. A note
        // that is missing or already consumed is removed from the cart and reported. A lookup
        // failure is only logged and returns null, so charging can continue.
        var mensaje = ValidarSaldoAFavorContraTotal(saldoAFavorArs, totalSinSaldoArs);
        if (mensaje is not null || _notaCreditoAplicada is null)
            return mensaje;

        try
        {
            var actual = await _dbHelper.GetNotaAfipByIdAsync(_notaCreditoAplicada.Id);
            if (actual is null || actual.EstaConsumida)
            {
                QuitarSaldoAFavorDelCarrito();
                return actual is null
                    ? "La nota de crédito aplicada como saldo a favor ya no está disponible. Se quitó del carrito: revisá el total y volvé a cobrar."
                    : "La nota de crédito aplicada como saldo a favor ya fue utilizada en otra venta. Se quitó del carrito: revisá el total y volvé a cobrar.";
            }
        }
        catch (Exception ex)
        {
            AppLog.Advertencia("Ventas", "VerificarNotaCredito",
                "No se pudo comprobar la disponibilidad de la nota de crédito antes de cobrar.", "WARN",
                extra: new Dictionary<string, string> { ["Error"] = ex.GetBaseException().Message });
        }

        return null;
    }

    /// <summary>
    /// Devuelve los importes del carrito en pesos para conciliar totales: un importe por
    /// línea de producto, seguido del total de descuentos, del total de recargos y, si se
    /// pide, del total de saldo a favor.
    /// </summary>
    private List<decimal> GetCartAmountsArs(bool includeCredit = false)
    {
        // Adjustment lines are left out of the per-line amounts and added back as totals. Sums
        // over no lines give 0, so the list always ends with the discount and surcharge totals.
        // When includeCredit is false, credit lines appear nowhere in the list.
        var importes = _carrito.Where(i => !EsItemAjuste(i)).Select(i => i.SubtotalConIva).ToList();
        importes.Add(_carrito.Where(EsItemDescuento).Sum(i => i.SubtotalConIva));
        importes.Add(_carrito.Where(EsItemRecargo).Sum(i => i.SubtotalConIva));
        if (includeCredit)
            importes.Add(_carrito.Where(EsItemSaldoAFavor).Sum(i => i.SubtotalConIva));
        return importes;
    }
}
