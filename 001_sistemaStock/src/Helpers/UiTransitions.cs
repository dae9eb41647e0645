using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace sistemaStock.Helpers;

// Datos del equipo que deciden si conviene animar las transiciones.
internal readonly record struct UiTransitionHost(
    int RenderTier,        // 0 software · 1 renderizado parcial · 2 aceleración del equipo
    bool WindowsAnimations,
    bool RemoteSession,
    int Processors,
    long MemoryBytes);

internal static class UiTransitions
{
    internal static readonly TimeSpan ScreenDuration = TimeSpan.FromMilliseconds(180);
    internal static readonly TimeSpan WindowDuration = TimeSpan.FromMilliseconds(120);
    internal const double ScreenRise = 8;

    // Hace falta margen, no el equipo mínimo: la transición corre al abrir un informe, que es
    // cuando todo lo demás del sistema está trabajando y menos disponible.
    private const int MinProcessors = 4;
    /// <summary>
    /// 5 GiB, compared against the memory the GC reports as available to the process.
    /// </summary>
    private const long MinMemoryBytes = 5L * 1024 * 1024 * 1024;

    /// <summary>
    /// Frozen so a single instance can be shared by every animation.
    /// </summary>
    private static readonly IEasingFunction EaseOut = Freeze(new CubicEase { EasingMode = EasingMode.EaseOut });
    /// <summary>
    /// The weak table remembers transforms this class created without keeping elements alive, so
    /// later calls reuse them.
    /// </summary>
    private static readonly ConditionalWeakTable<UIElement, TranslateTransform> OwnRise = new();

    // Anima solo si se cumplen todas las condiciones.
    internal static bool ShouldAnimate(UiTransitionHost host) =>
        host.RenderTier >= 2
        && host.WindowsAnimations
        && !host.RemoteSession
        && host.Processors >= MinProcessors
        && host.MemoryBytes >= MinMemoryBytes;

    // El hardware se lee una sola vez.
    private static readonly Lazy<bool> IsTestProcess = new(() => AppLog.IsTestProcess);
    /// <summary>
    /// Processor count and available memory are read once per process; later changes are not seen.
    /// </summary>
    private static readonly Lazy<(int Processors, long Memory)> Hardware = new(() => (
        Environment.ProcessorCount,
        System.GC.GetGCMemoryInfo().TotalAvailableMemoryBytes));

    // En procesos de prueba nunca se anima.
    internal static bool ShouldAnimateNow()
    {
        if (IsTestProcess.Value) return false;
        var (processors, memory) = Hardware.Value;
        return ShouldAnimate(new UiTransitionHost(
            RenderCapability.Tier >> 16,
            SystemParameters.ClientAreaAnimation,
            SystemParameters.IsRemoteSession,
            processors,
            memory));
    }

    /// <summary>
    /// Not synchronized; Register is expected to be called from the UI thread.
    /// </summary>
    private static bool _registered;

    // Registra una sola vez la aparición animada del contenido de cada ventana al cargarse.
    internal static void Register()
    {
        if (_registered) return;
        _registered = true;

        EventManager.RegisterClassHandler(
            typeof(Window),
            FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) =>
            {
                // Windows whose content is not a UIElement, such as plain data, are not animated.
                if (sender is Window { Content: UIElement content })
                    Appear(content, WindowDuration, 0, animate: ShouldAnimateNow());
            }));
    }

    // Anima la entrada de cada contenido nuevo; un contenido nulo no se anima.
    internal static void AnimateContentChanges(ContentControl host)
    {
        // The decision is re-evaluated on every change, so turning off Windows animations or
        // entering a remote session takes effect immediately.
        AnimateContentChanges(host, ShouldAnimateNow);
    }

    // Variante con la decisión inyectable.
    internal static void AnimateContentChanges(ContentControl host, Func<bool> animate)
    {
        // AddValueChanged holds a reference to the host and is never removed; each call adds
        // another handler.
        DependencyPropertyDescriptor.FromProperty(ContentControl.ContentProperty, typeof(ContentControl))
            .AddValueChanged(host, (_, _) =>
            {
                if (host.Content is not null)
                    Appear(host, ScreenDuration, ScreenRise, animate());
            });
    }

    internal static void Appear(UIElement element, TimeSpan duration, double rise, bool animate)
    {
        if (!animate) return;

        element.BeginAnimation(
            UIElement.OpacityProperty,
            new DoubleAnimation(0, 1, duration) { EasingFunction = EaseOut, FillBehavior = FillBehavior.Stop });

        if (rise <= 0) return;

        // No se toca un transform que ya usa la app.
        if (!OwnRise.TryGetValue(element, out var ours))
        {
            // A transform set by the application is left untouched and only the fade runs.
            if (element.RenderTransform is { } current && current != Transform.Identity) return;
            ours = new TranslateTransform();
            element.RenderTransform = ours;
            OwnRise.Add(element, ours);
        }

        ours.BeginAnimation(
            TranslateTransform.YProperty,
            new DoubleAnimation(rise, 0, duration) { EasingFunction = EaseOut, FillBehavior = FillBehavior.Stop });
    }

    // Congelada para compartirla entre animaciones.
    private static IEasingFunction Freeze(CubicEase ease)
    {
        ease.Freeze();
        return ease;
    }
}
