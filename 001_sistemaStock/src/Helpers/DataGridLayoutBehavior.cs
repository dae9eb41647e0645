using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;

namespace sistemaStock.Helpers;

public static class DataGridLayoutBehavior
{
    private const int LayoutVersion = 3;
    private const string TracedGridKey = "AddProductoVenta.gridResultados";
    private const int CloudGridLayoutReadTimeoutMs = 800;
    private const int CloudGridLayoutSaveTimeoutMs = 1200;
    private const int MaxDeferredLayoutRefreshRetries = 5;

    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(DataGridLayoutBehavior),
            new PropertyMetadata(true));

    public static readonly DependencyProperty GridLayoutKeyProperty =
        DependencyProperty.RegisterAttached(
            "GridLayoutKey",
            typeof(string),
            typeof(DataGridLayoutBehavior),
            new PropertyMetadata(null));

    public static readonly DependencyProperty ColumnLayoutKeyProperty =
        DependencyProperty.RegisterAttached(
            "ColumnLayoutKey",
            typeof(string),
            typeof(DataGridLayoutBehavior),
            new PropertyMetadata(null));

    public static readonly DependencyProperty PersistWidthProperty =
        DependencyProperty.RegisterAttached(
            "PersistWidth",
            typeof(bool?),
            typeof(DataGridLayoutBehavior),
            new PropertyMetadata(null));

    // A locked column keeps the width the view gives it: its layout is never persisted.
    public static readonly DependencyProperty IsColumnLockedProperty =
        DependencyProperty.RegisterAttached("IsColumnLocked", typeof(bool), typeof(DataGridLayoutBehavior), new PropertyMetadata(false));

    private static readonly DependencyPropertyDescriptor? WidthDescriptor =
        DependencyPropertyDescriptor.FromProperty(DataGridColumn.WidthProperty, typeof(DataGridColumn));

    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    private static readonly ConditionalWeakTable<DataGrid, GridState> States = new();
    private static readonly ConcurrentDictionary<string, GridLayoutPayload> SessionPayloadCache =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly object TraceFileLock = new();
    private static readonly object InitLock = new();
    private static bool _initialized;

    /// <summary>
    /// The class handlers are registered once for the whole process. handledEventsToo is true, so
    /// grids still get Loaded and Unloaded when another handler marks them handled.
    /// </summary>
    public static void EnsureInitialized()
    {
        lock (InitLock)
        {
            if (_initialized)
                return;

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

    /// <summary>
    /// Cierra los popups abiertos de la ventana activa (la capa que oscurece el fondo mientras un
    /// popup de la grilla está abierto lo usa al hacer clic fuera).
    /// </summary>
    public static readonly System.Windows.Input.ICommand ClosePopupCommand = new ClosePopupsCommand();

    private sealed class ClosePopupsCommand : System.Windows.Input.ICommand
    {
        public event EventHandler? CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object? parameter) => true;

        public void Execute(object? parameter)
        {
            var ventana = parameter as Window
                ?? Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
            // Each open popup is hosted in its own presentation source; its root's logical parent
            // is the Popup itself.
            foreach (var source in PresentationSource.CurrentSources.OfType<PresentationSource>().ToList())
            {
                if ((source.RootVisual as FrameworkElement)?.Parent is not System.Windows.Controls.Primitives.Popup popup || !popup.IsOpen)
                    continue;
                var duenio = popup.PlacementTarget != null ? Window.GetWindow(popup.PlacementTarget) : Window.GetWindow(popup);
                if (ventana == null || duenio == null || ReferenceEquals(duenio, ventana))
                    popup.IsOpen = false;
            }
        }
    }

    public static bool GetIsEnabled(DataGrid element)
        => (bool)element.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(DataGrid element, bool value)
        => element.SetValue(IsEnabledProperty, value);

    public static string? GetGridLayoutKey(DataGrid element)
        => element.GetValue(GridLayoutKeyProperty) as string;

    public static void SetGridLayoutKey(DataGrid element, string? value)
        => element.SetValue(GridLayoutKeyProperty, value);

    public static string? GetColumnLayoutKey(DataGridColumn element)
        => element.GetValue(ColumnLayoutKeyProperty) as string;

    public static void SetColumnLayoutKey(DataGridColumn element, string? value)
        => element.SetValue(ColumnLayoutKeyProperty, value);

    public static bool? GetPersistWidth(DataGridColumn element)
        => (bool?)element.GetValue(PersistWidthProperty);

    public static void SetPersistWidth(DataGridColumn element, bool? value)
        => element.SetValue(PersistWidthProperty, value);

    public static bool GetIsColumnLocked(DataGridColumn element) => (bool)element.GetValue(IsColumnLockedProperty);

    public static void SetIsColumnLocked(DataGridColumn element, bool value) => element.SetValue(IsColumnLockedProperty, value);

    public static void RefreshLayout(DataGrid grid)
    {
        if (grid is null || !States.TryGetValue(grid, out var state))
            return;

        ScheduleLayoutRefresh(grid, state);
    }

    public static async Task ResetPersistedLayoutAsync(
        DataGrid grid,
        CancellationToken cancellationToken = default)
    {
        if (!TryGetSessionContext(grid, out var userId, out var gridKey))
            return;

        // The session cache entry is removed before the database delete, so a grid that loads
        // during the await cannot pick up the old layout from memory.
        RemoveSessionPayload(userId, gridKey);

        if (TryGetContext(grid, out _, out var dbHelper, out _))
        {
            try
            {
                await DeleteGridLayoutPayloadAsync(dbHelper, userId, gridKey, cancellationToken);
            }
            catch (Exception ex)
            {
                AppLog.Error("UI", "GridLayoutReset", "No se pudo borrar el layout persistido de una grilla.", ex, resultado: "FALLA", extra: new Dictionary<string, string>
                {
                    ["GridKey"] = gridKey
                });
            }
        }

        if (!States.TryGetValue(grid, out var state))
            return;

        await grid.Dispatcher.InvokeAsync(() =>
        {
            // Tracking is off and the restoring flag is on while default widths are put back, so
            // these programmatic width changes are not saved as user resizes.
            state.AllowTracking = false;
            state.IsRestoring = true;
            try
            {
                // The in-memory payload is replaced with an empty one and any pending save is
                // cancelled. Otherwise a queued flush would write the old widths back after they
                // were deleted.
                state.Payload = new GridLayoutPayload();
                state.SavePending = false;

                foreach (var defaultWidth in state.DefaultWidths)
                {
                    var column = defaultWidth.Key;
                    if (column is null)
                        continue;

                    column.Width = defaultWidth.Value;
                }

                grid.UpdateLayout();
                SyncObservedWidths(grid, state);
            }
            finally
            {
                state.IsRestoring = false;
                state.AllowTracking = true;
            }
        }, DispatcherPriority.Loaded, cancellationToken);

        // Refresh runs through the normal scheduling so it waits for any pending edit transaction
        // before touching columns.
        RefreshLayout(grid);
    }

    private static void DataGrid_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is DataGrid grid)
        {
            if (ShouldTraceGridCandidate(grid))
            {
                TraceGridEvent(
                    grid,
                    null,
                    $"Raw Loaded handler. Name={grid.Name}, ExplicitKey={GetGridLayoutKey(grid) ?? "<null>"}, Scope={ResolveScopeName(grid)}");
            }

            _ = InitializeGridAsync(grid);
        }
    }

    private static void DataGrid_Unloaded(object sender, RoutedEventArgs e)
    {
        if (sender is not DataGrid grid)
            return;

        if (!States.TryGetValue(grid, out var state))
        {
            if (ShouldTraceGridCandidate(grid))
            {
                TraceGridEvent(
                    grid,
                    null,
                    $"Raw Unloaded without state. Name={grid.Name}, ExplicitKey={GetGridLayoutKey(grid) ?? "<null>"}, Scope={ResolveScopeName(grid)}");
            }

            return;
        }

        // Snapshot captures still pending are taken now, because the deferred capture skips grids
        // that are no longer loaded.
        CapturePendingSnapshotColumns(grid, state);
        TraceGridEvent(grid, state, $"Unloaded. SavePending={state.SavePending}. Payload={DescribePayload(state.Payload)}. Actual={DescribeGridColumns(grid, state)}");

        // Handlers are detached before the flush so width changes during teardown cannot queue
        // more work.
        Detach(grid, state);
        FlushPendingSaveSynchronously(grid, state);
    }

    private static async Task InitializeGridAsync(DataGrid grid)
    {
        if (!GetIsEnabled(grid))
            return;

        if (!TryGetSessionContext(grid, out var userId, out var gridKey))
            return;

        var state = States.GetOrCreateValue(grid);
        state.GridKey = gridKey;
        // Tracking stays off until the persisted layout has been applied. Width changes from
        // loading and restoring must not count as user resizes.
        state.AllowTracking = false;
        TraceGridEvent(
            gridKey,
            $"Initialize start. UserId={userId}, IsLoaded={grid.IsLoaded}, Columns={grid.Columns.Count}");

        if (!state.IsAttached)
            Attach(grid, state);

        CaptureColumns(grid, state);

        try
        {
            // On a session cache hit the database is never read, so within a session the latest
            // in-memory widths win over what is stored.
            if (TryGetSessionPayload(userId, gridKey, out var cachedPayload))
            {
                state.Payload = cachedPayload;
                TraceGridEvent(gridKey, "Initialize cache hit. Payload=" + DescribePayload(state.Payload));
            }
            else if (TryGetContext(grid, out _, out var dbHelper, out _))
            {
                var payloadJson = await LoadGridLayoutPayloadBestEffortAsync(dbHelper, userId, gridKey);
                state.Payload = DeserializePayload(payloadJson);
                // The database result is cached even when it is empty. Later loads in the same
                // session then skip the database round trip.
                StoreSessionPayload(userId, gridKey, state.Payload);
                TraceGridEvent(gridKey, $"Initialize DB load. JsonLength={payloadJson?.Length ?? 0}. Payload={DescribePayload(state.Payload)}");
            }
            else
            {
                state.Payload = new GridLayoutPayload();
                TraceGridEvent(gridKey, $"Initialize without DB context. UserId={userId}");
            }
        }
        catch (Exception ex)
        {
            AppLog.Advertencia("UI", "GridLayoutLoad", "No se pudo cargar el layout persistido de una grilla; se usarán valores por defecto.", resultado: "FALLBACK", extra: new Dictionary<string, string>
            {
                ["GridKey"] = gridKey,
                ["ExceptionType"] = ex.GetType().Name
            });
            TraceGridEvent(gridKey, "Initialize load error: " + ex.Message);
            state.Payload = new GridLayoutPayload();
        }

        try
        {
            var actualColumns = "<dispatcher-pending>";

            await grid.Dispatcher.InvokeAsync(() =>
            {
                ApplyPersistedLayout(grid, state);
                actualColumns = DescribeGridColumns(grid, state);
            }, DispatcherPriority.Loaded);

            TraceGridEvent(grid, state, "Initialize applied. Actual=" + actualColumns);

            // Tracking is switched on at Background priority, which is lower than Loaded. Width
            // notifications queued by the apply therefore run first and are ignored.
            await grid.Dispatcher.InvokeAsync(() => state.AllowTracking = true, DispatcherPriority.Background);
            TraceGridEvent(grid, state, "Tracking enabled");
        }
        catch (TaskCanceledException)
        {
        }
        catch (Exception ex)
        {
            AppLog.Advertencia("UI", "GridLayoutApply", "No se pudo aplicar el layout persistido de una grilla.", resultado: "FALLA", extra: new Dictionary<string, string>
            {
                ["GridKey"] = gridKey,
                ["ExceptionType"] = ex.GetType().Name
            });
            TraceGridEvent(gridKey, "Initialize apply error: " + ex.Message);
            // If applying fails, tracking is still switched on so the user's resizes can be saved
            // afterwards.
            state.AllowTracking = true;
        }
    }

    private static void Attach(DataGrid grid, GridState state)
    {
        if (state.IsAttached)
            return;

        if (state.SaveTimer is null)
        {
            state.SaveTimer = new DispatcherTimer(DispatcherPriority.Background, grid.Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(450)
            };
            // The 450 ms timer acts as a debounce. Each width change restarts it, so one drag
            // produces a single save once the user pauses.
            state.SaveTimer.Tick += async (_, _) => await FlushPendingSaveAsync(grid, state);
        }

        // Any change to the column collection recaptures per-column state and reapplies widths,
        // because added columns need their handlers and saved widths.
        state.ColumnsChangedHandler = (_, _) =>
        {
            CaptureColumns(grid, state);
            ScheduleLayoutRefresh(grid, state);
        };
        grid.Columns.CollectionChanged += state.ColumnsChangedHandler;
        state.IsAttached = true;
    }

    private static void Detach(DataGrid grid, GridState state)
    {
        if (!state.IsAttached)
            return;

        if (state.ColumnsChangedHandler is not null)
        {
            grid.Columns.CollectionChanged -= state.ColumnsChangedHandler;
            state.ColumnsChangedHandler = null;
        }

        if (WidthDescriptor is not null)
        {
            foreach (var pair in state.WidthHandlers.ToList())
                WidthDescriptor.RemoveValueChanged(pair.Key, pair.Value);
        }

        state.WidthHandlers.Clear();
        state.ColumnKeys.Clear();
        state.IsAttached = false;
    }

    private static void CaptureColumns(DataGrid grid, GridState state)
    {
        // Every state dictionary is trimmed to the current columns. This unhooks width listeners
        // from removed columns so they are not kept alive by the handler table.
        var currentColumns = grid.Columns.Cast<DataGridColumn>().ToHashSet();

        if (WidthDescriptor is not null)
        {
            foreach (var column in state.WidthHandlers.Keys
                .Where(c => !currentColumns.Contains(c))
                .ToList())
            {
                WidthDescriptor.RemoveValueChanged(column, state.WidthHandlers[column]);
                state.WidthHandlers.Remove(column);
            }
        }

        foreach (var staleColumn in state.DefaultWidths.Keys
            .Where(c => !currentColumns.Contains(c))
            .ToList())
        {
            state.DefaultWidths.Remove(staleColumn);
        }

        foreach (var staleColumn in state.DefaultMinWidths.Keys
            .Where(c => !currentColumns.Contains(c))
            .ToList())
        {
            state.DefaultMinWidths.Remove(staleColumn);
        }

        foreach (var staleColumn in state.ColumnKeys.Keys
            .Where(c => !currentColumns.Contains(c))
            .ToList())
        {
            state.ColumnKeys.Remove(staleColumn);
        }

        foreach (var staleColumn in state.ObservedWidths.Keys
            .Where(c => !currentColumns.Contains(c))
            .ToList())
        {
            state.ObservedWidths.Remove(staleColumn);
        }

        foreach (var staleColumn in state.WidthSnapshotColumns
            .Where(c => !currentColumns.Contains(c))
            .ToList())
        {
            state.WidthSnapshotColumns.Remove(staleColumn);
        }

        var resolvedColumnKeys = new List<(DataGridColumn Column, string Key)>();
        foreach (var column in grid.Columns)
        {
            // A column's default width is recorded only the first time it is seen. Reset relies on
            // this being the width from before any restore.
            if (!state.DefaultWidths.ContainsKey(column))
                state.DefaultWidths[column] = column.Width;

            if (!state.DefaultMinWidths.ContainsKey(column))
                state.DefaultMinWidths[column] = column.MinWidth;

            // The minimum is raised to cover the header estimate, so the user cannot shrink a
            // persisted column below a readable header width. The original MinWidth is kept in
            // DefaultMinWidths beforehand, so repeated captures do not stack the raise.
            if (ShouldPersistColumn(column))
                column.MinWidth = GetEffectiveMinWidth(state, column);

            if (!state.WidthHandlers.ContainsKey(column) && WidthDescriptor is not null)
            {
                EventHandler handler = (_, _) =>
                {
                    OnColumnWidthChanged(grid, column);
                };
                WidthDescriptor.AddValueChanged(column, handler);
                state.WidthHandlers[column] = handler;
            }

            var resolvedKey = ResolveColumnKey(column);
            if (!string.IsNullOrWhiteSpace(resolvedKey))
                resolvedColumnKeys.Add((column, resolvedKey));
        }

        AssignResolvedColumnKeys(state, resolvedColumnKeys);
    }

    private static void AssignResolvedColumnKeys(
        GridState state,
        IReadOnlyList<(DataGridColumn Column, string Key)> resolvedColumnKeys)
    {
        // Old keys for these columns are dropped first so a column that moved into a duplicate
        // group cannot keep its earlier unsuffixed key.
        foreach (var column in resolvedColumnKeys.Select(item => item.Column).ToList())
            state.ColumnKeys.Remove(column);

        foreach (var group in resolvedColumnKeys.GroupBy(item => item.Key, StringComparer.OrdinalIgnoreCase))
        {
            var items = group
                .OrderBy(item => item.Column.DisplayIndex)
                .ToList();

            if (items.Count == 1)
            {
                state.ColumnKeys[items[0].Column] = items[0].Key;
                continue;
            }

            // Columns that resolve to the same key, compared case-insensitively, get suffixes by
            // display order: two "Precio" columns become "Precio#1" and "Precio#2". Reordering
            // such columns swaps which saved width each one receives.
            for (var index = 0; index < items.Count; index++)
                state.ColumnKeys[items[index].Column] = $"{items[index].Key}#{index + 1}";
        }
    }

    private static void ApplyPersistedLayout(DataGrid grid, GridState state)
    {
        // Re-entry guard: setting Width raises change notifications that could lead back here
        // while a restore is running.
        if (state.IsRestoring)
            return;

        state.IsRestoring = true;
        try
        {
            CaptureColumns(grid, state);

            foreach (var column in grid.Columns)
            {
                var restoredPersisted = false;

                if (ShouldPersistColumn(column))
                {
                    var key = GetColumnKey(state, column);
                    if (!string.IsNullOrWhiteSpace(key) &&
                        state.Payload.Columns.TryGetValue(key, out var layout) &&
                        layout.UserSized &&
                        layout.WidthPx > 0)
                    {
                        // A restored width is also clamped to the current effective minimum, so a
                        // header that got longer since saving still fits.
                        var width = Math.Round(Math.Max(GetEffectiveMinWidth(state, column), layout.WidthPx), 2);
                        column.Width = new DataGridLength(width, DataGridLengthUnitType.Pixel);
                        restoredPersisted = true;
                    }
                }

                // A column with no saved user width goes back to its captured default. This undoes
                // a width left over from an entry that was removed by reset or a cache change.
                if (!restoredPersisted &&
                    state.DefaultWidths.TryGetValue(column, out var defaultWidth) &&
                    !AreEquivalentWidths(column.Width, defaultWidth))
                {
                    column.Width = defaultWidth;
                }
            }

            // UpdateLayout forces ActualWidth to be computed before the observed widths are read.
            // Without it, star or auto columns would read 0 and be skipped.
            grid.UpdateLayout();
            SyncObservedWidths(grid, state);
        }
        finally
        {
            state.IsRestoring = false;
        }
    }

    private static void OnColumnWidthChanged(DataGrid grid, DataGridColumn column)
    {
        // Card layout changes column widths on its own. Those changes must never be recorded as
        // user sizing.
        if (Helpers.CardGridHost.Ancestor<Helpers.CardGridHost>(grid)?.IsCards == true)
            return;

        if (!States.TryGetValue(grid, out var state) ||
            state.IsRestoring ||
            !state.AllowTracking)
        {
            return;
        }

        var key = GetColumnKey(state, column);
        if (string.IsNullOrWhiteSpace(key))
            return;

        // The width is captured right away, and again at Background priority. The final width
        // after a drag settles is then the one that gets kept.
        _ = CaptureColumnWidth(grid, state, column, markUserSized: true);
        ScheduleWidthSnapshot(grid, state, column);
        TraceGridEvent(grid, state, $"WidthProperty changed. Column={key} Actual={GetCurrentWidth(column):0.##} Width={DescribeWidth(column.Width)} SavePending={state.SavePending}");

        // The save timer restarts only when a user and a database are available. Without them the
        // change stays in the session cache only.
        if (state.SaveTimer is not null &&
            TryGetContext(grid, out _, out _, out _))
        {
            state.SaveTimer.Stop();
            state.SaveTimer.Start();
            TraceGridEvent(grid, state, "Save timer restarted after WidthProperty change");
        }
    }

    private static bool IsCloudAppMode() =>
        string.Equals(Settings.Default.AppMode, "Nube", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// En modo nube devuelve el espejo SQLite local si está listo.
    /// No inicia sync bidireccional: solo lee/escribe el espejo.
    /// </summary>
    private static bool TryGetMirrorDb(out IDatabaseHelper? mirrorDb)
    {
        mirrorDb = null;
        if (!IsCloudAppMode())
            return false;

        if (Helpers.CloudOfflineUiFallbackHelper.TryGetRuntime(out var runtime)
            && runtime is not null
            && runtime.IsMirrorReady
            && runtime.MirrorDb is not null)
        {
            mirrorDb = runtime.MirrorDb;
            return true;
        }

        return false;
    }

    internal static async Task<string?> LoadGridLayoutPayloadBestEffortAsync(
        IDatabaseHelper dbHelper,
        int userId,
        string gridKey)
    {
        using var preferences = DocumentOriginScope.ForGridPreferences();

        // In cloud mode the local mirror is read first. Any failure there falls through to the
        // remote read.
        if (TryGetMirrorDb(out var mirrorDb) && mirrorDb is not null)
        {
            try
            {
                return await mirrorDb.GetGridLayoutPayloadAsync(userId, gridKey).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // El mirror aún puede no tener la tabla; seguimos al fallback habitual.
            }
        }

        if (IsCloudAppMode())
        {
            // Remote cloud reads are capped at 800 ms. A timeout or connectivity error returns
            // null, so the grid opens with default widths instead of waiting.
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromMilliseconds(CloudGridLayoutReadTimeoutMs));
            try
            {
                return await dbHelper.GetGridLayoutPayloadAsync(userId, gridKey, timeoutCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            catch (Exception ex) when (ErrorReportHelper.IsClientConnectivityError(ex))
            {
                return null;
            }
        }

        return await Helpers.CloudOfflineUiFallbackHelper.ExecuteReadAsync(
            dbHelper,
            (db, ct) => db.GetGridLayoutPayloadAsync(userId, gridKey, ct),
            "GridLayout.Load." + gridKey)
            .ConfigureAwait(false);
    }

    internal static async Task SaveGridLayoutPayloadBestEffortAsync(
        IDatabaseHelper dbHelper,
        int userId,
        string gridKey,
        string payloadJson)
    {
        using var preferences = DocumentOriginScope.ForGridPreferences();

        if (TryGetMirrorDb(out var mirrorDb) && mirrorDb is not null)
        {
            try
            {
                // Making sure the user row exists in the mirror comes first. A save against a user
                // missing from the mirror can fail and send the save to the remote fallback.
                await EnsureMirrorUserRowAsync(mirrorDb, userId, gridKey).ConfigureAwait(false);

                using var mirrorTimeoutCts = new CancellationTokenSource(TimeSpan.FromMilliseconds(CloudGridLayoutSaveTimeoutMs));
                await mirrorDb.SaveGridLayoutPayloadAsync(userId, gridKey, payloadJson, mirrorTimeoutCts.Token).ConfigureAwait(false);
                // Once the mirror holds the layout, the remote save runs fire-and-forget with its
                // own 1200 ms limit. The caller does not wait on the network, and remote failures
                // are ignored.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        using var onlineTimeoutCts = new CancellationTokenSource(TimeSpan.FromMilliseconds(CloudGridLayoutSaveTimeoutMs));
                        await dbHelper.SaveGridLayoutPayloadAsync(userId, gridKey, payloadJson, onlineTimeoutCts.Token).ConfigureAwait(false);
                    }
                    catch (Exception)
                    {
                        // El espejo ya conserva el layout.
                    }
                });
                return;
            }
            catch (Exception)
            {
                // Mirror no disponible o error transitorio: intentar remoto con timeout.
            }
        }

        // Outside cloud mode the save goes through the shared fallback helper. In cloud mode a
        // direct remote save with a timeout is used, and its timeouts and connectivity errors are
        // swallowed.
        if (!IsCloudAppMode())
        {
            await Helpers.CloudOfflineUiFallbackHelper.ExecuteAsync(
                dbHelper,
                (db, ct) => db.SaveGridLayoutPayloadAsync(userId, gridKey, payloadJson, ct),
                "GridLayout.Save." + gridKey)
                .ConfigureAwait(false);
            return;
        }

        using var timeoutCts = new CancellationTokenSource(TimeSpan.FromMilliseconds(CloudGridLayoutSaveTimeoutMs));
        try
        {
            await dbHelper.SaveGridLayoutPayloadAsync(userId, gridKey, payloadJson, timeoutCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) when (ErrorReportHelper.IsClientConnectivityError(ex))
        {
        }
    }

    internal static async Task DeleteGridLayoutPayloadAsync(
        IDatabaseHelper dbHelper,
        int userId,
        string gridKey,
        CancellationToken cancellationToken = default)
    {
        using var preferences = DocumentOriginScope.ForGridPreferences();

        // The mirror is also deleted from when it is a separate instance, so a reset is not undone
        // by an old row in the local copy.
        if (TryGetMirrorDb(out var mirrorDb)
            && mirrorDb is not null
            && !ReferenceEquals(mirrorDb, dbHelper))
        {
            await mirrorDb.DeleteGridLayoutAsync(userId, gridKey, cancellationToken).ConfigureAwait(false);
        }

        await dbHelper.DeleteGridLayoutAsync(userId, gridKey, cancellationToken).ConfigureAwait(false);
    }

    private static async Task EnsureMirrorUserRowAsync(IDatabaseHelper mirrorDb, int userId, string gridKey)
    {
        // El mirror puede no tener todavía la fila del usuario actual.
        if (userId <= 0)
            return;

        // Only the signed-in user can be copied into the mirror, because the row data comes from
        // App.CurrentUser.
        var usuarioActual = App.CurrentUser;
        if (usuarioActual is null || usuarioActual.Id != userId)
            return;

        try
        {
            await AsegurarFilaUsuarioEspejoAsync(mirrorDb, usuarioActual.Id, usuarioActual.Username, usuarioActual.PasswordHash, usuarioActual.Role, usuarioActual.SucursalId)
                .ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Si no pudimos asegurarla, dejamos que el UPSERT falle y caiga al fallback (catch externo).
        }
    }

    internal static async Task AsegurarFilaUsuarioEspejoAsync(
        IDatabaseHelper mirrorDb,
        int id,
        string username,
        string passwordHash,
        string role,
        int sucursalId)
    {
        if (id <= 0 || string.IsNullOrWhiteSpace(username))
            return;

        // Si existe una fila con el mismo Username pero Id distinto (residuo de un Id legacy antiguo),
        // borrarla para no romper el UNIQUE del Username.
        await mirrorDb.ExecuteAsync(
            "DELETE FROM Usuarios WHERE Username = @Username AND Id <> @Id;",
            new { Id = id, Username = username }).ConfigureAwait(false);

        await mirrorDb.ExecuteAsync(
            @"INSERT INTO Usuarios (Id, Username, PasswordHash, Role, SucursalId)
                  VALUES (@Id, @Username, @PasswordHash, @Role, @SucursalId)
                  ON CONFLICT(Id) DO UPDATE SET
                      Username = excluded.Username,
                      PasswordHash = excluded.PasswordHash,
                      Role = excluded.Role,
                      SucursalId = excluded.SucursalId;",
            new
            {
                Id = id,
                Username = username,
                PasswordHash = passwordHash ?? string.Empty,
                Role = role ?? string.Empty,
                SucursalId = sucursalId > 0 ? sucursalId : 1
            }).ConfigureAwait(false);
    }

    private static async Task FlushPendingSaveAsync(DataGrid grid, GridState state)
    {
        state.SaveTimer?.Stop();
        CapturePendingSnapshotColumns(grid, state);
        if (!state.SavePending || state.IsRestoring || string.IsNullOrWhiteSpace(state.GridKey))
        {
            TraceGridEvent(grid, state, $"Flush skipped. SavePending={state.SavePending}, IsRestoring={state.IsRestoring}, GridKey='{state.GridKey}'");
            return;
        }

        if (!TryGetContext(grid, out var userId, out var dbHelper, out var gridKey))
        {
            TraceGridEvent(grid, state, $"Flush skipped due to missing DB context. UserId={App.CurrentUser?.Id ?? 0}, ServiceProviderReady={App.ServiceProvider is not null}");
            return;
        }

        // The flag is cleared before the await. A resize during the save sets it again and gets
        // saved on the next tick instead of being lost.
        state.SavePending = false;
        try
        {
            var payloadJson = JsonSerializer.Serialize(state.Payload, SerializerOptions);
            TraceGridEvent(gridKey, $"Flush saving. UserId={userId}. Payload={DescribePayload(state.Payload)}");
            await SaveGridLayoutPayloadBestEffortAsync(dbHelper, userId, gridKey, payloadJson).ConfigureAwait(false);
            TraceGridEvent(gridKey, $"Flush saved OK. JsonLength={payloadJson.Length}");
        }
        catch (Exception ex)
        {
            AppLog.Advertencia("UI", "GridLayoutSave", "No se pudo guardar el layout persistido de una grilla.", resultado: "FALLA", extra: new Dictionary<string, string>
            {
                ["GridKey"] = gridKey,
                ["ExceptionType"] = ex.GetType().Name
            });
            TraceGridEvent(gridKey, "Flush save error: " + ex.Message);
        }
    }

    private static void FlushPendingSaveSynchronously(DataGrid grid, GridState state)
    {
        state.SaveTimer?.Stop();
        CapturePendingSnapshotColumns(grid, state);

        if (!state.SavePending || state.IsRestoring || string.IsNullOrWhiteSpace(state.GridKey))
        {
            TraceGridEvent(grid, state, $"Unload flush skipped. SavePending={state.SavePending}, IsRestoring={state.IsRestoring}, GridKey='{state.GridKey}'");
            return;
        }

        if (!TryGetContext(grid, out var userId, out var dbHelper, out var gridKey))
        {
            TraceGridEvent(grid, state, $"Unload flush skipped due to missing DB context. UserId={App.CurrentUser?.Id ?? 0}, ServiceProviderReady={App.ServiceProvider is not null}");
            return;
        }

        state.SavePending = false;
        try
        {
            var payloadJson = JsonSerializer.Serialize(state.Payload, SerializerOptions);
            TraceGridEvent(gridKey, $"Unload flush saving. UserId={userId}. Payload={DescribePayload(state.Payload)}");
            // This blocks the UI thread until the save finishes. Running it through Task.Run keeps
            // the awaited continuations off the UI dispatcher, which avoids a deadlock while
            // blocked.
            Task.Run(() => SaveGridLayoutPayloadBestEffortAsync(dbHelper, userId, gridKey, payloadJson)).GetAwaiter().GetResult();
            TraceGridEvent(gridKey, $"Unload flush saved OK. JsonLength={payloadJson.Length}");
        }
        catch (Exception ex)
        {
            AppLog.Advertencia("UI", "GridLayoutSaveUnload", "No se pudo guardar el layout persistido al descargar una grilla.", resultado: "FALLA", extra: new Dictionary<string, string>
            {
                ["GridKey"] = gridKey,
                ["ExceptionType"] = ex.GetType().Name
            });
            TraceGridEvent(gridKey, "Unload flush save error: " + ex.Message);
        }
    }

    private static void ScheduleWidthSnapshot(DataGrid grid, GridState state, DataGridColumn column)
    {
        if (!grid.IsLoaded)
            return;

        state.WidthSnapshotColumns.Add(column);
        if (state.WidthSnapshotPending)
            return;

        state.WidthSnapshotPending = true;
        _ = grid.Dispatcher.InvokeAsync(() =>
        {
            state.WidthSnapshotPending = false;
            if (!grid.IsLoaded || state.IsRestoring)
                return;

            CapturePendingSnapshotColumns(grid, state);
        }, DispatcherPriority.Background);
    }

    private static void CapturePendingSnapshotColumns(DataGrid grid, GridState state)
    {
        if (state.WidthSnapshotColumns.Count == 0)
            return;

        foreach (var column in state.WidthSnapshotColumns.ToList())
            _ = CaptureColumnWidth(grid, state, column, markUserSized: true);

        state.WidthSnapshotColumns.Clear();
    }

    private static bool CaptureColumnWidth(
        DataGrid grid,
        GridState state,
        DataGridColumn column,
        bool markUserSized)
    {
        if (Helpers.CardGridHost.Ancestor<Helpers.CardGridHost>(grid)?.IsCards == true)
            return false;

        if (state.IsRestoring || string.IsNullOrWhiteSpace(state.GridKey))
            return false;

        if (!ShouldPersistColumn(column))
            return false;

        var key = GetColumnKey(state, column);
        if (string.IsNullOrWhiteSpace(key))
            return false;

        var width = GetCurrentWidth(column);
        if (double.IsNaN(width) || double.IsInfinity(width) || width <= 0)
            return false;

        // A stored width is never below the effective minimum. For example, a header "Precio"
        // gives 30 + 6 × 7.2 = 73.2, so a column dragged to 60 px is stored as 73.2.
        width = Math.Round(Math.Max(GetEffectiveMinWidth(state, column), width), 2);

        // Pass markUserSized as false to refresh only columns the user already resized. Widths
        // that were never user-sized are not stored, so a later change to a column's default still
        // shows through.
        var shouldStore = markUserSized || state.Payload.Columns.TryGetValue(key, out var existing) && existing.UserSized;
        if (!shouldStore)
            return false;

        // Changes of 0.25 px or less are ignored, so layout jitter from rounding does not mark a
        // save as pending or rewrite the session cache.
        if (state.Payload.Columns.TryGetValue(key, out var realExisting) &&
            realExisting.UserSized == shouldStore &&
            Math.Abs(realExisting.WidthPx - width) <= 0.25)
        {
            return false;
        }

        state.Payload.Columns[key] = new GridColumnLayout
        {
            WidthPx = width,
            UserSized = shouldStore
        };

        if (!TryGetSessionContext(grid, out var userId, out var gridKey))
            return true;

        StoreSessionPayload(userId, gridKey, state.Payload);

        TraceGridEvent(grid, state, $"CaptureColumnWidth changed. Column={key}. Payload={DescribePayload(state.Payload)}");

        if (TryGetContext(grid, out _, out _, out _))
            state.SavePending = true;

        return true;
    }

    private static void SyncObservedWidths(DataGrid grid, GridState state)
    {
        foreach (var column in grid.Columns)
        {
            if (!ShouldPersistColumn(column))
                continue;

            var width = GetCurrentWidth(column);
            if (double.IsNaN(width) || double.IsInfinity(width) || width <= 0)
                continue;

            state.ObservedWidths[column] = Math.Round(width, 2);
        }
    }

    private static bool TryGetSessionContext(DataGrid grid, out int userId, out string gridKey)
    {
        // Without a signed-in user the id is 0. Session caching still works under the "session"
        // prefix, but nothing is written to the database.
        userId = App.CurrentUser?.Id ?? 0;
        gridKey = ResolveGridKey(grid);

        return !string.IsNullOrWhiteSpace(gridKey);
    }

    private static bool TryGetContext(
        DataGrid grid,
        out int userId,
        out IDatabaseHelper dbHelper,
        out string gridKey)
    {
        // A NullDatabaseHelper stands for "no database". Context counts as valid only with a real
        // helper and a positive user id.
        dbHelper = App.ServiceProvider?.GetService<IDatabaseHelper>() ?? new NullDatabaseHelper();
        return TryGetSessionContext(grid, out userId, out gridKey) &&
               userId > 0 &&
               dbHelper is not NullDatabaseHelper;
    }

    /// <summary>
    /// The grid key is chosen in this order: the explicit key, then the scope type name plus the
    /// grid name, then a hash of up to 12 column keys. The hash changes whenever the leading
    /// columns change.
    /// </summary>
    private static string? ResolveGridKey(DataGrid grid)
    {
        if (!string.IsNullOrWhiteSpace(GetGridLayoutKey(grid)))
            return GetGridLayoutKey(grid)!.Trim();

        var scopeName = ResolveScopeName(grid);

        if (!string.IsNullOrWhiteSpace(grid.Name))
            return $"{scopeName}.{grid.Name.Trim()}";

        var compactColumns = string.Join(
            "|",
            grid.Columns.Select(ResolveColumnKey)
                .Where(k => !string.IsNullOrWhiteSpace(k))
                .Take(12));

        if (string.IsNullOrWhiteSpace(compactColumns))
            compactColumns = $"cols:{grid.Columns.Count}";

        var hash = ComputeStableHash(compactColumns);
        return $"{scopeName}.Grid.{hash}";
    }

    private static string ResolveScopeName(DependencyObject dependencyObject)
    {
        for (DependencyObject? current = dependencyObject; current is not null; current = GetParent(current))
        {
            if (current is UserControl or Window or Page)
                return current.GetType().Name;
        }

        return "Application";
    }

    private static DependencyObject? GetParent(DependencyObject? child)
    {
        if (child is null)
            return null;

        try
        {
            var visualParent = VisualTreeHelper.GetParent(child);
            if (visualParent is not null)
                return visualParent;
        }
        catch
        {
        }

        return child switch
        {
            FrameworkElement fe => fe.Parent,
            FrameworkContentElement fce => fce.Parent,
            _ => null
        };
    }

    private static string? GetColumnKey(GridState state, DataGridColumn column)
    {
        if (state.ColumnKeys.TryGetValue(column, out var key) && !string.IsNullOrWhiteSpace(key))
            return key;

        key = ResolveColumnKey(column);
        if (!string.IsNullOrWhiteSpace(key))
            state.ColumnKeys[column] = key;

        return key;
    }

    /// <summary>
    /// ActualWidth is preferred. Before layout it is 0, so the length's DisplayValue is tried next,
    /// and 0 means no usable width.
    /// </summary>
    private static double GetCurrentWidth(DataGridColumn column)
    {
        var actual = column.ActualWidth;
        if (actual > 0 && !double.IsNaN(actual) && !double.IsInfinity(actual))
            return Math.Round(actual, 2);

        try
        {
            actual = column.Width.DisplayValue;
            if (actual > 0 && !double.IsNaN(actual) && !double.IsInfinity(actual))
                return Math.Round(actual, 2);
        }
        catch
        {
        }

        return 0;
    }

    private static void ScheduleLayoutRefresh(DataGrid grid, GridState state)
    {
        if (state.RefreshPending || !grid.IsLoaded)
            return;

        state.RefreshPending = true;
        _ = grid.Dispatcher.InvokeAsync(() =>
        {
            if (!grid.IsLoaded || state.IsRestoring)
            {
                state.RefreshPending = false;
                return;
            }

            // Widths are not reapplied while an edit transaction is open. The code first tries to
            // finalize the edit and otherwise retries later.
            if (DataGridEditDismissBehavior.HasPendingTransactionState(grid))
            {
                DataGridEditDismissBehavior.FinalizePendingEditsSafely(grid);

                if (DataGridEditDismissBehavior.HasPendingTransactionState(grid))
                {
                    // After 5 deferred attempts with growing delays (100, 200 … 500 ms), the
                    // refresh is dropped and the retry counter reset, rather than waiting forever
                    // on an edit that will not close.
                    if (state.DeferredRefreshRetries >= MaxDeferredLayoutRefreshRetries)
                    {
                        state.DeferredRefreshRetries = 0;
                        state.RefreshPending = false;
                        return;
                    }

                    state.DeferredRefreshRetries++;
                    var retryTimer = new DispatcherTimer(DispatcherPriority.Background, grid.Dispatcher)
                    {
                        Interval = TimeSpan.FromMilliseconds(100 * state.DeferredRefreshRetries)
                    };

                    retryTimer.Tick += (_, _) =>
                    {
                        retryTimer.Stop();
                        state.RefreshPending = false;
                        ScheduleLayoutRefresh(grid, state);
                    };

                    retryTimer.Start();
                    return;
                }
            }

            state.DeferredRefreshRetries = 0;
            state.RefreshPending = false;
            // Tracking is turned off during the reapply and then restored to its earlier value, so
            // it is not switched on before initialization has finished.
            var wasTracking = state.AllowTracking;
            state.AllowTracking = false;
            try
            {
                ApplyPersistedLayout(grid, state);
            }
            finally
            {
                state.AllowTracking = wasTracking;
            }
        }, DispatcherPriority.Loaded);
    }

    private static double GetEffectiveMinWidth(GridState state, DataGridColumn column)
    {
        var explicitMin = state.DefaultMinWidths.TryGetValue(column, out var cachedMin)
            ? cachedMin
            : column.MinWidth;

        return Math.Max(explicitMin, EstimateHeaderMinWidth(column));
    }

    private static double EstimateHeaderMinWidth(DataGridColumn column)
    {
        var headerText = NormalizeHeaderText(column.Header);
        if (string.IsNullOrWhiteSpace(headerText))
            return 48;

        // The estimate is 30 px plus 7.2 px per header character, clamped to 48–220. "Descripción"
        // (11 chars) gives 109.2, and any header of 27 characters or more reaches the 220 cap.
        return Math.Round(Math.Clamp(30 + headerText.Trim().Length * 7.2, 48, 220), 2);
    }

    private static bool AreEquivalentWidths(DataGridLength left, DataGridLength right)
    {
        if (left.UnitType != right.UnitType)
            return false;

        return Math.Abs(left.Value - right.Value) <= 0.01;
    }

    /// <summary>
    /// The key is chosen in this order: the explicit key, then SortMemberPath, then the binding
    /// path, then "header:" plus the header text. Renaming a header changes the key only for
    /// columns that have none of the earlier options.
    /// </summary>
    private static string? ResolveColumnKey(DataGridColumn column)
    {
        if (!ShouldPersistColumn(column))
            return null;

        var explicitKey = GetColumnLayoutKey(column);
        if (!string.IsNullOrWhiteSpace(explicitKey))
            return explicitKey!.Trim();

        if (!string.IsNullOrWhiteSpace(column.SortMemberPath))
            return column.SortMemberPath.Trim();

        if (column is DataGridBoundColumn boundColumn &&
            boundColumn.Binding is Binding binding &&
            !string.IsNullOrWhiteSpace(binding.Path?.Path))
        {
            return binding.Path.Path.Trim();
        }

        var header = NormalizeHeaderText(column.Header);
        if (string.IsNullOrWhiteSpace(header))
            return null;

        return "header:" + header;
    }

    /// <summary>
    /// A locked column is never persisted. An explicit PersistWidth setting overrides every other rule. Otherwise fixed-size, checkbox,
    /// untitled and listed action columns are not persisted.
    /// </summary>
    private static bool ShouldPersistColumn(DataGridColumn column)
    {
        if (GetIsColumnLocked(column))
            return false;

        var explicitFlag = GetPersistWidth(column);
        if (explicitFlag.HasValue)
            return explicitFlag.Value;

        if (!column.CanUserResize)
            return false;

        if (column is DataGridCheckBoxColumn)
            return false;

        var header = NormalizeHeaderText(column.Header);
        if (string.IsNullOrWhiteSpace(header))
            return false;

        if (header.Equals("Sel", StringComparison.OrdinalIgnoreCase) ||
            header.Equals("Sel.", StringComparison.OrdinalIgnoreCase) ||
            header.Equals("Acciones", StringComparison.OrdinalIgnoreCase) ||
            header.Equals("PDF", StringComparison.OrdinalIgnoreCase) ||
            header.Equals("Notas", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return true;
    }

    private static string? NormalizeHeaderText(object? header)
    {
        var text = header switch
        {
            string s => s,
            TextBlock tb => tb.Text,
            _ => header?.ToString()
        };

        if (string.IsNullOrWhiteSpace(text))
            return null;

        return text.Trim();
    }

    private static GridLayoutPayload DeserializePayload(string? payloadJson)
    {
        if (string.IsNullOrWhiteSpace(payloadJson))
            return new GridLayoutPayload();

        try
        {
            var payload = JsonSerializer.Deserialize<GridLayoutPayload>(payloadJson, SerializerOptions);
            if (payload is null)
                return new GridLayoutPayload();

            // Payloads older than version 3 are discarded whole, so the grid falls back to its
            // default widths instead of reading widths saved by an older format.
            if (payload.Version < 3)
                return new GridLayoutPayload();

            payload.Version = LayoutVersion;
            // Only entries that are user-sized with a positive width survive loading, so a saved
            // entry can never force a default-sized column to a stored width. Keys keep
            // case-insensitive comparison to match how they were written.
            payload.Columns = payload.Columns?
                .Where(pair =>
                    !string.IsNullOrWhiteSpace(pair.Key) &&
                    pair.Value is not null &&
                    pair.Value.UserSized &&
                    pair.Value.WidthPx > 0)
                .ToDictionary(
                    pair => pair.Key,
                    pair => new GridColumnLayout
                    {
                        WidthPx = Math.Round(pair.Value.WidthPx, 2),
                        UserSized = true
                    },
                    StringComparer.OrdinalIgnoreCase)
                ?? new Dictionary<string, GridColumnLayout>(StringComparer.OrdinalIgnoreCase);
            return payload;
        }
        catch (Exception)
        {
            return new GridLayoutPayload();
        }
    }

    /// <summary>
    /// Users with no id share the "session" prefix, for example "session:Ventas.gridItems", while
    /// user 5 gets "5:Ventas.gridItems".
    /// </summary>
    private static string BuildSessionPayloadKey(int userId, string gridKey) =>
        (userId > 0 ? userId.ToString() : "session") + ":" + gridKey.Trim();

    private static bool TryGetSessionPayload(int userId, string gridKey, out GridLayoutPayload payload)
    {
        if (!string.IsNullOrWhiteSpace(gridKey) &&
            SessionPayloadCache.TryGetValue(BuildSessionPayloadKey(userId, gridKey), out var cachedPayload))
        {
            // The cache stores clones and returns clones, so a grid changing its payload cannot
            // alter the copy other grids load.
            payload = ClonePayload(cachedPayload);
            return true;
        }

        payload = new GridLayoutPayload();
        return false;
    }

    private static void StoreSessionPayload(int userId, string gridKey, GridLayoutPayload payload)
    {
        if (string.IsNullOrWhiteSpace(gridKey))
            return;

        SessionPayloadCache[BuildSessionPayloadKey(userId, gridKey)] = ClonePayload(payload);
    }

    private static void RemoveSessionPayload(int userId, string gridKey)
    {
        if (string.IsNullOrWhiteSpace(gridKey))
            return;

        SessionPayloadCache.TryRemove(BuildSessionPayloadKey(userId, gridKey), out _);
    }

    private static GridLayoutPayload ClonePayload(GridLayoutPayload payload)
    {
        var clone = new GridLayoutPayload
        {
            Version = payload.Version,
            Columns = new Dictionary<string, GridColumnLayout>(StringComparer.OrdinalIgnoreCase)
        };

        foreach (var pair in payload.Columns)
        {
            clone.Columns[pair.Key] = new GridColumnLayout
            {
                WidthPx = pair.Value.WidthPx,
                UserSized = pair.Value.UserSized
            };
        }

        return clone;
    }

    private static string ComputeStableHash(string input)
    {
        var bytes = Encoding.UTF8.GetBytes(input);
        var hash = SHA256.HashData(bytes);
        // Only the first 12 hex characters (48 bits) of the SHA-256 are kept, which is short but
        // still stable across runs, unlike string.GetHashCode.
        return Convert.ToHexString(hash)[..12];
    }

    /// <summary>
    /// Tracing happens only with a debugger attached, and only for keys that contain the
    /// add-product-to-sale screen.
    /// </summary>
    private static bool ShouldTraceGrid(string? gridKey) =>
        Debugger.IsAttached &&
        !string.IsNullOrWhiteSpace(gridKey) &&
        (string.Equals(gridKey.Trim(), TracedGridKey, StringComparison.OrdinalIgnoreCase) ||
         gridKey.IndexOf("AddProductoVenta", StringComparison.OrdinalIgnoreCase) >= 0);

    private static bool ShouldTraceGridCandidate(DataGrid grid)
    {
        if (!Debugger.IsAttached || !grid.Dispatcher.CheckAccess())
            return false;

        string? explicitKey = null;
        string? scopeName = null;
        string? gridName = null;

        try
        {
            explicitKey = GetGridLayoutKey(grid);
            scopeName = ResolveScopeName(grid);
            gridName = grid.Name;
        }
        catch
        {
        }

        return ShouldTraceGrid(explicitKey) ||
               string.Equals(gridName, "gridResultados", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(scopeName, "AddProductoVenta", StringComparison.OrdinalIgnoreCase);
    }

    private static void TraceGridEvent(DataGrid grid, GridState? state, string message)
    {
        var gridKey = state?.GridKey;
        if (string.IsNullOrWhiteSpace(gridKey))
        {
            try
            {
                gridKey = ResolveGridKey(grid);
            }
            catch
            {
                gridKey = null;
            }
        }

        // Off the UI thread, candidate checks are skipped and only the resolved key decides
        // whether to trace.
        if (!grid.Dispatcher.CheckAccess() || !ShouldTraceGridCandidate(grid))
        {
            if (!ShouldTraceGrid(gridKey))
                return;
        }

        TraceGridEvent(gridKey, message);
    }

    private static void TraceGridEvent(string? gridKey, string message)
    {
        if (!ShouldTraceGrid(gridKey))
            return;

        var line = $"[GridLayoutDebug {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{gridKey}] {message}";
        TryAppendTraceLine(line);
        AppLog.Info("GridLayout", "Trace", message, resultado: "TRACE", extra: new Dictionary<string, string>
        {
            ["GridKey"] = gridKey!
        });
    }

    private static void TryAppendTraceLine(string line)
    {
        try
        {
            var logDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "JalraFen",
                "PRIRATO",
                "Logs");
            Directory.CreateDirectory(logDir);

            var filePath = Path.Combine(logDir, "grid-layout-debug.log");
            lock (TraceFileLock)
            {
                File.AppendAllText(filePath, line + Environment.NewLine, Encoding.UTF8);
            }
        }
        catch
        {
        }
    }

    private static string DescribePayload(GridLayoutPayload payload)
    {
        if (payload.Columns.Count == 0)
            return "<empty>";

        return string.Join(", ", payload.Columns
            .OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
            .Select(pair => $"{pair.Key}={pair.Value.WidthPx:0.##}{(pair.Value.UserSized ? "u" : string.Empty)}"));
    }

    private static string DescribeGridColumns(DataGrid grid, GridState state)
    {
        var columns = new List<string>();

        foreach (var column in grid.Columns.OrderBy(c => c.DisplayIndex))
        {
            if (!ShouldPersistColumn(column))
                continue;

            var key = GetColumnKey(state, column) ?? "<no-key>";
            var fillMark = ReferenceEquals(column, state.FillColumn) ? "*" : string.Empty;
            columns.Add($"{key}{fillMark}:{GetCurrentWidth(column):0.##}");
        }

        return columns.Count == 0 ? "<no-columns>" : string.Join(", ", columns);
    }

    private static string DescribeWidth(DataGridLength width)
    {
        return width.UnitType switch
        {
            DataGridLengthUnitType.Auto => "Auto",
            DataGridLengthUnitType.Pixel => $"{width.Value:0.##}px",
            DataGridLengthUnitType.SizeToCells => "SizeToCells",
            DataGridLengthUnitType.SizeToHeader => "SizeToHeader",
            DataGridLengthUnitType.Star => $"{width.Value:0.##}*",
            _ => width.ToString()
        };
    }

    private sealed class GridLayoutPayload
    {
        public int Version { get; set; } = LayoutVersion;
        public Dictionary<string, GridColumnLayout> Columns { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    private sealed class GridColumnLayout
    {
        public double WidthPx { get; set; }
        public bool UserSized { get; set; }
    }

    /// <summary>
    /// Per-grid state lives in a ConditionalWeakTable, so it is collected together with its
    /// DataGrid and no explicit removal is needed.
    /// </summary>
    private sealed class GridState
    {
        public bool IsAttached { get; set; }
        public bool IsRestoring { get; set; }
        public bool AllowTracking { get; set; }
        public string? GridKey { get; set; }
        public GridLayoutPayload Payload { get; set; } = new();
        public DispatcherTimer? SaveTimer { get; set; }
        public NotifyCollectionChangedEventHandler? ColumnsChangedHandler { get; set; }
        public SizeChangedEventHandler? SizeChangedHandler { get; set; }
        public EventHandler? LayoutUpdatedHandler { get; set; }
        public Dictionary<DataGridColumn, EventHandler> WidthHandlers { get; } = new();
        public Dictionary<DataGridColumn, DataGridLength> DefaultWidths { get; } = new();
        public Dictionary<DataGridColumn, double> DefaultMinWidths { get; } = new();
        public Dictionary<DataGridColumn, string> ColumnKeys { get; } = new();
        public Dictionary<DataGridColumn, double> ObservedWidths { get; } = new();
        public HashSet<DataGridColumn> WidthSnapshotColumns { get; } = new();
        public bool SavePending { get; set; }
        public DataGridColumn? FillColumn { get; set; }
        public bool HasAutoFillExpansion { get; set; }
        public double AutoFillBaseWidth { get; set; }
        public double AutoFillExpandedWidth { get; set; }
        public bool RefreshPending { get; set; }
        public int DeferredRefreshRetries { get; set; }
        public bool WidthSnapshotPending { get; set; }
    }
}
