/*
 * Registers one class-level Loaded handler for every Window and, when a borderless,
 * non-transparent window loads, extends the DWM frame one pixel into its client area so the system
 * draws its shadow. A shared flag turns this off, set either by the caller or by a failed native
 * call. Windows that load before registration or after suppression get no frame extension.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace sistemaStock.Helpers;

/// <summary>
/// Sombra del sistema (DWM) para las ventanas sin borde de Windows. En modo de recursos limitados
/// se suprime para aliviar la composición.
/// </summary>
public static class WindowShadowHelper
{
    /// <summary>
    /// Sequential layout keeps the fields in the order the native MARGINS struct expects: left,
    /// right, top, bottom.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Margins
    {
        public int Left, Right, Top, Bottom;
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmExtendFrameIntoClientArea(IntPtr hwnd, ref Margins margins);

    private static int _registered;
    private static volatile bool _suppressed;

    public static void RegisterGlobalWindowShadow()
    {
        // The atomic exchange lets only the first call register, even with repeated or concurrent
        // calls.
        if (Interlocked.Exchange(ref _registered, 1) != 0) return;
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnWindowLoaded));
    }

    public static void SuppressGlobalWindowShadow() => _suppressed = true;

    private static void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        if (_suppressed || sender is not Window window || window.WindowStyle != WindowStyle.None || window.AllowsTransparency)
            return;

        try
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            // A window without a native handle yet has no frame to extend, so it is left as is.
            if (hwnd == IntPtr.Zero) return;
            var margins = new Margins { Left = 1, Right = 1, Top = 1, Bottom = 1 };
            DwmExtendFrameIntoClientArea(hwnd, ref margins);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // Without dwmapi or its entry point, every later window would fail the same way, so
            // all later loads skip the call.
            _suppressed = true;
        }
    }
}
