/*
 * Collects diagnostic values for incident reports in a WPF app and merges them into one read-only
 * string dictionary in Capture: runtime settings, the last UI focus context, live UI state and
 * UI-thread stall readings. RecordUiHeartbeat runs on the UI thread and stores where the user was.
 * The stall path (BeginStallObservation, MeasureDispatcherSendProbe, CaptureUiThreadStack) runs
 * from another thread and fills shared static fields that Capture reads later. Those fields are
 * published with Volatile writes, while the captured stack and its generation counter are guarded
 * by StackSync. ClearDispatcherStallProbe resets the stall fields and bumps the generation so a
 * late stack capture is discarded.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace sistemaStock.Helpers;

public static class IncidentDiagnostics
{
    /// <summary>
    /// Replaced as a whole by SetRuntimeSettings, so a reader always sees a matching Mode and
    /// Engine pair.
    /// </summary>
    private static Settings settings = new("Unknown", "Unknown");
    /// <summary>
    /// Written only by RecordUiHeartbeat; Capture reports its values under LastUi.* together with
    /// their age computed from Tick.
    /// </summary>
    private static UiContext? lastUiContext;
    private static string? stallProbe;
    private static StallStart? stallStart;
    private static IReadOnlyDictionary<string, string>? stallContext;
    private static string? stallNormalProbe;
    private static IReadOnlyDictionary<string, string>? stallStack;
    private static Task? stackCapture;
    /// <summary>
    /// Incremented by ClearDispatcherStallProbe; a background stack capture stores its result only
    /// if this value is unchanged since it started.
    /// </summary>
    private static int stallGeneration;
    private static readonly object StackSync = new();
    /// <summary>
    /// Callback for EnumThreadWindows; returning false stops the enumeration.
    /// </summary>
    private delegate bool EnumThreadWindowsProc(IntPtr hwnd, IntPtr lParam);

    private sealed record Settings(string Mode, string Engine);

    private sealed record UiContext(long Tick, IReadOnlyDictionary<string, string> Values);

    private sealed record StallStart(TimeSpan Cpu, long Tick, IReadOnlyList<string> Recent);

    [DllImport("user32.dll")]
    private static extern bool EnumThreadWindows(uint threadId, EnumThreadWindowsProc callback, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr hwnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(IntPtr hwnd, StringBuilder className, int maxCount);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    internal static void RecordUiHeartbeat()
    {
        try
        {
            var app = Application.Current;
            // Returns unless called on the UI thread, so WPF objects are never touched from
            // another thread.
            if (app == null || !app.Dispatcher.CheckAccess() || app.Dispatcher.HasShutdownStarted) return;

            var values = new Dictionary<string, string>();
            foreach (Window window in app.Windows)
            {
                // Only the first active window is recorded.
                if (!window.IsActive) continue;
                values["WindowType"] = IncidentObservation.Code(window.GetType().Name);
                AddIfNamed(values, "WindowName", window.Name);
                break;
            }

            var focused = Keyboard.FocusedElement as DependencyObject;
            if (focused != null)
            {
                values["FocusType"] = IncidentObservation.Code(focused.GetType().Name);
                if (focused is FrameworkElement focusedElement) AddIfNamed(values, "FocusName", focusedElement.Name);
                var current = focused;
                // Walks up at most 32 ancestors to find the enclosing UserControl. Visuals use the
                // visual tree and other elements use the logical tree. For example, a focused
                // TextBox three levels inside a UserControl gives that control's type as ViewType.
                for (int depth = 0; current != null && depth < 32; depth++)
                {
                    if (current is UserControl view)
                    {
                        values["ViewType"] = IncidentObservation.Code(view.GetType().Name);
                        break;
                    }
                    current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current);
                }
            }

            // The tick is stored with the values so Capture can report how stale this context is.
            Volatile.Write(ref lastUiContext, new UiContext(Environment.TickCount64,
                new ReadOnlyDictionary<string, string>(values)));
        }
        catch
        {
            // A heartbeat failure must never affect application work.
        }
    }

    /// <summary>
    /// Called off the UI thread, it queues a Send-priority operation and waits up to timeoutMs.
    /// That operation also snapshots stall context on the UI thread. For example, a reply after 35
    /// ms gives "SendRespondio35ms", and then a Normal-priority probe is measured as well.
    /// </summary>
    internal static string MeasureDispatcherSendProbe(Dispatcher? dispatcher = null,
        int timeoutMs = 2000, Func<bool>? heartbeatEnabled = null)
    {
        string result;
        try
        {
            dispatcher ??= Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.HasShutdownStarted) result = "SendNoDisponible";
            else
            {
                long started = Environment.TickCount64;
                var context = dispatcher.InvokeAsync(
                    () => CaptureStallContext(heartbeatEnabled), DispatcherPriority.Send);
                if (context.Task.Wait(TimeSpan.FromMilliseconds(timeoutMs)))
                {
                    // Clamped to 0..60000 so the reported figure stays bounded.
                    long elapsed = Math.Clamp(Environment.TickCount64 - started, 0, 60_000);
                    result = "SendRespondio" + elapsed.ToString(CultureInfo.InvariantCulture) + "ms";
                    Volatile.Write(ref stallContext, context.Result);
                    // The Normal probe runs only after Send answered, and it can add up to another
                    // timeoutMs of waiting.
                    Volatile.Write(ref stallNormalProbe, MeasureNormalProbe(dispatcher, timeoutMs));
                }
                else
                {
                    // Aborting keeps the queued capture from running later once the probe has
                    // already given up.
                    try { context.Abort(); }
                    catch { /* The work may already have started. */ }
                    // Clearing stops context from an earlier, answered probe from being reported
                    // alongside a timeout.
                    Volatile.Write(ref stallContext, null);
                    Volatile.Write(ref stallNormalProbe, null);
                    result = "SendSinRespuesta" + timeoutMs.ToString(CultureInfo.InvariantCulture) + "ms";
                }
            }
        }
        catch
        {
            result = "SendNoMedible";
        }

        // Stored even on failure, so Capture reports it as UiStall.
        Volatile.Write(ref stallProbe, result);
        return result;
    }

    internal static void ClearDispatcherStallProbe()
    {
        Volatile.Write(ref stallProbe, null);
        Volatile.Write(ref stallContext, null);
        Volatile.Write(ref stallNormalProbe, null);
        Volatile.Write(ref stallStart, null);
        lock (StackSync)
        {
            // Bumping the generation inside the lock invalidates any stack capture still running.
            stallGeneration++;
            stallStack = null;
        }
    }

    /// <summary>
    /// Starts at most one background capture at a time. If one is still running, a call reuses it
    /// and only waits on it. A zero or negative wait returns immediately and leaves the result to
    /// arrive in stallStack later.
    /// </summary>
    internal static void CaptureUiThreadStack(int uiThreadId, TimeSpan wait,
        string appNamespace = "sistemaStock")
    {
        int generation;
        Task? task;
        lock (StackSync)
        {
            if (stackCapture == null || stackCapture.IsCompleted)
            {
                // The lambda keeps this generation, so a capture that finishes after a clear is
                // dropped.
                generation = stallGeneration;
                stackCapture = Task.Run(() =>
                {
                    var captured = UiThreadStackCapture.Capture(uiThreadId, appNamespace);
                    lock (StackSync)
                    {
                        if (generation == stallGeneration) stallStack = captured;
                    }
                });
            }
            task = stackCapture;
        }
        if (wait > TimeSpan.Zero)
        {
            // On timeout the capture keeps running and may still fill stallStack before the next
            // Capture.
            try { task.Wait(wait); }
            catch { /* The report remains enriched with bounded context. */ }
        }
    }

    /// <summary>
    /// Records a baseline of process CPU time, tick and the six most recent codes; AddStallContext
    /// compares against it to compute CPU use during the stall.
    /// </summary>
    internal static void BeginStallObservation()
    {
        try
        {
            using var process = Process.GetCurrentProcess();
            Volatile.Write(ref stallStart, new StallStart(
                process.TotalProcessorTime, Environment.TickCount64, IncidentObservation.RecentCodes(6)));
        }
        catch
        {
            // A metric failure must never affect the stalled application.
        }
    }

    private static string MeasureNormalProbe(Dispatcher dispatcher, int timeoutMs)
    {
        long started = Environment.TickCount64;
        // An empty action at Normal priority; its latency shows whether ordinary queued work is
        // flowing.
        var operation = dispatcher.InvokeAsync(() => { }, DispatcherPriority.Normal);
        if (operation.Task.Wait(TimeSpan.FromMilliseconds(timeoutMs)))
        {
            long elapsed = Math.Clamp(Environment.TickCount64 - started, 0, 60_000);
            return "NormalRespondio" + elapsed.ToString(CultureInfo.InvariantCulture) + "ms";
        }
        try { operation.Abort(); }
        catch { /* The work may already have completed. */ }
        return "NormalSinRespuesta" + timeoutMs.ToString(CultureInfo.InvariantCulture) + "ms";
    }

    /// <summary>
    /// Runs on the UI thread through the Send probe. Each value is read in its own try, so one
    /// failure does not lose the others.
    /// </summary>
    private static IReadOnlyDictionary<string, string> CaptureStallContext(Func<bool>? heartbeatEnabled)
    {
        var values = new Dictionary<string, string>();
        try
        {
            values["Modal"] = ComponentDispatcher.IsThreadModal.ToString();
        }
        catch { /* WPF exposes this only on the UI thread. */ }

        try
        {
            // Because this runs in the dispatcher, GetCurrentThreadId inside
            // HasVisibleNativeDialog is the UI thread.
            values["NativeDialog"] = HasVisibleNativeDialog().ToString();
        }
        catch { /* A diagnostic-only native call may fail on exotic shells. */ }

        try
        {
            if (heartbeatEnabled != null) values["HeartbeatEnabled"] = heartbeatEnabled().ToString();
        }
        catch
        {
            // The setting is diagnostic only; never let its capture affect business flow.
        }

        try { values["MouseCapture"] = Mouse.Captured is DependencyObject capture ? IncidentObservation.Code(capture.GetType().Name) : "None"; }
        catch { /* Input state may be unavailable before a window exists. */ }

        try
        {
            var app = Application.Current;
            int count = 0;
            Window? top = null;
            if (app != null && app.Dispatcher.CheckAccess())
            {
                foreach (Window window in app.Windows)
                {
                    if (!window.IsVisible) continue;
                    count++;
                    // Prefers an active window, otherwise keeps the latest visible one. For
                    // windows A (inactive), B (active) and C (inactive), A is taken, B replaces
                    // it, and C does not replace B.
                    if (window.IsActive || top?.IsActive != true) top = window;
                }
            }
            // Reports 0 when not on the UI thread.
            values["Windows"] = count.ToString(CultureInfo.InvariantCulture);
            if (top != null) values["TopWindow"] = IncidentObservation.Code(top.GetType().Name);
        }
        catch
        {
            // The diagnostic snapshot must remain independent from business data.
        }
        return new ReadOnlyDictionary<string, string>(values);
    }

    /// <summary>
    /// Enumerates the calling thread's top-level windows looking for a visible one of the standard
    /// Win32 dialog class "#32770". A class name longer than the 16-character buffer comes back
    /// truncated and so cannot match.
    /// </summary>
    private static bool HasVisibleNativeDialog()
    {
        bool found = false;
        var className = new StringBuilder(16);
        EnumThreadWindows(GetCurrentThreadId(), (hwnd, _) =>
        {
            className.Clear();
            // Returning true skips invisible windows and failed class lookups and continues the
            // enumeration.
            if (!IsWindowVisible(hwnd) || GetClassName(hwnd, className, className.Capacity) <= 0) return true;
            if (className.ToString() == "#32770")
            {
                found = true;
                // Stops the enumeration at the first match.
                return false;
            }
            return true;
        }, IntPtr.Zero);
        return found;
    }

    public static void SetRuntimeSettings(string mode, string engine)
    {
        string normalizedMode = NormalizeMode(mode);
        // Only these four exact spellings are kept; any other engine name becomes Unknown.
        bool knownEngine = engine is "SQLite" or "MySQL" or "Sqlite" or "MySql";
        Volatile.Write(ref settings,
            new Settings(normalizedMode, knownEngine ? engine : "Unknown"));
    }

    /// <summary>
    /// Exact matches only. "Nube" maps to "Cloud", while "nube" or any other value becomes Unknown.
    /// </summary>
    private static string NormalizeMode(string mode) => mode is "Local" or "Cloud" or "Hybrid" or "LAN"
        ? mode : mode == "Nube" ? "Cloud" : "Unknown";

    /// <summary>
    /// Can be called from any thread. Live UI values are added only on the UI thread, and otherwise
    /// the LastUi.* heartbeat values are the only UI context.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Capture()
    {
        var snapshot = Volatile.Read(ref settings);
        // UI starts as Unavailable and becomes Accessible only after the UI-thread check passes.
        var values = new Dictionary<string, string>
        {
            ["Mode"] = snapshot.Mode,
            ["Engine"] = snapshot.Engine,
            ["Runtime"] = Environment.Version.ToString(),
            ["Is64Bit"] = Environment.Is64BitProcess.ToString(),
            ["ManagedBytes"] = GC.GetTotalMemory(forceFullCollection: false).ToString(
                CultureInfo.InvariantCulture),
            ["UI"] = "Unavailable"
        };

        var uiContext = Volatile.Read(ref lastUiContext);
        if (uiContext != null)
        {
            // Clamped to zero so the age is never reported as negative.
            values["LastUiAgeMs"] = Math.Max(
                0, Environment.TickCount64 - uiContext.Tick).ToString(CultureInfo.InvariantCulture);
            // The LastUi. prefix keeps heartbeat keys apart from the live keys written below.
            foreach (var pair in uiContext.Values) values["LastUi." + pair.Key] = pair.Value;
        }

        string? probe = Volatile.Read(ref stallProbe);
        if (probe != null) values["UiStall"] = probe;
        AddStallContext(values);
        AddSystemContext(values);

        try
        {
            var app = Application.Current;
            if (app != null && app.Dispatcher.CheckAccess() && !app.Dispatcher.HasShutdownStarted)
            {
                values["UI"] = "Accessible";
                Window? active = null;
                foreach (Window window in app.Windows)
                {
                    if (!window.IsActive) continue;
                    active = window;
                    break;
                }
                if (active != null)
                {
                    values["WindowType"] = IncidentObservation.Code(active.GetType().Name);
                    AddIfNamed(values, "WindowName", active.Name);
                }
                var focused = Keyboard.FocusedElement as DependencyObject;
                if (focused != null)
                {
                    values["FocusType"] = IncidentObservation.Code(focused.GetType().Name);
                    if (focused is FrameworkElement focusedElement)
                        AddIfNamed(values, "FocusName", focusedElement.Name);
                    var current = focused;
                    // Walks up at most 32 ancestors, recording CellEditing for a DataGridCell and
                    // stopping at the first DataGrid. Edit and add state is read only when its
                    // items implement IEditableCollectionView.
                    for (int depth = 0; current != null && depth < 32; depth++)
                    {
                        if (current is DataGridCell cell) values["CellEditing"] =
                            cell.IsEditing.ToString();
                        if (current is DataGrid grid)
                        {
                            AddIfNamed(values, "GridName", grid.Name);
                            values["GridColumns"] = grid.Columns.Count.ToString(
                                CultureInfo.InvariantCulture);
                            if (grid.Items is not System.ComponentModel.IEditableCollectionView view) break;
                            values["GridEditing"] = view.IsEditingItem.ToString();
                            values["GridAdding"] = view.IsAddingNew.ToString();
                            break;
                        }
                        current = current is Visual ? VisualTreeHelper.GetParent(current)
                            : LogicalTreeHelper.GetParent(current);
                    }
                }
            }
        }
        catch
        {
            // Keys already added before the exception stay in the result.
            values["UI"] = "Unavailable";
        }

        return new ReadOnlyDictionary<string, string>(values);
    }

    /// <summary>
    /// Merges stall data under UiStall.* keys. Stack entries are written after the context, so a
    /// stack key with the same name overwrites the context value.
    /// </summary>
    private static void AddStallContext(IDictionary<string, string> values)
    {
        try
        {
            var context = Volatile.Read(ref stallContext);
            if (context != null)
            {
                foreach (var pair in context) values["UiStall." + pair.Key] = pair.Value;
            }
            var normalProbe = Volatile.Read(ref stallNormalProbe);
            if (normalProbe != null) values["UiStall.Normal"] = normalProbe;

            IReadOnlyDictionary<string, string>? captured;
            // Read under the lock because the background capture writes stallStack inside the same
            // lock.
            lock (StackSync) captured = stallStack;
            if (captured != null)
            {
                foreach (var pair in captured) values["UiStall." + pair.Key] = pair.Value;
            }

            var start = Volatile.Read(ref stallStart);
            if (start != null)
            {
                using var process = Process.GetCurrentProcess();
                // A floor of 1 ms avoids division by zero. For example, 1500 ms of CPU over 1000
                // ms elapsed gives 150, which can exceed 100 on several cores and is clamped to
                // 0..9999.
                long elapsed = Math.Max(1, Environment.TickCount64 - start.Tick);
                double cpu = (process.TotalProcessorTime - start.Cpu).TotalMilliseconds * 100 / elapsed;
                values["UiStall.CpuPct"] = ((int)Math.Clamp(cpu, 0, 9999)).ToString(
                    CultureInfo.InvariantCulture);
                // Keys are numbered from Recent1 upward in list order.
                for (int i = 0; i < start.Recent.Count; i++)
                    values["UiStall.Recent" + (i + 1).ToString(CultureInfo.InvariantCulture)] = start.Recent[i];
            }
        }
        catch { /* Diagnostic metrics must never break the application. */ }
    }

    private static void AddIfNamed(IDictionary<string, string> values, string key, string name)
    {
        string code = IncidentObservation.Code(name);
        // A name whose code is "Omitted" adds no key at all.
        if (code != "Omitted") values[key] = code;
    }

    /// <summary>
    /// Each source sits in its own try, so a missing source does not drop the others.
    /// </summary>
    private static void AddSystemContext(IDictionary<string, string> values)
    {
        try { values["OS"] = Environment.OSVersion.VersionString; }
        catch { /* OS metadata may be unavailable; that is not fatal. */ }
        try
        {
            using var process = Process.GetCurrentProcess();
            // Uptime runs from the process start in local time, is clamped at zero and is rounded
            // to whole minutes by the "0" format.
            double minutes = Math.Max(0, (DateTime.Now - process.StartTime).TotalMinutes);
            values["UptimeMin"] = minutes.ToString("0", CultureInfo.InvariantCulture);
        }
        catch { /* Some restricted environments deny process metadata. */ }
        try
        {
            var now = DateTimeOffset.Now;
            values["LocalTime"] = now.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture);
            values["TimeZone"] = TimeZoneInfo.Local.Id;
        }
        catch { /* Clock metadata should not affect incident capture. */ }
        try
        {
            values["DbRole"] = Properties.Settings.Default.DbRole ?? "Unknown";
        }
        catch { /* Settings may be unavailable before startup completes. */ }
        try
        {
            // Added only when a ConnectionMonitor is registered.
            if (App.ServiceProvider?.GetService(typeof(ConnectionMonitor)) is ConnectionMonitor monitor)
                values["Connection"] = monitor.IsConnected ? "Connected" : "Lost";
        }
        catch { /* Service resolution failures must not break incident capture. */ }
        try
        {
            if (App.ServiceProvider?.GetService(
                typeof(sistemaStock.Services.CloudOfflineRuntimeService)) is sistemaStock.Services.CloudOfflineRuntimeService journal)
            {
                foreach (var pair in journal.GetRuntimeDiagnostics())
                    values["Mirror." + pair.Key] = pair.Value ?? string.Empty;
            }
        }
        catch { /* Service resolution failures must not break incident capture. */ }
    }
}
