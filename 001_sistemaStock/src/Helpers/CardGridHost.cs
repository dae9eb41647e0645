/*
 * Hosts a DataGrid that can switch between its normal table layout and a card mosaic. It adds a
 * toolbar with view toggles, a card sort menu and a status line, plus an overlay for the empty and
 * no-results states. Entering card mode captures the grid's local values and bindings for a fixed
 * set of properties, along with its group styles, then replaces the row template, items panel and
 * grouping; leaving card mode puts the captured values back. The chosen mode is kept per user and
 * grid key in a static cache and in the database as a small JSON payload: it is applied from the
 * cache when the Table is assigned, read from the database on Loaded, and written on each user
 * toggle. Generation and interaction counters let a slow database read be dropped when the host
 * was unloaded or the view changed meanwhile. Without a Table, ItemsSource and ItemTemplate feed a
 * plain wrap-panel ItemsControl instead.
 */
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows.Data;

namespace sistemaStock.Helpers;

/// <summary>Envuelve un DataGrid con Tabla/Cards sin alterar su comportamiento en modo Tabla.</summary>
[ContentProperty(nameof(Table))]
public sealed class CardGridHost : Grid
{
    /// <summary>
    /// Mode toggles. UpdateToolbar resets their checked state and brushes after every mode request,
    /// including refused ones, so a click never leaves a toggle out of step with _cards.
    /// </summary>
    private readonly ToggleButton _tableButton, _cardsButton;
    private readonly Button _sortButton;
    /// <summary>
    /// Status line: empty in table mode, and in card mode shows the current sort or Hint. It also
    /// receives the error texts from SetCards and SortAsync, and is a polite live region so screen
    /// readers announce changes.
    /// </summary>
    private readonly TextBlock _status;
    /// <summary>
    /// Overlay stacked over row 1; its icon is handed to EmptyOverlay so measurement can hide it
    /// when space is short.
    /// </summary>
    private readonly Border _emptyOverlay;
    private readonly PackIcon _emptyIcon;
    private readonly TextBlock _emptyTitle, _emptyText;
    private readonly Button _emptyAction, _emptySecondaryAction;
    private readonly StackPanel _emptyContent;
    /// <summary>
    /// Local value or binding of each property that card mode overwrites, captured just before the
    /// change. DependencyProperty.UnsetValue marks a property that had no local value, so leaving
    /// card mode clears it instead of setting it.
    /// </summary>
    private readonly Dictionary<DependencyProperty, object?> _tableValues = new();
    /// <summary>
    /// Group styles the table had before entering card mode; they are restored and this list
    /// emptied on the way back.
    /// </summary>
    private readonly List<GroupStyle> _tableGroups = new();
    private CardGridEmptyState _emptyState = CardGridEmptyState.None;
    private DataGrid? _table;
    /// <summary>
    /// _preferenceGeneration rises on every database restore and on Unloaded; _interactionVersion
    /// rises on every accepted mode switch. RestorePreference captures both before its await and
    /// discards its result if either moved.
    /// </summary>
    private int _preferenceGeneration, _interactionVersion;
    private bool _cards;
    /// <summary>
    /// Tail of the chain of preference writes. Each new save awaits it first, so writes reach the
    /// database in the order the modes were chosen.
    /// </summary>
    private Task _saveTask = Task.CompletedTask;
    public string TitleKey { get; set; } = "";
    public string FeaturedKeys { get; set; } = "";
    public string SummaryKeys { get; set; } = "";
    public string DetailKeys { get; set; } = "";
    /// <summary>
    /// Default has the same shape as the "header:" + Header fallback in GetColumnKey, so a column
    /// headed Img with no layout key or binding path resolves to this key.
    /// </summary>
    public string ImageKey { get; set; } = "header:Img";
    public string SelectionKey { get; set; } = "header:Sel";
    public string SelectionMember { get; set; } = "";
    public string ActionsKey { get; set; } = "header:Acciones";
    public string ParentMember { get; set; } = "";
    public PackIconKind IconKind { get; set; } = PackIconKind.PackageVariantClosed;
    public string Hint { get; set; } = "";
    public string DetailsTitle { get; set; } = "Ficha del registro";
    public string DetailsButtonText { get; set; } = "Ver detalles";
    public bool ShowDetailsButton { get; set; } = true;
    public bool SingleFeaturedPrice { get; set; }
    public bool StockLayout { get; set; }
    public double CardHeight { get; set; } = 200;
    public string EmptyTitle { get; set; } = "";
    public string EmptyText { get; set; } = "";
    public string EmptyActionText { get; set; } = "";
    public string EmptySecondaryActionText { get; set; } = "";
    public string NoResultsTitle { get; set; } = "Ningún resultado con estos filtros";
    public string NoResultsText { get; set; } = "Probá con otra búsqueda o limpiá los filtros.";
    public string NoResultsActionText { get; set; } = "Limpiar filtros";
    public event RoutedEventHandler? EmptyActionClick;
    // La acción del estado vacío también puede ser un comando enlazado (NotasControl).
    public static readonly DependencyProperty EmptyCommandProperty = DependencyProperty.Register(
        nameof(EmptyCommand), typeof(ICommand), typeof(CardGridHost));
    /// <summary>
    /// Run by the primary empty-state button only outside the NoResults state, after
    /// EmptyActionClick, and only when CanExecute(null) returns true.
    /// </summary>
    public ICommand? EmptyCommand { get => (ICommand?)GetValue(EmptyCommandProperty); set => SetValue(EmptyCommandProperty, value); }
    public event RoutedEventHandler? EmptySecondaryActionClick;
    /// <summary>
    /// Raised instead of EmptyActionClick when the overlay is showing NoResults.
    /// </summary>
    public event RoutedEventHandler? NoResultsActionClick;

    /// <summary>Estado vacío actualmente renderizado por este listado.</summary>
    public CardGridEmptyState EmptyState => _emptyState;

    /// <summary>Regla compartida para decidir el estado vacío de cualquier listado.</summary>
    internal static CardGridEmptyState ResolveEmptyState(bool hasItems, bool filtersActive)
    {
        // Items always win: hasItems true gives None whatever the filters. Otherwise (false, true)
        // gives NoResults and (false, false) gives NoData.
        if (hasItems) return CardGridEmptyState.None;
        return filtersActive ? CardGridEmptyState.NoResults : CardGridEmptyState.NoData;
    }

    /// <summary>Muestra o oculta la capa vacía sin reemplazar ItemsSource ni la columna de acciones.</summary>
    public void SetEmptyState(CardGridEmptyState state)
    {
        // A blank EmptyTitle turns the overlay off for every state, so a listing that never sets
        // EmptyTitle shows neither NoData nor NoResults.
        _emptyState = string.IsNullOrWhiteSpace(EmptyTitle) ? CardGridEmptyState.None : state;
        if (_emptyState == CardGridEmptyState.None)
        {
            _emptyOverlay.Visibility = Visibility.Collapsed;
            return;
        }

        bool noData = _emptyState == CardGridEmptyState.NoData;
        // NoData uses EmptyIconKind when set and falls back to IconKind; NoResults always shows
        // the magnifier icon.
        _emptyIcon.Kind = noData ? EmptyIconKind ?? IconKind : PackIconKind.Magnify;
        _emptyTitle.Text = noData ? EmptyTitle : NoResultsTitle;
        _emptyText.Text = noData ? EmptyText : NoResultsText;
        // Collapse the body text when the chosen text is blank, so it leaves no empty gap under
        // the title.
        _emptyText.Visibility = string.IsNullOrWhiteSpace(_emptyText.Text) ? Visibility.Collapsed : Visibility.Visible;

        string actionText = noData ? EmptyActionText : NoResultsActionText;
        _emptyAction.Content = actionText;
        // Set by resource reference rather than directly, so a theme change restyles the button;
        // NoData gets the emphasis style and NoResults the outlined one.
        _emptyAction.SetResourceReference(StyleProperty, noData
            ? "AppEmphasisActionButtonStyle"
            : "PriratoOutlinedButtonStyle");
        _emptyAction.Visibility = string.IsNullOrWhiteSpace(actionText) ? Visibility.Collapsed : Visibility.Visible;

        _emptySecondaryAction.Content = EmptySecondaryActionText;
        // The secondary action appears only for NoData, and only when it has text.
        _emptySecondaryAction.Visibility = noData && !string.IsNullOrWhiteSpace(EmptySecondaryActionText)
            ? Visibility.Visible
            : Visibility.Collapsed;

        _emptyOverlay.Visibility = Visibility.Visible;
        // Forces EmptyOverlay.MeasureOverride to run again with the new texts, which can change
        // whether the icon still fits.
        _emptyOverlay.InvalidateMeasure();
    }

    public CardGridHost()
    {
        // Transparent itself, but still a hit-testable element.
        Background = Brushes.Transparent;
        // Row 0 sizes to the toolbar; row 1 takes the remaining space and holds the table, the
        // fallback ItemsControl and the overlay.
        RowDefinitions.Add(new() { Height = GridLength.Auto });
        RowDefinitions.Add(new());
        var tools = new DockPanel { Margin = new(6, 6, 6, 4), LastChildFill = true, Background = Brushes.Transparent };
        var modes = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        DockPanel.SetDock(modes, Dock.Right);
        _tableButton = CreateModeButton(PackIconKind.Table, "Ver como tabla");
        _cardsButton = CreateModeButton(PackIconKind.ViewGridOutline, "Ver como tarjetas");
        // Toggle clicks go through SetCards with persistence on, so a successful switch made by
        // the user is saved.
        _tableButton.Click += (_, _) => SetCards(false);
        _cardsButton.Click += (_, _) => SetCards(true);
        modes.Children.Add(_tableButton); modes.Children.Add(_cardsButton);
        tools.Children.Add(modes);
        _sortButton = new()
        {
            Content = "Ordenar",
            Height = 30, MinHeight = 0, Padding = new(10, 3, 10, 3), Margin = new(0, 0, 8, 0),
            Visibility = Visibility.Collapsed
        };
        _sortButton.SetResourceReference(FrameworkElement.StyleProperty, "PriratoOutlinedButtonStyle");
        _sortButton.SetResourceReference(ContentControl.ContentTemplateProperty, "PriratoButtonIconContentTemplate");
        AutomationProperties.SetName(_sortButton, "Ordenar las tarjetas");
        _sortButton.Click += OpenSortMenu;
        DockPanel.SetDock(_sortButton, Dock.Left);
        tools.Children.Add(_sortButton);
        _status = new() { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, FontSize = 12.825, FontWeight = FontWeights.Medium };
        _status.SetResourceReference(TextBlock.ForegroundProperty, "AppMutedTextBrush");
        AutomationProperties.SetLiveSetting(_status, AutomationLiveSetting.Polite);
        tools.Children.Add(_status); Children.Add(tools);

        _emptyIcon = new()
        {
            Width = 56,
            Height = 56,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        _emptyIcon.SetResourceReference(Control.ForegroundProperty, "AppMutedTextBrush");
        _emptyTitle = new()
        {
            Margin = new(0, 12, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        _emptyTitle.SetResourceReference(FrameworkElement.StyleProperty, "ModernTitle");
        _emptyTitle.FontSize = 17.1;
        AutomationProperties.SetLiveSetting(_emptyTitle, AutomationLiveSetting.Polite);
        _emptyText = new()
        {
            Margin = new(0, 6, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        _emptyText.SetResourceReference(FrameworkElement.StyleProperty, "ModernHelp");
        _emptyAction = new()
        {
            MinWidth = 180,
            MinHeight = 44,
            Padding = new(18, 8, 18, 8),
            Margin = new(0, 16, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            FontWeight = FontWeights.Bold
        };
        // The handler is chosen from the state at click time. NoResults raises
        // NoResultsActionClick; any other state raises EmptyActionClick and then tries
        // EmptyCommand.
        _emptyAction.Click += (_, e) =>
        {
            var handler = _emptyState == CardGridEmptyState.NoResults
                ? NoResultsActionClick
                : EmptyActionClick;
            handler?.Invoke(this, e);
            if (_emptyState != CardGridEmptyState.NoResults && EmptyCommand?.CanExecute(null) == true)
                EmptyCommand.Execute(null);
        };
        _emptySecondaryAction = new()
        {
            MinWidth = 180,
            Margin = new(0, 8, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        _emptySecondaryAction.SetResourceReference(FrameworkElement.StyleProperty, "PriratoOutlinedButtonStyle");
        _emptySecondaryAction.Click += (_, e) => EmptySecondaryActionClick?.Invoke(this, e);
        _emptyContent = new()
        {
            MaxWidth = 460,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        _emptyContent.Children.Add(_emptyIcon);
        _emptyContent.Children.Add(_emptyTitle);
        _emptyContent.Children.Add(_emptyText);
        _emptyContent.Children.Add(_emptyAction);
        _emptyContent.Children.Add(_emptySecondaryAction);
        // Scrolls vertically when the content is still taller than the available space even after
        // the icon is hidden; horizontal scrolling is disabled so text wraps.
        var scroller = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false,
            Content = _emptyContent
        };
        // EmptyOverlay receives the icon so it can collapse it when the full content does not fit.
        _emptyOverlay = new EmptyOverlay(_emptyIcon)
        {
            Name = "EmptyStateOverlay",
            Padding = new(16),
            Visibility = Visibility.Collapsed,
            Child = scroller
        };
        _emptyOverlay.SetResourceReference(Border.BackgroundProperty, "InicioCardBrush");
        SetRow(_emptyOverlay, 1);
        // Z index 1 keeps the overlay above the table or ItemsControl that share row 1, without
        // removing them or touching their ItemsSource.
        Panel.SetZIndex(_emptyOverlay, 1);
        Children.Add(_emptyOverlay);
        // Unloaded bumps the generation so a RestorePreference still awaiting the database
        // discards its result. Loaded starts a new read each time the host loads, and
        // UpdateToolbar sets the initial table-mode toggle state.
        Loaded += RestorePreference; Unloaded += (_, _) => _preferenceGeneration++; UpdateToolbar();
    }

    /// <summary>
    /// A change of ItemsSource creates the fallback ItemsControl on first use and forwards the new
    /// value to it; the value never reaches the Table.
    /// </summary>
    public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
        nameof(ItemsSource), typeof(System.Collections.IEnumerable), typeof(CardGridHost),
        new PropertyMetadata(null, (d, e) => ((CardGridHost)d).EnsureItems().ItemsSource = (System.Collections.IEnumerable?)e.NewValue));

    /// <summary>
    /// Sin tabla, el listado es solo de tarjetas: cada registro de ItemsSource con ItemTemplate, en
    /// el mismo mosaico que el modo tarjetas.
    /// </summary>
    public System.Collections.IEnumerable? ItemsSource
    {
        get => (System.Collections.IEnumerable?)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public DataTemplate? ItemTemplate
    {
        get => _items?.ItemTemplate;
        set => EnsureItems().ItemTemplate = value;
    }

    private ItemsControl? _items;

    /// <summary>
    /// Creates the wrap-panel ItemsControl in row 1 on first call and returns the same instance
    /// afterwards, so ItemsSource and ItemTemplate can be set in either order.
    /// </summary>
    private ItemsControl EnsureItems()
    {
        if (_items != null) return _items;
        _items = new ItemsControl
        {
            ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel))),
            Focusable = false
        };
        SetRow(_items, 1);
        Children.Add(_items);
        return _items;
    }

    public DataGrid? Table
    {
        get => _table;
        // Removes any previous table from the children and adds the new one to row 1. It then
        // hooks card keyboard navigation and applies a cached view preference at once, so the
        // first render can already be in card mode.
        set
        {
            if (_table != null) Children.Remove(_table);
            _table = value;
            if (value == null) return;
            SetRow(value, 1); Children.Add(value);
            value.PreviewKeyDown += CardKeyDown;
            TryApplyCachedPreference();
        }
    }

    // ¿Está activo el modo mosaico?
    public bool IsCards => _cards;

    /// <summary>
    /// Called before a mode switch or a sort, after pending edits are committed. Returning false
    /// cancels the operation, while a null delegate or true lets it proceed.
    /// </summary>
    public System.Func<bool>? PrepareChange { get; set; }
    // El consumidor reordena la consulta en lugar de ordenar la vista local.
    public System.Func<DataGridColumn, ListSortDirection, Task>? QuerySortAsync { get; set; }
    public DataTemplate? ExtraTemplate { get; set; }
    public DataTemplate? ActionsTemplate { get; set; }
    public bool AllowTableEditing { get; set; }
    public bool OpenDetailsOnClick { get; set; }
    public Func<object, Task>? ShowDetailsAsync { get; set; }

    /// <summary>
    /// Key for the static cache shared by every host: the user id in invariant digits, a colon,
    /// then the full key. For example, user 7 with "CardView:Stock" gives "7:CardView:Stock".
    /// </summary>
    private static string ClavePreferenciaVista(int userId, string fullKey) =>
        userId.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + fullKey;

    // Caché estática (usuario+grilla → preferencia Tabla/mosaico).
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool>
        _vistaPreferenciaCache = new(System.StringComparer.Ordinal);

    /// <summary>
    /// When null, the NoData icon falls back to IconKind.
    /// </summary>
    public System.Nullable<PackIconKind> EmptyIconKind { get; set; }

    // Devuelve false si la edición pendiente no pudo confirmarse: no se cambia de vista.
    public bool SetCards(bool cards, bool persist = true)
    {
        // Without a table there is nothing to switch, so the call reports false.
        if (_table == null) return false;
        // Requesting the current mode succeeds and only refreshes the toggles, so repeated clicks
        // on the active toggle neither re-save nor re-template.
        if (_cards == cards) { UpdateToolbar(); return true; }
        // Commit the cell first, then the row. If either commit fails or PrepareChange returns
        // false, the switch is refused, the toggles are reset through UpdateToolbar, and a message
        // is left in the status line.
        if (!_table.CommitEdit(DataGridEditingUnit.Cell, true)
            || !_table.CommitEdit(DataGridEditingUnit.Row, true)
            || PrepareChange?.Invoke() == false)
        { UpdateToolbar(); _status.Text = "Revisá la edición pendiente antes de cambiar de vista."; return false; }
        // Any accepted switch, whether from the user or from code, makes a pending
        // RestorePreference drop its database result.
        _interactionVersion++;
        _cards = cards;
        if (cards)
        {
            // Capture each property before overwriting it; Remember keeps a binding when there is
            // one, and otherwise the local value.
            Remember(DataGrid.RowStyleProperty); Remember(DataGrid.RowHeightProperty);
            Remember(DataGrid.HeadersVisibilityProperty); Remember(DataGrid.GridLinesVisibilityProperty);
            Remember(ScrollViewer.HorizontalScrollBarVisibilityProperty);
            Remember(VirtualizingPanel.ScrollUnitProperty);
            Remember(FrameworkElement.VerticalAlignmentProperty);
            Remember(ItemsControl.ItemsPanelProperty);
            Remember(ScrollViewer.CanContentScrollProperty);
            Remember(VirtualizingPanel.IsVirtualizingProperty);
            Remember(VirtualizingPanel.IsVirtualizingWhenGroupingProperty);
            // The card row style is based on the table's own row style or, failing that, the
            // implicit DataGridRow style, so their setters still apply beneath the card setters.
            var baseStyle = _table.RowStyle ?? _table.TryFindResource(typeof(DataGridRow)) as Style;
            var style = new Style(typeof(DataGridRow), baseStyle);
            // El selector debe quedar dentro del Grid para que IsSelected llegue al artículo.
            var visualTree = new FrameworkElementFactory(typeof(Grid));
            visualTree.SetValue(Panel.BackgroundProperty, Brushes.Transparent);
            // Replace the row template with a transparent, hit-testable Grid holding the card
            // presenter, in place of the table's cells and row header.
            visualTree.AppendChild(new FrameworkElementFactory(typeof(DataGridCardPresenter)));
            style.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(typeof(DataGridRow)) { VisualTree = visualTree }));
            // Fixed height, zero minimum height and no margin give every card row the same
            // CardHeight box, 200 by default.
            style.Setters.Add(new Setter(HeightProperty, CardHeight));
            // El ancho de cada tarjeta lo fija el mosaico, no las columnas de la vista tabular.
            style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
            // Card width comes from the CardWidth of the nearest CardMosaicPanel ancestor, so the
            // panel decides how wide the cards are.
            style.Setters.Add(new Setter(WidthProperty,
                new Binding(nameof(CardMosaicPanel.CardWidth)) { RelativeSource = new(RelativeSourceMode.FindAncestor, typeof(CardMosaicPanel), 1) }));
            style.Setters.Add(new Setter(MinHeightProperty, 0d));
            style.Setters.Add(new Setter(MarginProperty, new Thickness()));
            _table.SetValue(DataGrid.RowStyleProperty, style);
            _table.SetValue(DataGrid.RowHeightProperty, CardHeight);
            _table.SetValue(DataGrid.HeadersVisibilityProperty, DataGridHeadersVisibility.None);
            _table.SetValue(DataGrid.GridLinesVisibilityProperty, DataGridGridLinesVisibility.None);
            _table.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
            _table.SetValue(VirtualizingPanel.ScrollUnitProperty, ScrollUnit.Item);
            _table.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Stretch);
            // El mosaico define su alto real; se evita reservar alto infinito antes del último layout.
            var hostRow = RowDefinitions[1];
            // Cap row 1 at the table's MaxHeight plus its vertical margins; for example, MaxHeight
            // 600 with margins of 8 and 8 gives 616. An infinite MaxHeight leaves the row
            // unbounded.
            hostRow.MaxHeight = _table.MaxHeight + _table.Margin.Top + _table.Margin.Bottom;
            // Item-based scrolling and virtualization, including while grouped, so containers are
            // created only for realized cards.
            _table.SetValue(ScrollViewer.CanContentScrollProperty, true);
            _table.SetValue(VirtualizingPanel.IsVirtualizingProperty, true);
            _table.SetValue(VirtualizingPanel.IsVirtualizingWhenGroupingProperty, true);
            // The mosaic panel replaces the row panel; its CardWidth feeds the row Width binding
            // and its Columns sets the arrow-key step in CardKeyDown.
            _table.SetValue(ItemsControl.ItemsPanelProperty, new ItemsPanelTemplate(new FrameworkElementFactory(typeof(CardMosaicPanel))));
            // Move the existing group styles aside and use the collapsible card group header
            // instead.
            _tableGroups.AddRange(_table.GroupStyle);
            _table.GroupStyle.Clear();
            _table.GroupStyle.Add(CreateCardGroupStyle());
        }
        else
        {
            // Leaving card mode removes the height cap by making row 1 unbounded again.
            RowDefinitions[1].MaxHeight = double.PositiveInfinity;
            // Put each captured value back the way it was: an unset value becomes ClearValue, a
            // binding is reapplied with SetBinding, and anything else with SetValue.
            foreach (KeyValuePair<DependencyProperty, object?> value in _tableValues)
            {
                if (value.Value == DependencyProperty.UnsetValue) _table.ClearValue(value.Key);
                else if (value.Value is BindingBase binding) _table.SetBinding(value.Key, binding);
                else _table.SetValue(value.Key, value.Value);
            }
            // Empty the captures so the next entry into card mode records fresh values.
            _tableValues.Clear();
            _table.GroupStyle.Clear();
            foreach (var group in _tableGroups) _table.GroupStyle.Add(group);
            _tableGroups.Clear();
        }
        // The toolbar is refreshed after the state change. Only calls with persist true save, so
        // restores from the cache or database and EditInTable do not write back.
        UpdateToolbar(); if (persist) SavePreference(cards); return true;
    }

    private void Remember(DependencyProperty property)
    {
        // Reads the local layer only. Values that come from styles or inheritance are not
        // captured, so after the restore they apply again once the local value is cleared.
        _tableValues[property] = BindingOperations.GetBindingBase(_table!, property) ?? _table!.ReadLocalValue(property);
    }

    // Encabezado de grupo plegable para el modo tarjetas.
    private static GroupStyle CreateCardGroupStyle()
    {
        // Builds a group header: a ToggleButton named PART_Header, checked by default, placed
        // above an ItemsPresenter named CardGroupItems. Its content shows a chevron, the group
        // Name and its ItemCount.
        var panel = new FrameworkElementFactory(typeof(StackPanel));
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        var chevron = new FrameworkElementFactory(typeof(PackIcon));
        chevron.SetValue(WidthProperty, 16d);
        chevron.SetValue(HeightProperty, 16d);
        chevron.SetValue(MarginProperty, new Thickness(0, 0, 8, 0));
        chevron.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        var chevronStyle = new Style(typeof(PackIcon));
        chevronStyle.Setters.Add(new Setter(PackIcon.KindProperty, PackIconKind.ChevronDown));
        chevronStyle.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("DialogForegroundBrush")));
        // The chevron turns to ChevronRight when the nearest ancestor ToggleButton (the group
        // header) is unchecked; otherwise the style setter keeps ChevronDown.
        var collapsedTrigger = new DataTrigger
        {
            Binding = new Binding("IsChecked")
            {
                RelativeSource = new(RelativeSourceMode.FindAncestor, typeof(ToggleButton), 1)
            },
            Value = false
        };
        collapsedTrigger.Setters.Add(new Setter(PackIcon.KindProperty, PackIconKind.ChevronRight));
        chevronStyle.Triggers.Add(collapsedTrigger);
        chevron.SetValue(FrameworkElement.StyleProperty, chevronStyle);
        panel.AppendChild(chevron);
        var name = new FrameworkElementFactory(typeof(TextBlock));
        name.SetBinding(TextBlock.TextProperty, new Binding(nameof(CollectionViewGroup.Name)));
        name.SetResourceReference(TextBlock.ForegroundProperty, "DialogForegroundBrush");
        name.SetResourceReference(TextBlock.FontFamilyProperty, "PriratoBodyFontFamily");
        name.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        panel.AppendChild(name);
        var count = new FrameworkElementFactory(typeof(TextBlock));
        // StringFormat " ({0})" renders a group of 12 items as " (12)" right after the group name.
        count.SetBinding(TextBlock.TextProperty, new Binding(nameof(CollectionViewGroup.ItemCount)) { StringFormat = " ({0})" });
        count.SetResourceReference(TextBlock.ForegroundProperty, "AppMutedTextBrush");
        panel.AppendChild(count);
        var layoutPanel = new FrameworkElementFactory(typeof(StackPanel));
        layoutPanel.SetValue(Panel.BackgroundProperty, Brushes.Transparent);
        var header = new FrameworkElementFactory(typeof(ToggleButton), "PART_Header");
        // Each group starts expanded. The checked state lives on the generated header, so it
        // belongs to each realized GroupItem separately.
        header.SetValue(ToggleButton.IsCheckedProperty, true);
        header.SetValue(MinHeightProperty, 36d);
        // NaN width and height let the header size to its content while stretching horizontally
        // across the group.
        header.SetValue(WidthProperty, double.NaN);
        header.SetValue(HeightProperty, double.NaN);
        header.SetValue(MinWidthProperty, 0d);
        header.SetValue(MarginProperty, new Thickness(4, 4, 4, 2));
        header.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
        header.SetValue(Control.PaddingProperty, new Thickness(10, 6, 10, 6));
        header.SetValue(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Left);
        header.SetValue(FrameworkElement.ToolTipProperty, "Mostrar u ocultar este grupo");
        // Content binds to the group itself, so Name and ItemCount resolve inside the content
        // template.
        header.SetBinding(ContentControl.ContentProperty, new Binding());
        header.SetValue(ContentControl.ContentTemplateProperty, new DataTemplate { VisualTree = panel });
        // Custom header look: a rounded border that takes its padding from the ToggleButton, with
        // a left-aligned content presenter inside.
        var headerTemplate = new FrameworkElementFactory(typeof(Border));
        headerTemplate.SetResourceReference(Border.BackgroundProperty, "InicioSoftBrush");
        headerTemplate.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        headerTemplate.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var headerContent = new FrameworkElementFactory(typeof(ContentPresenter));
        headerContent.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Left);
        headerContent.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        headerContent.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(ContentControl.ContentProperty));
        headerContent.SetValue(ContentPresenter.ContentTemplateProperty, new TemplateBindingExtension(ContentControl.ContentTemplateProperty));
        headerTemplate.AppendChild(headerContent);
        header.SetValue(Control.TemplateProperty, new ControlTemplate(typeof(ToggleButton)) { VisualTree = headerTemplate });
        layoutPanel.AppendChild(header);
        layoutPanel.AppendChild(new FrameworkElementFactory(typeof(ItemsPresenter), "CardGroupItems"));
        var containerTemplate = new ControlTemplate(typeof(GroupItem)) { VisualTree = layoutPanel };
        // Unchecking PART_Header collapses that group's items presenter only; the header stays
        // visible so the group can be expanded again.
        var collapsed = new Trigger
        {
            SourceName = "PART_Header",
            Property = ToggleButton.IsCheckedProperty,
            Value = false
        };
        collapsed.Setters.Add(new Setter(
            UIElement.VisibilityProperty,
            Visibility.Collapsed,
            "CardGroupItems"));
        containerTemplate.Triggers.Add(collapsed);
        var containerStyle = new Style(typeof(GroupItem));
        containerStyle.Setters.Add(new Setter(Control.TemplateProperty, containerTemplate));
        // Group containers use the custom template, and the groups themselves stack vertically in
        // a VirtualizingStackPanel.
        return new GroupStyle
        {
            ContainerStyle = containerStyle,
            Panel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(VirtualizingStackPanel)))
        };
    }

    // Busca la columna por su clave de layout, única por columna.
    internal DataGridColumn? FindColumn(string key)
    {
        // Returns the first column whose key matches, or null when there is no table or no match.
        return _table?.Columns.FirstOrDefault(c => GetColumnKey(c) == key);
    }

    internal static string GetColumnKey(DataGridColumn column)
    {
        // Key priority: the layout key from DataGridLayoutBehavior, then a bound column's binding
        // path, then "header:" plus the Header. For example, a column bound to Precio gives
        // "Precio", and an unbound column headed Acciones gives "header:Acciones".
        string? key = DataGridLayoutBehavior.GetColumnLayoutKey(column);
        if (key != null) return key;
        if (column is DataGridBoundColumn { Binding: Binding binding } && binding.Path?.Path is string path)
            return path;
        return "header:" + column.Header;
    }

    internal void SelectCard(object item)
    {
        // Nothing is selected here when there is no table or when SelectionMember is set.
        if (_table == null || SelectionMember.Length > 0) return;
        // In cell selection mode the card becomes the current cell on the first visible column
        // instead of the SelectedItem; with no visible column nothing changes.
        if (_table.SelectionUnit == DataGridSelectionUnit.Cell)
        {
            var column = _table.Columns.FirstOrDefault(c => c.Visibility == Visibility.Visible);
            if (column != null) _table.CurrentCell = new(item, column);
        }
        else _table.SelectedItem = item;
    }

    // Vuelve a la vista tabla, enfoca el registro y entra en edición sobre la columna indicada.
    public bool EditInTable(object item, DataGridColumn? column = null)
    {
        // Switches back to table mode without saving the preference; a refused switch returns
        // false.
        if (_table == null || !SetCards(false, false)) return false;
        // A hidden column is rejected and the call returns false, but by then the view has already
        // returned to table mode.
        if (column != null && column.Visibility != Visibility.Visible) return false;
        // ScrollIntoView followed by UpdateLayout realizes the row and cell containers before
        // CurrentCell and BeginEdit act on them.
        _table.ScrollIntoView(item, column);
        _table.UpdateLayout();
        if (column != null)
        {
            _table.CurrentCell = new(item, column);
            _table.BeginEdit();
        }
        _table.Focus();
        return true;
    }

    private void CardKeyDown(object sender, KeyEventArgs e)
    {
        // Runs only in card mode; in table mode the DataGrid keeps its own key handling.
        if (!_cards || _table == null) return;
        // Keys typed inside a text box or combo box within a card are left to that editor.
        if (e.OriginalSource is not DependencyObject source
            || Ancestor<TextBoxBase>(source) != null || Ancestor<ComboBox>(source) != null) return;
        var row = Ancestor<DataGridRow>(e.OriginalSource as DependencyObject);
        if (row == null) return;
        int index = _table.Items.IndexOf(row.Item);
        // A mosaic row holds Columns cards, or 1 when no CardMosaicPanel is found. With 4 columns,
        // Down from index 5 targets 9 and PageDown targets 17.
        int delta = Ancestor<CardMosaicPanel>(row)?.Columns ?? 1;
        int next = e.Key switch
        {
            Key.Down => index + delta,
            Key.Up => index - delta,
            Key.Right => index + 1,
            Key.Left => index - 1,
            Key.Home => 0,
            Key.End => _table.Items.Count - 1,
            Key.PageDown => index + delta * 3,
            Key.PageUp => index - delta * 3,
            _ => -1
        };
        // Only the eight keys from PageUp through Down in the Key enum are handled, which are
        // exactly the cases above; other keys, and an empty list, pass through unhandled.
        if (e.Key is < Key.PageUp or > Key.Down || _table.Items.Count == 0) return;
        // Clamping keeps the target inside the list; for example, Up from index 1 with 4 columns
        // gives -3, which becomes 0.
        next = Math.Clamp(next, 0, _table.Items.Count - 1);
        object item = _table.Items[next];
        SelectCard(item);
        // Realize the target card's container before moving focus into it.
        _table.ScrollIntoView(item); _table.UpdateLayout();
        (_table.ItemContainerGenerator.ContainerFromItem(item) as DataGridRow)?.MoveFocus(
            new TraversalRequest(FocusNavigationDirection.First));
        // Marking the key handled stops the DataGrid from also moving its own selection.
        e.Handled = true;
    }

    /// <summary>
    /// Walks up from the element itself, using the visual parent for visuals and the logical parent
    /// for other elements such as text content, and returns the first T found or null.
    /// </summary>
    internal static T? Ancestor<T>(DependencyObject? element) where T : DependencyObject
    {
        while (element != null)
        {
            if (element is T match) return match;
            element = element is Visual ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
        }
        return null;
    }

    private void OpenSortMenu(object sender, RoutedEventArgs e)
    {
        // The menu lists visible, sortable columns. The sort path is SortMemberPath or, when that
        // is blank, the binding path; columns with neither are left out.
        if (_table == null) return;
        var menu = new ContextMenu { PlacementTarget = _sortButton };
        foreach (var column in _table.Columns.Where(c => c.Visibility == Visibility.Visible && c.CanUserSort))
        {
            string? path = column.SortMemberPath;
            if (string.IsNullOrWhiteSpace(path) && column is DataGridBoundColumn { Binding: Binding binding })
                path = binding.Path?.Path;
            if (string.IsNullOrWhiteSpace(path)) continue;
            var item = new MenuItem { Header = column.Header };
            foreach (ListSortDirection direction in new[] { ListSortDirection.Ascending, ListSortDirection.Descending })
            {
                // A copy per loop pass, so each menu item's lambda captures its own path.
                string sortPath = path;
                var action = new MenuItem { Header = direction == ListSortDirection.Ascending ? "Ascendente" : "Descendente" };
                action.Click += async (_, _) => await SortAsync(column, sortPath, direction);
                item.Items.Add(action);
            }
            menu.Items.Add(item);
        }
        // The menu opens only when at least one column produced an entry.
        menu.IsOpen = menu.Items.Count > 0;
    }

    internal async Task SortAsync(DataGridColumn column, string path, ListSortDirection direction)
    {
        // Same gate as a mode switch: commit the cell, commit the row, then PrepareChange. Any
        // refusal returns without sorting and without a message.
        if (_table == null || !_table.CommitEdit(DataGridEditingUnit.Cell, true)
            || !_table.CommitEdit(DataGridEditingUnit.Row, true)
            || PrepareChange?.Invoke() == false) return;
        // Cualquier fallo se registra y se informa sin romper el listado.
        try
        {
            // With QuerySortAsync the consumer reorders the source, and the local view's
            // SortDescriptions are left untouched.
            if (QuerySortAsync != null)
            {
                await QuerySortAsync(column, direction);
            }
            else if (_table.Items.CanSort)
            {
                // DeferRefresh makes the clear and the add produce a single refresh, and the list
                // ends sorted by this one key alone.
                using (_table.Items.DeferRefresh())
                {
                    _table.Items.SortDescriptions.Clear();
                    _table.Items.SortDescriptions.Add(new(path, direction));
                }
                // Only the chosen column shows a sort glyph; every other column's direction is
                // cleared.
                foreach (var other in _table.Columns) other.SortDirection = other == column ? direction : null;
            }
            UpdateToolbar();
        }
        catch (Exception ex)
        {
            // Failures on either path are logged and shown in the status line instead of escaping
            // from the menu click.
            AppLog.Error("Listado", "OrdenarCards", "No se pudo ordenar el listado.", ex);
            _status.Text = "No se pudo cambiar el orden. Volvé a intentar.";
        }
    }

    /// <summary>
    /// Public way to recompute the toggles and the sort status line after sort changes made outside
    /// SortAsync.
    /// </summary>
    public void RefreshSortStatus()
    {
        UpdateToolbar();
    }

    /// <summary>
    /// Vuelve a armar las tarjetas con las filas que la tabla tiene ahora, en su orden. En modo
    /// Tabla no hace nada; con una edición pendiente que no se puede confirmar, tampoco.
    /// </summary>
    public void RebuildFromOrderedRows()
    {
        // The row commit must succeed or the rebuild is skipped; Refresh then regenerates the
        // cards from the view in its current order.
        if (_table == null || !_cards) return;
        if (!_table.CommitEdit(DataGridEditingUnit.Row, true)) return;
        _table.Items.Refresh();
        UpdateToolbar();
    }

    /// <summary>
    /// Icon-only toggle with a minimal border template. The icon's Foreground is bound to the
    /// button's, so brush changes from UpdateToolbar recolor the icon too.
    /// </summary>
    private static ToggleButton CreateModeButton(PackIconKind icon, string name)
    {
        var button = new ToggleButton
        {
            Width = 32, Height = 28, MinWidth = 0, Margin = new(2, 0, 2, 0), Padding = new(6),
            ToolTip = name
        };
        AutomationProperties.SetName(button, name);
        var image = new PackIcon { Kind = icon, Width = 16, Height = 16 };
        image.SetBinding(Control.ForegroundProperty, new Binding("Foreground") { Source = button });
        button.Content = image;
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        // Background and border brush reach the border through TemplatedParent bindings;
        // UpdateToolbar sets these same properties by resource reference.
        border.SetBinding(Border.BackgroundProperty, new Binding("Background") { RelativeSource = RelativeSource.TemplatedParent });
        border.SetBinding(Border.BorderBrushProperty, new Binding("BorderBrush") { RelativeSource = RelativeSource.TemplatedParent });
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter); button.Template = new ControlTemplate(typeof(ToggleButton)) { VisualTree = border };
        return button;
    }

    private void UpdateToolbar()
    {
        // Sync the toggles from _cards, then color the checked one with the primary brushes and
        // the other with the card brushes.
        _tableButton.IsChecked = !_cards; _cardsButton.IsChecked = _cards;
        foreach (var b in new[] { _tableButton, _cardsButton })
        {
            b.SetResourceReference(Control.BackgroundProperty, b.IsChecked == true ? "AppPrimaryButtonBackgroundBrush" : "InicioCardBrush");
            b.SetResourceReference(Control.ForegroundProperty, b.IsChecked == true ? "AppPrimaryButtonForegroundBrush" : "DialogForegroundBrush");
            b.SetResourceReference(Control.BorderBrushProperty, "InicioBorderBrush");
        }
        _sortButton.Visibility = _cards ? Visibility.Visible : Visibility.Collapsed;
        // Builds the sort summary. With QuerySortAsync it reads each column's SortDirection;
        // otherwise it maps the view's SortDescriptions back to a column by SortMemberPath or
        // binding path, using the property name when no column matches.
        var sorts = QuerySortAsync != null
            ? _table?.Columns.Where(c => c.SortDirection != null).Select(c => $"{c.Header} · {(c.SortDirection == ListSortDirection.Ascending ? "Ascendente" : "Descendente")}").ToArray()
            : _table?.Items.SortDescriptions.Select(sort =>
            {
                var column = _table.Columns.FirstOrDefault(c =>
                    c.SortMemberPath == sort.PropertyName
                    || c is DataGridBoundColumn { Binding: Binding binding } && binding.Path?.Path == sort.PropertyName);
                return $"{(column?.Header ?? sort.PropertyName)} · {(sort.Direction == ListSortDirection.Ascending ? "Ascendente" : "Descendente")}";
            }).ToArray();
        // In card mode, one ascending sort on a column headed Nombre gives "Orden: Nombre ·
        // Ascendente", and with no sorts the Hint is shown. In table mode the line is empty.
        _status.Text = !_cards ? "" : sorts != null && sorts.Length > 0
            ? "Orden: " + string.Join("; ", sorts) : Hint;
    }

    /// <summary>
    /// Border whose measurement keeps the actions visible in short spaces by dropping the icon
    /// first.
    /// </summary>
    private sealed class EmptyOverlay : Border
    {
        private readonly UIElement icon;

        internal EmptyOverlay(UIElement icon)
        {
            this.icon = icon;
        }

        protected override Size MeasureOverride(Size constraint)
        {
            // Under unbounded height nothing is short, so the icon is shown and measured normally.
            if (double.IsInfinity(constraint.Height))
            {
                icon.Visibility = Visibility.Visible;
                return base.MeasureOverride(constraint);
            }

            // Card contextual: primero prueba cabecera + contenido completo; sólo si no
            // entra conserva las acciones y oculta el ícono en alturas reales menores.
            icon.Visibility = Visibility.Visible;
            // Trial measure with unbounded height to get the full natural height with the icon,
            // followed by the real measure. For example, with 300 available and a natural height
            // of 340, the icon is collapsed before the final measure.
            var full = base.MeasureOverride(new Size(constraint.Width, double.PositiveInfinity));
            if (full.Height <= constraint.Height) return base.MeasureOverride(constraint);
            icon.Visibility = Visibility.Collapsed;
            return base.MeasureOverride(constraint);
        }
    }

    private async void RestorePreference(object sender, RoutedEventArgs e)
    {
        var preferenciaSw = System.Diagnostics.Stopwatch.StartNew();
        // Resolve the database, user and key; if any is missing, the read is skipped and the
        // omission is logged with the key or N/A.
        var db = App.ServiceProvider?.GetService<IDatabaseHelper>(); int userId = App.CurrentUser?.Id ?? 0; string? key = PreferenceKey();
        if (db is null or NullDatabaseHelper || userId <= 0 || key is null)
        {
            AppLog.Info("Listado", "VistaPreferenciaOmitida", "No se restauró la vista Tabla/Cards guardada.", "OMITIDO", null, null, null, preferenciaSw.ElapsedMilliseconds,
                new Dictionary<string, string> { ["GridKey"] = key ?? "N/A" });
            return;
        }
        // Capture both counters before the await. Afterwards the result is dropped if another load
        // or an unload happened, the view was switched, the signed-in user changed, or the host is
        // no longer loaded.
        int generation = ++_preferenceGeneration;
        int interaction = _interactionVersion;
        try
        {
            string? payload = await DataGridLayoutBehavior.LoadGridLayoutPayloadBestEffortAsync(db, userId, key); long lecturaMs = preferenciaSw.ElapsedMilliseconds;
            if (generation != _preferenceGeneration || interaction != _interactionVersion || App.CurrentUser?.Id != userId || !IsLoaded) return;
            // A missing or unreadable payload parses as table mode, and that value still goes into
            // the cache.
            bool cards = ParsePreference(payload ?? string.Empty);
            // Snapshot en memoria para que la próxima visita a la misma grilla renderice
            // directo en el modo correcto (TryApplyCachedPreference, abajo).
            _vistaPreferenciaCache[ClavePreferenciaVista(userId, key)] = cards;
            // The mode is applied only when a payload existed, and without persisting it, since it
            // came from the database.
            var aplicarSw = System.Diagnostics.Stopwatch.StartNew(); bool aplicado = payload != null && SetCards(cards, false); aplicarSw.Stop();
            AppLog.Info("Listado", "VistaPreferenciaRestaurada", "Se aplicó la vista Tabla/Cards guardada por el usuario.", "OK", null, null, null, preferenciaSw.ElapsedMilliseconds,
                new Dictionary<string, string>
                {
                    ["GridKey"] = key,
                    ["Modo"] = cards ? "Cards" : "Table",
                    ["Aplicado"] = aplicado ? "1" : "0",
                    ["LecturaMs"] = lecturaMs.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["AplicarMs"] = aplicarSw.ElapsedMilliseconds.ToString(System.Globalization.CultureInfo.InvariantCulture)
                });
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Null when there is no table or the layout key is blank, so such grids neither load nor save
    /// a view mode. Otherwise "CardView:" plus the layout key, the same form
    /// PrecargarPreferenciaVistaAsync builds.
    /// </summary>
    private string? PreferenceKey() => _table != null && !string.IsNullOrWhiteSpace(DataGridLayoutBehavior.GetGridLayoutKey(_table))
        ? "CardView:" + DataGridLayoutBehavior.GetGridLayoutKey(_table) : null;
    internal static bool ParsePreference(string json)
    {
        // True only for an object with integer version 1 and a mode of exactly "Cards"; mode
        // "Table", version 2 or a missing mode all give false. Malformed JSON, an empty string, a
        // non-object root or a non-string mode throw and are caught as false.
        try { using var d = System.Text.Json.JsonDocument.Parse(json); return d.RootElement.TryGetProperty("version", out var v) && v.TryGetInt32(out int n) && n == 1 && d.RootElement.TryGetProperty("mode", out var m) && m.GetString() == "Cards"; }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException) { return false; }
    }
    private void SavePreference(bool cards)
    {
        // Same preconditions as RestorePreference; when they are not met, nothing is cached or
        // saved.
        var db = App.ServiceProvider?.GetService<IDatabaseHelper>(); int userId = App.CurrentUser?.Id ?? 0; string? key = PreferenceKey();
        if (db is null or NullDatabaseHelper || userId <= 0 || key is null) return;
        string json = System.Text.Json.JsonSerializer.Serialize(new { version = 1, mode = cards ? "Cards" : "Table" });
        // The cache is updated before the write, so a host created right afterwards uses the new
        // mode even while the save is pending.
        _vistaPreferenciaCache[ClavePreferenciaVista(userId, key)] = cards;
        // Chain onto the previous save so each write waits for the one before it; exceptions from
        // either are absorbed, so the chain never faults.
        var previous = _saveTask; _saveTask = Save();
        async Task Save() { try { await previous; await DataGridLayoutBehavior.SaveGridLayoutPayloadBestEffortAsync(db, userId, key, json); } catch (Exception) { } }
    }

    // Aplica de forma síncrona la preferencia Tabla/mosaico cacheada para este usuario+grilla.
    // Devuelve true si ya se aplicó acá; false si todavía no hay caché.
    private bool TryApplyCachedPreference()
    {
        try
        {
            // Needs only a user and a key, not a database, because it reads the static cache.
            int userId = App.CurrentUser?.Id ?? 0;
            string? key = PreferenceKey();
            if (userId <= 0 || key is null) return false;
            // Without a cached entry the mode is left unchanged and false is returned;
            // RestorePreference on Loaded then decides.
            if (!_vistaPreferenciaCache.TryGetValue(ClavePreferenciaVista(userId, key), out bool cards)) return false;
            // Ya está en el modo correcto: sólo alinea el estado de los botones.
            if (cards == _cards) { UpdateToolbar(); return true; }
            // Applied without persisting; it can still return false when a pending edit blocks the
            // switch.
            return SetCards(cards, false);
        }
        catch { return false; }
    }

    // Precarga el modo de vista guardado en la caché, para que TryApplyCachedPreference
    // ya encuentre el valor al asignarse la grilla.
    public static async Task PrecargarPreferenciaVistaAsync(IDatabaseHelper db, int userId, string gridKey, System.Threading.CancellationToken cancellationToken = default)
    {
        // Without a real database, a positive user id and a non-blank grid key, nothing is
        // preloaded.
        if (db is null or NullDatabaseHelper || userId <= 0 || string.IsNullOrWhiteSpace(gridKey)) return;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The key matches what PreferenceKey builds for a grid whose layout key is gridKey, so
            // the entry is found when that Table is assigned.
            string key = "CardView:" + gridKey;
            // ConfigureAwait(false) means the cache write may run off the UI thread, which the
            // concurrent dictionary allows. Cancellation is checked only before the read starts.
            string? payload = await DataGridLayoutBehavior.LoadGridLayoutPayloadBestEffortAsync(db, userId, key).ConfigureAwait(false);
            _vistaPreferenciaCache[ClavePreferenciaVista(userId, key)] = ParsePreference(payload ?? string.Empty);
        }
        catch (OperationCanceledException) { }
        catch (Exception) { }
    }
}
