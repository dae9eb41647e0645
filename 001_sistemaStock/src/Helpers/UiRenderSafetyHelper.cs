/*
 * Detects graphics-quota failures, switches the process into a reduced visual mode, warns the user
 * once, and reports resource usage. IsGraphicsQuotaException recognises the failure by Win32 error
 * code or by message text in Spanish or English, searching aggregated and inner exceptions.
 * ActivateResourceConstrainedMode sets a process-wide flag, forces software rendering, suppresses
 * window shadows and strips effects and cache modes from every open window's visual tree. The
 * flags are ints changed with Interlocked, so when threads race only one caller wins.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace sistemaStock.Helpers;

/// <summary>
/// Protección final contra 'Cuota insuficiente para procesar este comando.'.
/// Cuando Windows rechaza un recurso GDI/DWM, PRIRATO sigue vivo en modo
/// visual reducido en vez de cerrar el proceso.
/// </summary>
public static class UiRenderSafetyHelper
{
    /// <summary>
    /// Matched against Win32Exception.NativeErrorCode. The two uint values select GDI versus USER
    /// object counts in GetGuiResources.
    /// </summary>
    private const int ErrorNotEnoughQuota = 1816;
    private const uint GuiResourcesGdiObjects = 0;
    private const uint GuiResourcesUserObjects = 1;

    /// <summary>
    /// 0/1 ints instead of bools so that Interlocked and Volatile can be used. Nothing in this
    /// class resets them to 0.
    /// </summary>
    private static int _resourceConstrainedModeEnabled;
    private static int _quotaWarningShown;

    public static bool IsResourceConstrainedModeEnabled =>
        Volatile.Read(ref _resourceConstrainedModeEnabled) == 1;

    public static bool IsGraphicsQuotaException(Exception? ex)
    {
        if (ex == null)
        {
            return false;
        }

        // Each flattened inner exception is checked recursively. If none match, the chain walk
        // below still runs on the aggregate itself.
        if (ex is AggregateException aggregateException)
        {
            foreach (var inner in aggregateException.Flatten().InnerExceptions)
            {
                if (IsGraphicsQuotaException(inner))
                {
                    return true;
                }
            }
        }

        // Walks InnerException until it is null. For an AggregateException, that is only its first
        // inner exception.
        for (var current = ex; current != null; current = current.InnerException!)
        {
            if (current is System.ComponentModel.Win32Exception win32 && win32.NativeErrorCode == ErrorNotEnoughQuota)
            {
                return true;
            }

            var message = current.Message ?? string.Empty;
            if (message.Contains("Cuota insuficiente para procesar este comando", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("Not enough quota", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    public static void ActivateResourceConstrainedMode(string source, Exception? ex = null)
    {
        // Set first, so IsResourceConstrainedModeEnabled reports true even if a later step fails.
        Interlocked.Exchange(ref _resourceConstrainedModeEnabled, 1);

        CaptureResourceSnapshot();

        // Renderizado por software y sin sombras DWM para reducir el consumo de recursos gráficos.
        try
        {
            // Failures here are ignored so that shadow suppression and window simplification still
            // run.
            RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
        }
        catch (Exception)
        {
        }

        WindowShadowHelper.SuppressGlobalWindowShadow();

        TrySimplifyOpenWindows();
    }

    public static void ShowQuotaWarningOnce()
    {
        // Exchange returns the previous value, so only the first caller sees 0. Later calls return
        // at once, even if that first Show threw.
        if (Interlocked.Exchange(ref _quotaWarningShown, 1) != 0)
        {
            return;
        }

        try
        {
            CustomMessageBox.Show(
                "Windows no pudo asignar más recursos gráficos para esta ventana.\n\n" +
                "PRIRATO activó un modo visual reducido para intentar continuar sin cerrarse.\n" +
                "Guardá el trabajo si corresponde y reiniciá la aplicación cuando puedas. " +
                "Si el problema se repite, cerrá otras ventanas o aplicaciones antes de continuar.",
                "Recursos gráficos insuficientes",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        catch (Exception)
        {
        }
    }

    public static void TrySimplifyOpenWindows()
    {
        var app = System.Windows.Application.Current;
        if (app == null)
        {
            return;
        }

        try
        {
            // On the UI thread this runs synchronously. Otherwise the work is queued at
            // ApplicationIdle and not awaited, so the windows may not be simplified yet when this
            // returns.
            if (app.Dispatcher.CheckAccess())
            {
                foreach (Window window in app.Windows)
                {
                    SimplifyVisualTree(window);
                }
            }
            else
            {
                _ = app.Dispatcher.BeginInvoke(new Action(() =>
                {
                    foreach (Window window in app.Windows)
                    {
                        SimplifyVisualTree(window);
                    }
                }), DispatcherPriority.ApplicationIdle);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Recursively clears Effect and CacheMode. A Popup's Child is visited explicitly because popup
    /// content is not a visual child of the Popup.
    /// </summary>
    private static void SimplifyVisualTree(DependencyObject? root)
    {
        if (root == null)
        {
            return;
        }

        // Each call catches its own failures. An element that throws loses only its own remaining
        // subtree, and the walk continues with its siblings.
        try
        {
            if (root is UIElement element)
            {
                if (element.Effect != null)
                {
                    element.Effect = null;
                }

                if (element.CacheMode != null)
                {
                    element.CacheMode = null;
                }
            }

            if (root is Popup popup && popup.Child != null)
            {
                SimplifyVisualTree(popup.Child);
            }

            var childCount = VisualTreeHelper.GetChildrenCount(root);
            for (var i = 0; i < childCount; i++)
            {
                SimplifyVisualTree(VisualTreeHelper.GetChild(root, i));
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Returns one line of key=value pairs, e.g. "Windows=2; Popups=1; Effects=3; ...". It never
    /// throws: any failure becomes "SnapshotError=" plus the message.
    /// </summary>
    public static string CaptureResourceSnapshot()
    {
        try
        {
            var app = System.Windows.Application.Current;
            var windowsCount = 0;
            int effectCount = 0;
            int popupCount = 0;
            if (app != null)
            {
                windowsCount = app.Windows.Count;
                foreach (System.Windows.Window window in app.Windows)
                {
                    CountVisuals(window, ref effectCount, ref popupCount);
                }
            }

            var proc = System.Diagnostics.Process.GetCurrentProcess();
            // Bytes to MiB: 157286400 / 1024 / 1024 = 150, printed with F1 as "150.0".
            var workingSetMb = proc.WorkingSet64 / 1024.0 / 1024.0;
            var privateMb = proc.PrivateMemorySize64 / 1024.0 / 1024.0;
            var pagedMb = proc.PagedMemorySize64 / 1024.0 / 1024.0;
            var handleCount = proc.HandleCount;
            var gdi = 0u;
            var user = 0u;
            // GDI and USER stay 0 if the query throws, so a 0 in the snapshot may mean the value
            // is unknown.
            try
            {
                gdi = GetGuiResources(proc.Handle, GuiResourcesGdiObjects);
                user = GetGuiResources(proc.Handle, GuiResourcesUserObjects);
            }
            catch
            {
                // GetGuiResources puede fallar si el proceso está en shutdown o sin handle válido.
                // Sigue con métricas restantes — no bloquear.
            }

            // No forced collection, so taking the snapshot does not trigger a GC and the figure is
            // approximate.
            var managedMb = System.GC.GetTotalMemory(forceFullCollection: false) / 1024.0 / 1024.0;
            return $"Windows={windowsCount}; Popups={popupCount}; Effects={effectCount}; " +
                   $"WorkingSetMB={workingSetMb:F1}; PrivateMB={privateMb:F1}; PagedMB={pagedMb:F1}; " +
                   $"Handles={handleCount}; GDI={gdi}; USER={user}; ManagedMB={managedMb:F1}";
        }
        catch (Exception ex)
        {
            return $"SnapshotError={ex.Message}";
        }
    }

    [DllImport("user32.dll")]
    private static extern uint GetGuiResources(IntPtr hProcess, uint uiFlags);

    /// <summary>
    /// The counters are passed by ref, so totals build up across all windows. Each Popup is
    /// counted, then its Child is walked as well, since it sits outside the visual tree.
    /// </summary>
    private static void CountVisuals(DependencyObject? root, ref int effectCount, ref int popupCount)
    {
        if (root == null)
        {
            return;
        }

        try
        {
            if (root is UIElement element && element.Effect != null)
            {
                effectCount++;
            }

            if (root is Popup popup)
            {
                popupCount++;
                if (popup.Child != null)
                {
                    CountVisuals(popup.Child, ref effectCount, ref popupCount);
                }
            }

            var childCount = VisualTreeHelper.GetChildrenCount(root);
            for (var i = 0; i < childCount; i++)
            {
                CountVisuals(VisualTreeHelper.GetChild(root, i), ref effectCount, ref popupCount);
            }
        }
        catch
        {
        }
    }
}
