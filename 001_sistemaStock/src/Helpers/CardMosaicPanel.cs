using System;
using System.Windows;
using System.Windows.Controls;
using WpfToolkit.Controls;

namespace sistemaStock.Helpers;

/// <summary>
/// Panel mosaico virtualizado para los cards de stock. Las columnas se derivan
/// del ancho del viewport contra el ancho deseado del card activo, así que
/// siempre llenan el ancho aunque se achique la ventana, y el virtualizado
/// sigue nativo (ItemSize por valor).
/// </summary>
public sealed class CardMosaicPanel : VirtualizingWrapPanel
{
    public static readonly DependencyProperty CardWidthProperty = DependencyProperty.Register(
        nameof(CardWidth), typeof(double), typeof(CardMosaicPanel), new PropertyMetadata(440d));

    /// <summary>Ancho actual del card (en DIPs).</summary>
    public double CardWidth {
        get => (double)GetValue(CardWidthProperty);
        private set => SetValue(CardWidthProperty, value);
    }

    /// <summary>Columnas calculadas (minimo 1).</summary>
    public int Columns { get; private set; } = 1;

    public CardMosaicPanel() {
        Orientation = Orientation.Horizontal;
        SpacingMode = SpacingMode.None;
        ItemAlignment = ItemAlignment.Start;
        StretchItems = false;
    }

    protected override Size MeasureOverride(Size availableSize) {
        var host = CardGridHost.Ancestor<CardGridHost>(this);
        var width = availableSize.Width;
        if (double.IsFinite(width) && width > 0) {
            double desired = host?.StockLayout == true ? 400
                : host?.FindColumn(host.ActionsKey) is not null ? 480 : 340;
            // Columns is the floor of width over the desired card width, never below 1; e.g. 1300
            // DIPs at 400 gives 3 columns, and 300 DIPs at 400 still gives 1.
            Columns = Math.Max(1, (int)Math.Floor(width / desired));
            // Each cell takes an even share of the width so the columns fill it, e.g. floor(1300 /
            // 3) = 433.
            var cell = Math.Floor(width / Columns);
            // Changes under half a DIP are ignored, so rounding noise does not set the property
            // again and trigger another layout pass.
            if (Math.Abs(CardWidth - cell) > 0.5) CardWidth = cell;
        }
        // ItemSize is always set, even for an infinite or zero width, so virtualization keeps a
        // fixed cell size using the last known card width.
        ItemSize = new Size(CardWidth, host?.CardHeight ?? 240d);
        return base.MeasureOverride(availableSize);
    }
}
