using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace sistemaStock.Helpers;

/// <summary>
/// Mantiene las ventanas dentro del área de trabajo del monitor en que están (sin la barra de
/// tareas), medida en DIPs.
/// </summary>
public static class WindowWorkAreaHelper
{
    private const uint MonitorDefaultToNearest = 2;
    private const double Tolerancia = 1.5;

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left, Top, Right, Bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfo
    {
        public int Size;
        public NativeRect Monitor;
        public NativeRect WorkArea;
        public uint Flags;
    }

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);

    /// <summary>
    /// Área de trabajo del monitor de la ventana. Sin handle todavía (o si falla la consulta
    /// nativa) se usa el área de trabajo del monitor principal.
    /// </summary>
    public static Rect GetWorkAreaInDips(Window window)
    {
        try
        {
            var hwnd = window is null ? IntPtr.Zero : new WindowInteropHelper(window).Handle;
            if (hwnd != IntPtr.Zero)
            {
                var monitor = MonitorFromWindow(hwnd, MonitorDefaultToNearest);
                var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
                if (monitor != IntPtr.Zero && GetMonitorInfo(monitor, ref info))
                {
                    var area = info.WorkArea;
                    var pixels = new Rect(area.Left, area.Top, area.Right - area.Left, area.Bottom - area.Top);
                    var source = PresentationSource.FromVisual(window);
                    Matrix toDips = source?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
                    var topLeft = toDips.Transform(pixels.TopLeft);
                    var bottomRight = toDips.Transform(pixels.BottomRight);
                    return new Rect(topLeft, bottomRight);
                }
            }
        }
        catch (Exception)
        {
            // Se usa el área del monitor principal.
        }

        return SystemParameters.WorkArea;
    }

    /// <summary>
    /// Antes de mostrarse por primera vez, una ventana más alta que el área de trabajo queda con
    /// la altura del área y su borde superior dentro de ella.
    /// </summary>
    public static void ApplyInitialWorkAreaHeight(Window window)
    {
        if (window is null) return;
        var workArea = GetWorkAreaInDips(window);
        if (workArea.Width <= 0 || workArea.Height <= 0) return;

        window.MaxHeight = Math.Max(window.MinHeight, workArea.Height);
        if (!double.IsNaN(window.Height) && window.Height > workArea.Height)
            window.Height = workArea.Height;
        if (!double.IsNaN(window.Top) && window.Top < workArea.Top)
            window.Top = workArea.Top;
    }

    /// <summary>
    /// Lleva la ventana dentro del área de trabajo.
    /// <paramref name="expandToWorkAreaHeight"/> la estira a toda la altura del área;
    /// <paramref name="resize"/> (o <paramref name="preservePreferredSize"/> en false) la achica
    /// si no entra; con <paramref name="force"/> en false una ventana que ya se ve entera no se
    /// toca; fuera de pantalla se centra (en su dueño con <paramref name="centerOnOwner"/>).
    /// </summary>
    public static void EnsureVisible(
        Window window,
        bool expandToWorkAreaHeight = false,
        bool resize = false,
        bool force = true,
        bool preservePreferredSize = true,
        bool centerWhenOffscreen = true,
        bool centerOnOwner = false)
    {
        if (window is null || window.WindowState != WindowState.Normal) return;

        var workArea = GetWorkAreaInDips(window);
        if (workArea.Width <= 0 || workArea.Height <= 0) return;

        double width = Medida(window.ActualWidth, window.Width);
        double height = Medida(window.ActualHeight, window.Height);
        double left = double.IsNaN(window.Left) ? workArea.Left : window.Left;
        double top = double.IsNaN(window.Top) ? workArea.Top : window.Top;

        bool entera = width <= workArea.Width + Tolerancia
            && height <= workArea.Height + Tolerancia
            && left >= workArea.Left - Tolerancia
            && top >= workArea.Top - Tolerancia
            && left + width <= workArea.Right + Tolerancia
            && top + height <= workArea.Bottom + Tolerancia;
        if (!force && entera && !expandToWorkAreaHeight) return;

        if (expandToWorkAreaHeight)
        {
            height = workArea.Height;
            window.Height = height;
            top = workArea.Top;
        }
        else if (resize || !preservePreferredSize)
        {
            if (width > workArea.Width)
            {
                width = workArea.Width;
                window.Width = width;
            }
            if (height > workArea.Height)
            {
                height = workArea.Height;
                window.Height = height;
            }
        }

        bool fueraDePantalla = left + width <= workArea.Left || left >= workArea.Right
            || top + height <= workArea.Top || top >= workArea.Bottom;
        if (centerOnOwner && window.Owner is { } owner && owner.IsLoaded)
        {
            left = owner.Left + (Medida(owner.ActualWidth, owner.Width) - width) / 2;
            top = owner.Top + (Medida(owner.ActualHeight, owner.Height) - height) / 2;
        }
        else if (fueraDePantalla && centerWhenOffscreen)
        {
            left = workArea.Left + (workArea.Width - width) / 2;
            top = workArea.Top + (workArea.Height - height) / 2;
        }

        // Una ventana más grande que el área queda alineada arriba a la izquierda.
        left = Math.Max(workArea.Left, Math.Min(left, workArea.Right - width));
        top = Math.Max(workArea.Top, Math.Min(top, workArea.Bottom - height));
        if (double.IsNaN(window.Left) || Math.Abs(window.Left - left) > 0.5) window.Left = left;
        if (double.IsNaN(window.Top) || Math.Abs(window.Top - top) > 0.5) window.Top = top;
    }

    private static double Medida(double actual, double declarada)
        => actual > 0 ? actual : (!double.IsNaN(declarada) && declarada > 0 ? declarada : 0);
}
