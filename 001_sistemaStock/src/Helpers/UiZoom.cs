using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shell;
using Point = System.Windows.Point;

namespace sistemaStock.Helpers;

/// <summary>
/// Global interface text size. The chosen size is applied as a shared, app-level
/// <see cref="ScaleTransform"/> resource (<see cref="ResourceKey"/>) that each window's content,
/// and every context menu and tooltip, uses as its LayoutTransform. Windows get their size limits
/// scaled once, and a custom <see cref="WindowChrome"/> caption is scaled to match.
/// </summary>
public static partial class UiZoom
{
    public const string ResourceKey = "UiZoomTransform";
    public const string DefaultKey = "Normal";

    public sealed record TextSize(string Key, string Label, double Scale);

    public static readonly TextSize[] Sizes =
    {
        new("Pequeno", "Pequeño", 0.9),
        new("Normal", "Normal", 1.0),
        new("Grande", "Grande", 1.15),
    };

    /// <summary>
    /// When set to true on a window, the zoom is applied as soon as its source is initialized.
    /// </summary>
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached(
            "Enabled",
            typeof(bool),
            typeof(UiZoom),
            new PropertyMetadata(false, static (target, args) =>
            {
                // Setting the property back to false leaves an earlier subscription in place, and
                // each true value adds another one. Repeated runs are harmless because Apply
                // scales a window's size only once.
                if (target is Window window && (bool)args.NewValue)
                    window.SourceInitialized += (_, _) => Apply(window);
            }));

    public static bool GetEnabled(DependencyObject target) => (bool)target.GetValue(EnabledProperty);
    public static void SetEnabled(DependencyObject target, bool value) => target.SetValue(EnabledProperty, value);

    // Each window gets its size scaled only once, no matter how many times Apply runs.
    private static readonly DependencyProperty SizedScaleProperty =
        DependencyProperty.RegisterAttached("SizedScale", typeof(double), typeof(UiZoom), new PropertyMetadata(0.0));

    /// <summary>
    /// Marks elements that were given the resource reference. The flag is checked instead of the
    /// LayoutTransform value, because the shared resource instance is replaced whenever the size
    /// changes.
    /// </summary>
    private static readonly DependencyProperty ZoomedProperty =
        DependencyProperty.RegisterAttached("Zoomed", typeof(bool), typeof(UiZoom), new PropertyMetadata(false));

    /// <summary>
    /// NaN means the caption height has not been captured yet. Keeping the first height means every
    /// change is computed from it: a base of 32 becomes 36.8 at Grande, then 28.8 at Pequeno, not
    /// 33.12.
    /// </summary>
    private static readonly DependencyProperty BaseCaptionHeightProperty =
        DependencyProperty.RegisterAttached(
            "BaseCaptionHeight",
            typeof(double),
            typeof(UiZoom),
            new PropertyMetadata(double.NaN));

    private static double? _current;
    private static bool _registered;

    /// <summary>
    /// The saved size is read on first use only. After that, ChangeTo overwrites it.
    /// </summary>
    public static double Current => _current ??= ReadSaved();

    /// <summary>Maps a stored key to a known size key, ignoring case and surrounding spaces;
    /// anything unrecognized becomes <see cref="DefaultKey"/>.</summary>
    public static string NormalizeKey(string key) =>
        Sizes.FirstOrDefault(s => string.Equals(s.Key, key?.Trim(), StringComparison.OrdinalIgnoreCase))?.Key ?? DefaultKey;

    /// <summary>Scale for a stored size-key. Same fallback as <see cref="NormalizeKey"/>: an
    /// unrecognized value is Normal.</summary>
    public static double ScaleFor(string key) =>
        Sizes.First(s => s.Key == NormalizeKey(key)).Scale;

    /// <summary>
    /// Installs the class handlers everything else hangs off: Loaded for windows, Opened for
    /// context menus and tooltips. Runs only once.
    /// </summary>
    public static void Register()
    {
        if (_registered)
            return;

        _registered = true;
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) => Apply((Window)sender)));

        EventManager.RegisterClassHandler(typeof(ContextMenu), ContextMenu.OpenedEvent,
            new RoutedEventHandler((sender, _) => ApplyToPopup((FrameworkElement)sender)));
        EventManager.RegisterClassHandler(typeof(ToolTip), ToolTip.OpenedEvent,
            new RoutedEventHandler((sender, _) => ApplyToPopup((FrameworkElement)sender)));
    }

    /// <summary>
    /// Gives a popup's root the zoom transform, unless it already has it or the size is Normal.
    /// </summary>
    public static void ApplyToPopup(FrameworkElement popupRoot)
    {
        // A popup that is already zoomed keeps its resource reference, so later changes, including
        // back to Normal, still reach it.
        if (HasZoomTransform(popupRoot) || IsNormal(Current))
            return;

        EnsureResource(Current);
        popupRoot.SetResourceReference(
            FrameworkElement.LayoutTransformProperty, ResourceKey);
        popupRoot.SetValue(ZoomedProperty, true);
    }

    public static void Apply(Window window)
    {
        var scale = Current;

        // Nothing to do at Normal size for a window that was never zoomed.
        if (IsNormal(scale) &&
            window.ReadLocalValue(SizedScaleProperty) == DependencyProperty.UnsetValue &&
            !HasZoomTransform(window))
        {
            return;
        }

        // Back at Normal, this path runs only for windows that were zoomed before. The resource
        // becomes Identity, so their content returns to its natural size.
        EnsureResource(scale);
        AttachContent(window);
        UpdateCaption(window, scale);

        if (window.ReadLocalValue(SizedScaleProperty) != DependencyProperty.UnsetValue)
            return; // Size already scaled; must not compound
        window.SetValue(SizedScaleProperty, scale);

        // Sizes use the scale at first application and are never rescaled by ChangeTo. For
        // example, a Width of 800 at Grande becomes 920.
        ScaleSize(window, scale);

        // A window that is already loaded, shown or has a handle may now reach past the
        // work area, so it is brought back into view.
        if (window.IsLoaded || window.IsVisible || HasHandle(window))
            WindowWorkAreaHelper.EnsureVisible(window, false);
    }

    public static void ChangeTo(string key)
    {
        var scale = ScaleFor(key);
        // Set before the resource, so Current already reports the new scale to any handler that
        // runs next.
        _current = scale;
        EnsureResource(scale);

        var app = CurrentApp();
        if (app == null)
            return;

        // ToArray first: iterate over a snapshot of the open windows.
        foreach (var window in app.Windows.OfType<Window>().ToArray())
        {
            // Windows zoomed earlier are still visited at Normal, so their caption goes back to
            // its base height.
            if (IsNormal(scale) && !HasZoomTransform(window))
                continue;

            AttachContent(window);
            UpdateCaption(window, scale);
        }
    }

    internal static void ScaleSize(Window window, double scale)
    {
        if (IsNormal(scale))
            return;

        // When SizeToContent drives a dimension, the layout transform already enlarges the
        // content, so scaling that dimension too would count the zoom twice.
        var widthToContent = window.SizeToContent is SizeToContent.Width or SizeToContent.WidthAndHeight;
        var heightToContent = window.SizeToContent is SizeToContent.Height or SizeToContent.WidthAndHeight;

        if (!widthToContent && IsFinite(window.Width))
            window.Width *= scale;

        if (!heightToContent && IsFinite(window.Height))
            window.Height *= scale;

        // The defaults stay untouched: MinWidth/MinHeight of 0 and infinite MaxWidth/MaxHeight.
        if (window.MinWidth > 0)
            window.MinWidth *= scale;
        if (window.MinHeight > 0)
            window.MinHeight *= scale;

        if (IsFinite(window.MaxWidth))
            window.MaxWidth *= scale;
        if (IsFinite(window.MaxHeight))
            window.MaxHeight *= scale;
    }

    /// <summary>
    /// Gives the window's content root the zoom transform as a resource reference, so later
    /// size changes reach it without touching the window again.
    /// </summary>
    private static void AttachContent(Window window)
    {
        if (window.Content is FrameworkElement content && !HasZoomTransform(content))
        {
            content.SetResourceReference(FrameworkElement.LayoutTransformProperty, ResourceKey);
            content.SetValue(ZoomedProperty, true);
        }
    }

    /// <summary>
    /// Scales the caption height of a window with custom chrome from its original height.
    /// Windows using the frame template are left alone.
    /// </summary>
    private static void UpdateCaption(Window window, double scale)
    {
        var chrome = WindowChrome.GetWindowChrome(window);
        if (chrome == null || UsesFrameTemplate(window))
            return;

        var baseHeight = (double)window.GetValue(BaseCaptionHeightProperty);
        if (double.IsNaN(baseHeight))
        {
            baseHeight = chrome.CaptionHeight;
            window.SetValue(BaseCaptionHeightProperty, baseHeight);
        }

        var target = baseHeight * scale;
        // Skipping a height that already matches avoids cloning and replacing the chrome for no
        // change.
        if (Math.Abs(chrome.CaptionHeight - target) < 0.01)
            return;

        // A frozen instance can't be changed, so a clone takes its place.
        if (chrome.IsFrozen)
        {
            chrome = (WindowChrome)chrome.Clone();
            WindowChrome.SetWindowChrome(window, chrome);
        }

        chrome.CaptionHeight = target;
    }

    private static void EnsureResource(double scale)
    {
        var app = CurrentApp();
        if (app == null)
            return;

        // Normal uses Identity. Freezing makes one instance shareable by every window and popup
        // that references it.
        var transform = IsNormal(scale)
            ? Transform.Identity
            : (Transform)new ScaleTransform(scale, scale);

        if (transform.CanFreeze)
            transform.Freeze();

        // Transform.Value compares matrices. An equal transform is not stored again, so resource
        // references are not refreshed needlessly.
        if (app.Resources[ResourceKey] is Transform existing && existing.Value == transform.Value)
            return;

        app.Resources[ResourceKey] = transform;
    }

    private static bool HasZoomTransform(Window window) =>
        window.Content is FrameworkElement content && HasZoomTransform(content);

    /// <summary>The window already has its Win32 handle (SourceInitialized ran).</summary>
    private static bool HasHandle(Window window) =>
        new System.Windows.Interop.WindowInteropHelper(window).Handle != IntPtr.Zero;

    private static bool HasZoomTransform(FrameworkElement content) => (bool)content.GetValue(ZoomedProperty);

    /// <summary>
    /// True when the window's template is the application's shared frame template.
    /// </summary>
    private static bool UsesFrameTemplate(Window window) =>
        window.Template is { } template &&
        template == CurrentApp()?.TryFindResource("PriratoWindowFrameTemplate");

    private static Application CurrentApp()
    {
        var app = Application.Current;
        // Null off the UI thread, since application resources and windows belong to its
        // dispatcher. Callers then skip their work.
        return app == null || !app.Dispatcher.CheckAccess() ? null : app;
    }

    private static bool IsNormal(double scale) => Math.Abs(scale - DefaultScale) < 0.001;
    private const double DefaultScale = 1.0;

    private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    private static double ReadSaved()
    {
        try
        {
            // Any failure reading the setting falls back to 1.0.
            return ScaleFor(Settings.Default.TamanoTexto);
        }
        catch
        {
            return DefaultScale;
        }
    }
}
