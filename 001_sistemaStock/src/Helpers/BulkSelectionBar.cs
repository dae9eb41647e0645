using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace sistemaStock.Helpers;

/// <summary>
/// Barra de acciones masivas: muestra cuántos items están seleccionados, incluidos los ocultos por
/// filtros o paginación, y permite limpiar la selección. Reutilizable por cualquier vista con casillas
/// de selección.
/// </summary>
/// <remarks>
/// Cada item debe exponer una propiedad bool "IsSelected" con INotifyPropertyChanged. El botón
/// "Limpiar selección" dispara ClearRequested y luego desmarca IsSelected en cada item de Items.
/// </remarks>
public sealed class BulkSelectionBar : WrapPanel
{
    /// <summary>
    /// Changing Items re-runs Observe, which drops the handlers on the old collection and its items
    /// before hooking the new ones.
    /// </summary>
    public static readonly DependencyProperty ItemsProperty =
        DependencyProperty.Register(nameof(Items), typeof(IEnumerable), typeof(BulkSelectionBar),
            new PropertyMetadata(null, (d, _) => ((BulkSelectionBar)d).Observe()));

    public IEnumerable Items
    {
        get => (IEnumerable)GetValue(ItemsProperty);
        set => SetValue(ItemsProperty, value);
    }

    public event RoutedEventHandler ClearRequested;

    public int SelectedCount { get; private set; }

    private readonly TextBlock _summary;
    private readonly Button _clear;
    private readonly List<INotifyPropertyChanged> _observed = new();
    private INotifyCollectionChanged _collection;
    /// <summary>
    /// Mientras dura la limpieza, los cambios de IsSelected de cada item no recuentan Items; el
    /// recuento se hace una sola vez al final.
    /// </summary>
    private bool _clearing;

    /// <summary>
    /// The bar builds its own text and button in code, so any view can host it without a template.
    /// </summary>
    public BulkSelectionBar()
    {
        _summary = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            FontWeight = FontWeights.Medium,
            Margin = new Thickness(0, 0, 8, 0)
        };
        _summary.SetResourceReference(TextBlock.ForegroundProperty, "AppMutedTextBrush");
        // Anuncia el conteo de seleccionados en lectores de pantalla.
        AutomationProperties.SetLiveSetting(_summary, AutomationLiveSetting.Polite);

        _clear = new Button
        {
            Content = "Limpiar selección",
            Padding = new Thickness(10, 5, 10, 5),
            Margin = new Thickness(0, 4, 0, 4)
        };
        _clear.SetResourceReference(FrameworkElement.StyleProperty, "PriratoOutlinedButtonStyle");
        // The click's RoutedEventArgs is passed on, so ClearRequested handlers get the original
        // source.
        _clear.Click += (_, e) => ClearSelection(e);

        Children.Add(_summary);
        Children.Add(_clear);

        // Handlers are attached on Loaded and removed on Unloaded. A bar that is unloaded stops
        // counting until it is loaded again.
        Loaded += (_, _) => Observe();
        Unloaded += (_, _) => StopObserving();
        SetCount(0);
    }

    /// <summary>
    /// Any count hides the button only at zero. With count 3 the text reads "3 seleccionados" and
    /// the button is visible.
    /// </summary>
    public void SetCount(int count)
    {
        SelectedCount = count;
        _summary.Text = count == 0
            ? "Sin selección · Marcá las casillas para operar."
            : $"{count} seleccionados · Incluye los ocultos por filtros o paginación.";
        _clear.Visibility = count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Limpia la selección: dispara ClearRequested para que la vista limpie su propio conjunto y
    /// luego desmarca IsSelected en cada item de <see cref="Items"/>.
    /// </summary>
    public void ClearSelection(RoutedEventArgs args = null)
    {
        // ClearRequested is raised before items are unchecked, so the view clears selections it
        // keeps outside Items first.
        ClearRequested?.Invoke(this, args ?? new RoutedEventArgs());
        _clearing = true;
        try
        {
            // The items are copied to an array first, so handlers that change the collection
            // during the loop do not break the enumeration.
            foreach (var item in Items?.Cast<object>().ToArray() ?? Array.Empty<object>())
            {
                var prop = TypeDescriptor.GetProperties(item)["IsSelected"];
                // Items without a writable bool IsSelected are skipped rather than failing.
                if (prop?.PropertyType == typeof(bool) && !prop.IsReadOnly)
                    prop.SetValue(item, false);
            }
        }
        finally
        {
            // The flag is reset in finally, so an exception from a setter does not leave counting
            // switched off for good.
            _clearing = false;
            // Se recuenta una sola vez al final, no por cada cambio.
            if (Items is not null) RefreshCount();
        }
    }

    private void Observe()
    {
        // Observe always starts from scratch. Calling it again never stacks duplicate handlers.
        StopObserving();

        // Se engancha también a cada item (no solo a la colección) para ver los cambios de IsSelected.
        _collection = Items as INotifyCollectionChanged;
        if (_collection is not null)
            CollectionChangedEventManager.AddHandler(_collection, CollectionChanged);
        foreach (var item in Items?.OfType<INotifyPropertyChanged>() ?? Enumerable.Empty<INotifyPropertyChanged>())
        {
            _observed.Add(item);
            PropertyChangedEventManager.AddHandler(item, SelectionChanged, "IsSelected");
        }

        if (Items is not null) RefreshCount();
    }

    private void StopObserving()
    {
        if (_collection is not null)
            CollectionChangedEventManager.RemoveHandler(_collection, CollectionChanged);
        foreach (var item in _observed)
            PropertyChangedEventManager.RemoveHandler(item, SelectionChanged, "IsSelected");
        _collection = null;
        _observed.Clear();
    }

    /// <summary>
    /// Any add, remove or reset re-hooks every item. This costs time proportional to the item
    /// count, and new items are counted straight away.
    /// </summary>
    private void CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) => Observe();

    private void SelectionChanged(object sender, PropertyChangedEventArgs e)
    {
        // Durante la limpieza se recuenta una sola vez al final.
        if (!_clearing) RefreshCount();
    }

    /// <summary>
    /// Items that are not INotifyPropertyChanged are still counted when IsSelected is true, but
    /// changes to them are not seen live.
    /// </summary>
    private void RefreshCount()
    {
        var count = Items?
            .Cast<object>()
            .Count(item => TypeDescriptor.GetProperties(item)["IsSelected"]?.GetValue(item) is true) ?? 0;
        SetCount(count);
    }
}
