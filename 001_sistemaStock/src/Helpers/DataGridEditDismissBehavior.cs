/*
 * Keeps WPF DataGrid edit transactions from being left open or broken by sorting, clicks, focus
 * changes and window closing. EnsureInitialized registers class-wide Loaded and Unloaded handlers,
 * so each DataGrid loaded afterwards gets a Sorting guard. Grids with IsEnabled set also get hooks
 * on their root for PreviewMouseDown, on the grid for PreviewLostKeyboardFocus, and on the Window
 * for Closing. Every hook calls FinalizePendingEdits to commit the cell, the row and any
 * collection-view transaction, and it blocks the click, focus move or close when that commit
 * fails. Per-grid handlers and flags live in a GridState kept in a ConditionalWeakTable keyed by
 * the grid, which lets Detach and Unloaded remove exactly the delegates that were added.
 */
using System;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace sistemaStock.Helpers;

public static class DataGridEditDismissBehavior
{
    /// <summary>
    /// Holds one GridState per grid, created on first use by GetOrCreateValue. The sorting guard,
    /// the IsEnabled hooks and the reentrancy flag in FinalizePendingEdits all read and write this
    /// state.
    /// </summary>
    private static readonly ConditionalWeakTable<DataGrid, GridState> States = new();

    /// <summary>
    /// Controls only the mouse, focus and closing hooks. Once EnsureInitialized has run, the
    /// sorting guard applies to a loaded grid whatever this value is.
    /// </summary>
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(DataGridEditDismissBehavior),
            new PropertyMetadata(false, OnIsEnabledChanged));

    /// <summary>
    /// The lock and flag make repeated or concurrent calls to EnsureInitialized register the class
    /// handlers only once.
    /// </summary>
    private static readonly object InitLock = new();
    private static bool _initialized;

    /// <summary>
    /// Registra un handler global para que TODOS los DataGrid respeten la protección
    /// contra ordenamiento durante AddNew/EditItem. Seguro para llamarse múltiples veces.
    /// </summary>
    public static void EnsureInitialized()
    {
        lock (InitLock)
        {
            if (_initialized) return;
            // The trailing true makes the handler run even when another handler already marked
            // Loaded or Unloaded as handled.
            EventManager.RegisterClassHandler(
                typeof(DataGrid),
                FrameworkElement.LoadedEvent,
                new RoutedEventHandler(DataGrid_Loaded),
                true);
            EventManager.RegisterClassHandler(
                typeof(DataGrid),
                FrameworkElement.UnloadedEvent,
                new RoutedEventHandler(DataGrid_Unloaded),
                true);
            _initialized = true;
        }
    }

    public static bool GetIsEnabled(DataGrid element) =>
        (bool)element.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(DataGrid element, bool value) =>
        element.SetValue(IsEnabledProperty, value);

    /// <summary>
    /// A null grid is reported as having no pending transaction.
    /// </summary>
    internal static bool HasPendingTransactionState(DataGrid grid) =>
        grid is not null && HasPendingTransaction(grid);

    /// <summary>
    /// A null grid counts as successfully finalized, so callers go ahead with their action.
    /// </summary>
    internal static bool FinalizePendingEditsSafely(DataGrid grid) =>
        grid is null || FinalizePendingEdits(grid);

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // An unloaded grid is skipped here. DataGrid_Loaded attaches it later if IsEnabled is
        // still true at that point.
        if (d is not DataGrid grid || !grid.IsLoaded)
            return;

        var state = States.GetOrCreateValue(grid);

        if ((bool)e.NewValue)
            Attach(grid, state);
        else
            Detach(state);
    }

    // --- Global: aplica la protección de ordenamiento a TODOS los DataGrid ---

    private static void DataGrid_Loaded(object sender, RoutedEventArgs e)
    {
        // Todos los DataGrid se protegen contra el ordenamiento durante AddNew/EditItem.
        if (sender is not DataGrid grid) return;

        var state = States.GetOrCreateValue(grid);

        // The null check stops repeated Loaded events from subscribing the Sorting handler a
        // second time.
        if (state.GlobalSortingHandler is null)
        {
            state.GlobalSortingHandler = DataGrid_SortingGlobal;
            grid.Sorting += state.GlobalSortingHandler;
        }

        // Si además tiene IsEnabled, también engancha el PreviewMouseDown del root
        if (!GetIsEnabled(grid)) return;
        Attach(grid, state);
    }

    private static void DataGrid_Unloaded(object sender, RoutedEventArgs e)
    {
        if (sender is not DataGrid grid) return;
        try
        {
            // This is a last commit attempt before the hooks are removed. Its result is ignored
            // because the grid is leaving the tree anyway.
            FinalizePendingEdits(grid);
        }
        catch
        {
            // Durante el cierre de una ventana, WPF puede dejar transacciones parciales.
            // No bloqueamos el cierre ni contaminamos el log: solo intentamos limpiar el estado.
        }

        // Removes the IsEnabled hooks and the sorting handler, so the next Loaded event subscribes
        // them again from a clean state.
        if (States.TryGetValue(grid, out var state))
        {
            Detach(state);
            if (state.GlobalSortingHandler is not null)
            {
                grid.Sorting -= state.GlobalSortingHandler;
                state.GlobalSortingHandler = null;
            }
        }
    }

    private static void DataGrid_SortingGlobal(object sender, DataGridSortingEventArgs e)
    {
        // Setting Handled stops the DataGrid's default sort, so the column stays unsorted while an
        // edit cannot be closed.
        if (sender is not DataGrid grid || !grid.IsLoaded) return;
        if (DebeCancelarOrdenamiento(grid))
            e.Handled = true;
    }

    /// <summary>
    /// Returns false when nothing is being edited. Otherwise it tries to commit, and it cancels
    /// sorting when the commit fails or an edit is still open afterwards, because sorting the view
    /// during an AddNew or EditItem transaction throws InvalidOperationException.
    /// </summary>
    internal static bool DebeCancelarOrdenamiento(DataGrid grid)
    {
        if (grid is null || !HasPendingEditForSorting(grid))
            return false;

        return !FinalizePendingEdits(grid) || HasPendingEditForSorting(grid);
    }

    /// <summary>
    /// Checks grid.Items and also the default view of ItemsSource, because either one may hold the
    /// open AddNew or EditItem transaction.
    /// </summary>
    private static bool HasPendingEditForSorting(DataGrid grid)
    {
        var activeCell = ResolveActiveCell(grid);
        if (activeCell?.IsEditing == true)
            return true;

        if (grid.Items is IEditableCollectionView editableItems &&
            (editableItems.IsAddingNew || editableItems.IsEditingItem))
        {
            return true;
        }

        if (CollectionViewSource.GetDefaultView(grid.ItemsSource) is IEditableCollectionView editable &&
            (editable.IsAddingNew || editable.IsEditingItem))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Walks the InnerException chain looking for an InvalidOperationException whose message
    /// contains the AddNew/EditItem wording, in Spanish or English, together with the operation
    /// name. For example, operation "Sorting" matches only when the same message mentions both. A
    /// blank operation always returns false.
    /// </summary>
    internal static bool IsCollectionViewOperationDuringEditException(Exception ex, string operation)
    {
        if (string.IsNullOrWhiteSpace(operation))
            return false;

        for (Exception? current = ex; current is not null; current = current.InnerException)
        {
            if (current is not InvalidOperationException)
                continue;

            string message = current.Message ?? string.Empty;
            if ((message.Contains("durante una transacción AddNew o EditItem", StringComparison.OrdinalIgnoreCase) ||
                 message.Contains("during an AddNew or EditItem transaction", StringComparison.OrdinalIgnoreCase)) &&
                message.Contains(operation, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// When no root is found, nothing is attached and IsAttached stays false, so a later Loaded
    /// event can retry. If the grid is already attached to the same root, this is a no-op.
    /// Otherwise the old hooks are removed first, so the grid never has handlers on two roots at
    /// once.
    /// </summary>
    private static void Attach(DataGrid grid, GridState state)
    {
        var root = ResolveRoot(grid);
        if (root is null)
            return;

        if (state.IsAttached && ReferenceEquals(state.Root, root))
            return;

        Detach(state);

        // The lambdas capture the grid and are stored in the state, so Detach can unsubscribe
        // these exact delegates.
        state.PreviewMouseDownHandler = (_, e) => Root_PreviewMouseDown(grid, e);
        root.PreviewMouseDown += state.PreviewMouseDownHandler;

        // Keyboard focus may leave the grid for an outside element only if the edit commits. Focus
        // moving into the grid's own ContextMenu or ToolTip is allowed without committing.
        state.FocusHandler = (_, e) =>
        {
            if (!grid.IsVisible || !HasPendingTransaction(grid))
                return;

            if (e.NewFocus is DependencyObject focusTarget &&
                !IsDescendantOf(focusTarget, grid) &&
                !IsOwnedPopupElement(focusTarget) &&
                !FinalizePendingEdits(grid))
            {
                e.Handled = true;
            }
        };
        grid.PreviewLostKeyboardFocus += state.FocusHandler;

        if (root is Window window)
        {
            // The window close is cancelled when the pending edit cannot be committed, so the user
            // stays on the invalid value.
            state.ClosingHandler = (_, e) =>
            {
                if (!grid.IsVisible || !HasPendingTransaction(grid))
                    return;

                if (!FinalizePendingEdits(grid))
                    e.Cancel = true;
            };
            window.Closing += state.ClosingHandler;
        }

        state.Grid = grid;
        state.Root = root;
        state.IsAttached = true;
    }

    /// <summary>
    /// Unsubscribes through the Root and Grid stored by Attach, not through a fresh tree lookup.
    /// The global Sorting handler is left alone here; DataGrid_Unloaded removes it.
    /// </summary>
    private static void Detach(GridState state)
    {
        if (!state.IsAttached)
            return;

        if (state.Root is not null && state.PreviewMouseDownHandler is not null)
            state.Root.PreviewMouseDown -= state.PreviewMouseDownHandler;

        if (state.Grid is not null && state.FocusHandler is not null)
            state.Grid.PreviewLostKeyboardFocus -= state.FocusHandler;

        if (state.Root is Window window && state.ClosingHandler is not null)
            window.Closing -= state.ClosingHandler;

        state.FocusHandler = null;
        state.ClosingHandler = null;
        state.Grid = null;
        state.Root = null;
        state.PreviewMouseDownHandler = null;
        state.IsAttached = false;
    }

    /// <summary>
    /// Looks for the Window first, then the nearest UserControl, then a Page. Returns null when
    /// none is found.
    /// </summary>
    private static FrameworkElement? ResolveRoot(DataGrid grid)
    {
        FrameworkElement? root = Window.GetWindow(grid);
        root ??= VisualTreeHelpers.FindAncestor<UserControl>(grid);
        root ??= VisualTreeHelpers.FindAncestor<Page>(grid);
        return root;
    }

    private static void Root_PreviewMouseDown(DataGrid grid, MouseButtonEventArgs e)
    {
        if (!grid.IsLoaded || !grid.IsVisible || e.OriginalSource is not DependencyObject source)
            return;

        bool sourceBelongsToGrid = IsDescendantOf(source, grid);
        DataGridCell? clickedCell = VisualTreeHelpers.FindAncestor<DataGridCell>(source);
        DataGridCell? activeCell = ResolveActiveCell(grid);
        if (!HasActiveEditor(grid, activeCell))
            return;

        // A click on the cell being edited is left alone, so the editor keeps its caret and
        // selection behaviour.
        if (activeCell is not null && ReferenceEquals(clickedCell, activeCell))
            return;

        // El click fuera del grid puede pertenecer a un ContextMenu/ToolTip del propio grid.
        // Si lo cancelamos aquí, WPF reporta comandos circulares al cerrar popups.
        if (!sourceBelongsToGrid && IsOwnedPopupElement(source))
            return;

        // When the commit fails, the click is swallowed so the user stays in the invalid editor.
        if (!FinalizePendingEdits(grid))
        {
            e.Handled = true;
            return;
        }

        // The current cell is cleared when the click lands outside the grid, or inside it but not
        // on a cell (for example on a header or an empty area).
        bool clearCurrentCell = !sourceBelongsToGrid || clickedCell is null;
        ReleaseFocusIfNeeded(grid, activeCell, clearCurrentCell);
    }

    /// <summary>
    /// Any one condition is enough. Note that keyboard focus inside the grid plus a valid
    /// CurrentCell counts even when no cell is in edit mode, so clicking elsewhere after merely
    /// selecting a cell also commits and releases focus.
    /// </summary>
    private static bool HasActiveEditor(DataGrid grid, DataGridCell? activeCell)
    {
        if (activeCell is not null)
            return true;

        if (grid.IsKeyboardFocusWithin && grid.CurrentCell.IsValid)
            return true;

        if (HasOpenPopupEditor(grid))
            return true;

        if (grid.Items is IEditableCollectionView editableItems &&
            (editableItems.IsAddingNew || editableItems.IsEditingItem))
        {
            return true;
        }

        if (CollectionViewSource.GetDefaultView(grid.ItemsSource) is IEditableCollectionView editable &&
            (editable.IsAddingNew || editable.IsEditingItem))
        {
            return true;
        }

        return false;
    }

    private static bool HasPendingTransaction(DataGrid grid)
    {
        var activeCell = ResolveActiveCell(grid);
        if (HasActiveEditor(grid, activeCell))
            return true;

        if (grid.Items is IEditableCollectionView gridEditableItems &&
            (gridEditableItems.IsAddingNew || gridEditableItems.IsEditingItem))
        {
            return true;
        }

        if (CollectionViewSource.GetDefaultView(grid.ItemsSource) is IEditableCollectionView editable &&
            (editable.IsAddingNew || editable.IsEditingItem))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// An open ComboBox or DatePicker dropdown inside the grid counts as active editing even when
    /// no cell reports IsEditing.
    /// </summary>
    private static bool HasOpenPopupEditor(DataGrid grid)
    {
        return VisualTreeHelpers.FindDescendant<ComboBox>(grid, combo => combo.IsDropDownOpen) is not null ||
               VisualTreeHelpers.FindDescendant<DatePicker>(grid, picker => picker.IsDropDownOpen) is not null;
    }

    /// <summary>
    /// Prefers the cell holding keyboard focus, but only when this grid is the focus's nearest
    /// DataGrid ancestor; a focused cell is returned even if it is not editing. Otherwise it falls
    /// back to the first descendant cell with IsEditing, or null.
    /// </summary>
    private static DataGridCell? ResolveActiveCell(DataGrid grid)
    {
        if (Keyboard.FocusedElement is DependencyObject focusedElement &&
            VisualTreeHelpers.FindAncestor<DataGrid>(focusedElement) == grid)
        {
            var focusedCell = VisualTreeHelpers.FindAncestor<DataGridCell>(focusedElement);
            if (focusedCell is not null)
                return focusedCell;
        }

        return VisualTreeHelpers.FindDescendant<DataGridCell>(grid, cell => cell.IsEditing);
    }

    /// <summary>
    /// The IsFinalizing flag makes a reentrant call return false instead of committing again, since
    /// committing can raise focus and other events that loop back here. The cell is committed
    /// before the row. A false result, such as a validation failure that keeps the cell in edit
    /// mode, or any exception, makes callers block their action.
    /// </summary>
    private static bool FinalizePendingEdits(DataGrid grid)
    {
        var state = States.GetOrCreateValue(grid);
        if (state.IsFinalizing)
            return false;

        state.IsFinalizing = true;
        try
        {
            if (!grid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true))
                return false;
            if (!grid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true))
                return false;

            FinalizeEditableView(grid.Items as IEditableCollectionView);
            FinalizeEditableView(CollectionViewSource.GetDefaultView(grid.ItemsSource) as IEditableCollectionView);
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            state.IsFinalizing = false;
        }
    }

    /// <summary>
    /// CommitNew runs before CommitEdit, and each one runs only if its own transaction is open.
    /// </summary>
    private static void FinalizeEditableView(IEditableCollectionView? editable)
    {
        if (editable is null)
            return;

        if (editable.IsAddingNew)
            editable.CommitNew();

        if (editable.IsEditingItem)
            editable.CommitEdit();
    }

    private static void ReleaseFocusIfNeeded(DataGrid grid, DataGridCell? activeCell, bool clearCurrentCell)
    {
        // Deferred at Background priority so it runs after the click's own focus changes have been
        // processed. Focus is cleared only if it is still on the edited cell, or inside the grid
        // when there was no active cell, so focus the click moved elsewhere is not taken away.
        grid.Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!grid.IsLoaded)
                return;

            if (Keyboard.FocusedElement is DependencyObject focusedElement)
            {
                if (activeCell is not null)
                {
                    if (ReferenceEquals(VisualTreeHelpers.FindAncestor<DataGridCell>(focusedElement), activeCell))
                        Keyboard.ClearFocus();
                }
                else if (IsDescendantOf(focusedElement, grid))
                {
                    Keyboard.ClearFocus();
                }
            }

            if (clearCurrentCell)
                ClearCurrentCellIfNeeded(grid, activeCell);
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    private static void ClearCurrentCellIfNeeded(DataGrid grid, DataGridCell? activeCell)
    {
        var currentCell = grid.CurrentCell;
        if (currentCell.IsValid)
        {
            bool currentCellIsEditedCell =
                activeCell is not null &&
                ReferenceEquals(currentCell.Item, activeCell.DataContext) &&
                ReferenceEquals(currentCell.Column, activeCell.Column);

            // CurrentCell is reset only when it is the cell that was just edited or when focus has
            // left the grid. FullRow mode is skipped because UnselectAllCells throws in that
            // selection mode.
            if (currentCellIsEditedCell || !grid.IsKeyboardFocusWithin)
                grid.CurrentCell = default;
        }

        if (grid.SelectionUnit != DataGridSelectionUnit.FullRow)
        {
            try { grid.UnselectAllCells(); }
            catch { /* no es crítico */ }
        }
    }

    /// <summary>
    /// A null source returns false. An element counts as inside only when its nearest DataGrid
    /// ancestor is this grid, so elements of a nested DataGrid count as outside.
    /// </summary>
    private static bool IsDescendantOf(DependencyObject source, DataGrid grid)
    {
        if (source is null)
            return false;
        if (ReferenceEquals(source, grid))
            return true;
        return VisualTreeHelpers.FindAncestor<DataGrid>(source) is { } ancestorGrid &&
               ReferenceEquals(ancestorGrid, grid);
    }

    /// <summary>
    /// Used to let clicks and focus moves into context menus and tooltips through without forcing a
    /// commit.
    /// </summary>
    private static bool IsOwnedPopupElement(DependencyObject source) =>
        VisualTreeHelpers.FindAncestor<ContextMenu>(source) is not null ||
        VisualTreeHelpers.FindAncestor<ToolTip>(source) is not null;

    /// <summary>
    /// Mutable per-grid record: the attach flag, the finalizing flag, the grid and root used for
    /// unsubscribing, and every delegate that was added.
    /// </summary>
    private sealed class GridState
    {
        public bool IsAttached { get; set; }
        public bool IsFinalizing { get; set; }
        public DataGrid? Grid { get; set; }
        public FrameworkElement? Root { get; set; }
        public MouseButtonEventHandler? PreviewMouseDownHandler { get; set; }
        public DataGridSortingEventHandler? GlobalSortingHandler { get; set; }
        public KeyboardFocusChangedEventHandler? FocusHandler { get; set; }
        public System.ComponentModel.CancelEventHandler? ClosingHandler { get; set; }
    }
}
