/*
 * A WPF picker: a main button shows the chosen item's text, and clicking it or pressing Enter,
 * Space or Down opens a popup with a search box and a result list. Results come either from
 * ItemsSource, filtered locally by a case-insensitive substring of each item's display text, or
 * from SearchProvider, queried asynchronously with a delay and cancellation while the popup is
 * open. SelectedItem, SelectedValue (read through SelectedValuePath) and Text are kept in step,
 * with _isSelecting stopping their change callbacks from re-entering each other. Loaded and
 * Unloaded register the control with AutocompletePopupCoordinator, and the popup's Opened and
 * Closed handlers report to it, so a click anywhere else in the window closes the popup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace sistemaStock.Ventanas.Controles
{
    public partial class AutocompleteControl : UserControl
    {
        #region Dependency Properties

        /// <summary>
        /// Replacing the source re-runs the filter with the current search text and looks up
        /// SelectedItem again from SelectedValue.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(AutocompleteControl), new PropertyMetadata(null, OnItemsSourceChanged));

        /// <summary>
        /// Set from outside, this derives SelectedValue and Text; set by the control itself, the
        /// callback does nothing.
        /// </summary>
        public static readonly DependencyProperty SelectedItemProperty =
            DependencyProperty.Register("SelectedItem", typeof(object), typeof(AutocompleteControl), new PropertyMetadata(null, OnSelectedItemChanged));

        /// <summary>
        /// A dot-separated property path, read by reflection from each item to produce
        /// SelectedValue; while it is blank, SelectedValue is neither written nor used to find an
        /// item.
        /// </summary>
        public static readonly DependencyProperty SelectedValuePathProperty =
            DependencyProperty.Register("SelectedValuePath", typeof(string), typeof(AutocompleteControl), new PropertyMetadata(string.Empty, OnSelectedValuePathChanged));

        public static readonly DependencyProperty SelectedValueProperty =
            DependencyProperty.Register("SelectedValue", typeof(object), typeof(AutocompleteControl), new PropertyMetadata(null, OnSelectedValueChanged));

        /// <summary>
        /// Read as a single property name, so a dotted path finds no property and the item's
        /// ToString is shown instead.
        /// </summary>
        public static readonly DependencyProperty DisplayMemberPathProperty =
            DependencyProperty.Register("DisplayMemberPath", typeof(string), typeof(AutocompleteControl), new PropertyMetadata(""));

        public static readonly DependencyProperty PlaceholderTextProperty =
            DependencyProperty.Register("PlaceholderText", typeof(string), typeof(AutocompleteControl), new PropertyMetadata(""));

        /// <summary>
        /// The text shown on the main button, separate from the search box text; changing it only
        /// updates the placeholder.
        /// </summary>
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(AutocompleteControl), new PropertyMetadata("", OnTextChanged));

        /// <summary>
        /// When true, pressing Enter with nothing highlighted selects the typed string itself as
        /// the item.
        /// </summary>
        public static readonly DependencyProperty AllowCustomTextSelectionProperty =
            DependencyProperty.Register("AllowCustomTextSelection", typeof(bool), typeof(AutocompleteControl), new PropertyMetadata(true));

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public object SelectedItem
        {
            get => GetValue(SelectedItemProperty);
            set => SetValue(SelectedItemProperty, value);
        }

        public string SelectedValuePath
        {
            get => (string)GetValue(SelectedValuePathProperty);
            set => SetValue(SelectedValuePathProperty, value);
        }

        public object SelectedValue
        {
            get => GetValue(SelectedValueProperty);
            set => SetValue(SelectedValueProperty, value);
        }

        public string DisplayMemberPath
        {
            get => (string)GetValue(DisplayMemberPathProperty);
            set => SetValue(DisplayMemberPathProperty, value);
        }

        public string PlaceholderText
        {
            get => (string)GetValue(PlaceholderTextProperty);
            set => SetValue(PlaceholderTextProperty, value);
        }

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public bool AllowCustomTextSelection
        {
            get => (bool)GetValue(AllowCustomTextSelectionProperty);
            set => SetValue(AllowCustomTextSelectionProperty, value);
        }

        #endregion

        /// <summary>
        /// True while the code writes the search box or Text, so TextBoxSearch_TextChanged does not
        /// filter in response.
        /// </summary>
        private bool _isUpdatingText = false;
        /// <summary>
        /// Re-entrancy guard: true while the control sets SelectedItem or SelectedValue itself, so
        /// their change callbacks skip work that is already being done.
        /// </summary>
        private bool _isSelecting = false;
        /// <summary>
        /// Token source of the latest remote search; each new search cancels and replaces it, and
        /// closing the popup or unloading cancels it.
        /// </summary>
        private System.Threading.CancellationTokenSource? _searchCts;

        /// <summary>
        /// When set, local filtering of ItemsSource is bypassed entirely; it gets the search text
        /// and a token and returns the items to list.
        /// </summary>
        public Func<string, System.Threading.CancellationToken, System.Threading.Tasks.Task<IEnumerable>>? SearchProvider { get; set; }

        /// <summary>
        /// Raised only from SelectItem, so it fires for choices made in the popup, not when
        /// SelectedItem or SelectedValue is set from outside.
        /// </summary>
        public event EventHandler? SelectionChanged;

        public AutocompleteControl()
        {
            InitializeComponent();
            
            TextBoxSearch.TextChanged += TextBoxSearch_TextChanged;
            TextBoxSearch.PreviewKeyDown += TextBoxSearch_PreviewKeyDown;
            this.Loaded += AutocompleteControl_Loaded;
            this.Unloaded += AutocompleteControl_Unloaded;
        }

        private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (AutocompleteControl)d;
            control.RefreshFilteredItems();
            control.SyncSelectedItemFromValue();
        }

        private static void OnSelectedValuePathChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((AutocompleteControl)d).SyncSelectedItemFromValue();
        }

        /// <summary>
        /// Skipped during internal selection, because SelectItem and OnSelectedItemChanged write
        /// SelectedValue themselves and a lookup here would redo or undo that.
        /// </summary>
        private static void OnSelectedValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (AutocompleteControl)d;
            if (!control._isSelecting)
            {
                control.SyncSelectedItemFromValue();
            }
        }

        /// <summary>
        /// The guard matters because SyncSelectedItemFromValue also sets SelectedItem; without it,
        /// the value found from SelectedValue would be written straight back to SelectedValue.
        /// </summary>
        private static void OnSelectedItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (AutocompleteControl)d;
            if (control._isSelecting) return;
            
            var selectedItem = e.NewValue;
            control._isSelecting = true;
            try
            {
                control.SetSelectedValueFromItem(selectedItem);
                control.SetTextFromItem(selectedItem);
            }
            finally
            {
                control._isSelecting = false;
            }
        }

        private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((AutocompleteControl)d).UpdatePlaceholderVisibility();
        }

        private void AutocompleteControl_Loaded(object sender, RoutedEventArgs e)
        {
            UpdatePlaceholderVisibility();
            AutocompletePopupCoordinator.RegisterInstance(this);
        }

        private void AutocompleteControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Cancelling here keeps a pending remote search from writing results into a control
            // that is no longer shown.
            _searchCts?.Cancel();
            AutocompletePopupCoordinator.UnregisterInstance(this);
        }

        private void MainButton_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!(e.OriginalSource is DependencyObject source)) return;
            
            // Keys that start outside the control itself and outside the main button's subtree are
            // left alone.
            if (source != this && source != MainButton && !MainButton.IsAncestorOf(source))
            {
                return;
            }
            
            if (e.Key == Key.Enter || e.Key == Key.Space || e.Key == Key.Down)
            {
                TogglePopup();
                e.Handled = true;
            }
        }

        private void MainButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A disabled control ignores the click and does not take focus.
            if (!IsEnabled) return;
            MainButton.Focus();
            TogglePopup();
            e.Handled = true;
        }

        private void MainButton_MouseEnter(object sender, MouseEventArgs e)
        {
        }

        private void MainButton_MouseLeave(object sender, MouseEventArgs e)
        {
        }

        // El popup se cierra por AutocompletePopupCoordinator: un único manejador global
        // por ventana, no uno por popup.

        private void TextBoxSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdatingText) return;
            
            FilterItems(TextBoxSearch.Text);
            UpdatePlaceholderVisibility();
        }

        /// <summary>
        /// The search box is cleared with the filter suppressed, so closing does not start a new
        /// search.
        /// </summary>
        private void PopupResults_Closed(object sender, EventArgs e)
        {
            _searchCts?.Cancel();
            AutocompletePopupCoordinator.NotifyClosed(this);
            _isUpdatingText = true;
            TextBoxSearch.Text = "";
            _isUpdatingText = false;
        }

        /// <summary>
        /// The popup is made at least as wide as the button, and FilterItems("") then shows the
        /// whole local list or, with a provider, starts a search for the empty text, which skips
        /// the 200 ms delay.
        /// </summary>
        private void PopupResults_Opened(object sender, EventArgs e)
        {
            AutocompletePopupCoordinator.NotifyOpened(this);
            PopupResults.MinWidth = MainButton.ActualWidth;
            _isUpdatingText = true;
            TextBoxSearch.Text = "";
            _isUpdatingText = false;
            FilterItems("");
            
            // Focus is queued at Input priority instead of being set here, so it runs after the
            // popup has finished opening.
            Dispatcher.BeginInvoke(new Action(() => 
            {
                TextBoxSearch.Focus();
                Keyboard.Focus(TextBoxSearch);
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        private void TextBoxSearch_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Down:
                    MoveSelection(1);
                    e.Handled = true;
                    break;
                case Key.Up:
                    MoveSelection(-1);
                    e.Handled = true;
                    break;
                case Key.Enter:
                    if (ListBoxResults.SelectedItem != null)
                    {
                        SelectItem(ListBoxResults.SelectedItem);
                        e.Handled = true;
                    }
                    else if (!string.IsNullOrWhiteSpace(TextBoxSearch.Text))
                    {
                        if (AllowCustomTextSelection)
                        {
                            SelectItem(TextBoxSearch.Text);
                        }
                        e.Handled = true;
                    }
                    break;
                case Key.Escape:
                    PopupResults.IsOpen = false;
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// The clicked element is mapped to its ListBoxItem; a click on empty list space yields no
        /// container and is ignored.
        /// </summary>
        private void ListBoxResults_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is DependencyObject source)
            {
                var container = ItemsControl.ContainerFromElement(ListBoxResults, source) as ListBoxItem;
                if (container?.DataContext != null)
                {
                    SelectItem(container.DataContext);
                    e.Handled = true;
                }
            }
        }

        private void ListBoxResults_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Escape:
                    PopupResults.IsOpen = false;
                    TextBoxSearch.Focus();
                    e.Handled = true;
                    break;
                // Tab commits the highlighted item like Enter; with nothing highlighted, Tab is
                // not handled and moves focus as usual.
                case Key.Tab:
                case Key.Enter:
                    if (ListBoxResults.SelectedItem != null)
                    {
                        SelectItem(ListBoxResults.SelectedItem);
                        e.Handled = true;
                    }
                    break;
            }
        }

        private void TogglePopup()
        {
            if (PopupResults.IsOpen)
            {
                PopupResults.IsOpen = false;
            }
            else
            {
                PopupResults.IsOpen = true;
            }
        }

        /// <summary>
        /// Two placeholders: one follows Text on the main button, the other follows the search box
        /// inside the popup.
        /// </summary>
        private void UpdatePlaceholderVisibility()
        {
            if (PlaceholderBlock != null)
            {
                bool hasText = !string.IsNullOrEmpty(Text);
                PlaceholderBlock.Visibility = hasText ? Visibility.Collapsed : Visibility.Visible;
            }
            
            if (PopupPlaceholderBlock != null)
            {
                bool hasSearchText = !string.IsNullOrEmpty(TextBoxSearch.Text);
                PopupPlaceholderBlock.Visibility = hasSearchText ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        private void FilterItems(string searchText)
        {
            // With a provider, nothing is filtered locally, and while the popup is closed the list
            // is left untouched.
            if (SearchProvider != null)
            {
                if (PopupResults.IsOpen)
                {
                    _ = SearchRemoteAsync(searchText);
                }
                return;
            }

            if (ItemsSource == null)
            {
                ListBoxResults.ItemsSource = null;
                return;
            }

            IEnumerable<object> items = ItemsSource.Cast<object>();
            // A blank search binds the original ItemsSource; otherwise a new list is built, so
            // "ana" matches "Mariana" and "ANA".
            if (string.IsNullOrWhiteSpace(searchText))
            {
                ListBoxResults.ItemsSource = ItemsSource;
            }
            else
            {
                var filtered = items.Where(item => 
                {
                    var display = GetDisplayText(item) ?? "";
                    return display.Contains(searchText, StringComparison.OrdinalIgnoreCase);
                }).ToList();
                ListBoxResults.ItemsSource = filtered;
            }
            // Clearing the highlight means Enter selects nothing until the user presses Up or
            // Down, or it falls through to the custom-text case.
            ListBoxResults.SelectedIndex = -1;
        }

        /// <summary>
        /// Each call cancels the previous search and installs its own token source, so only the
        /// newest call can fill the list.
        /// </summary>
        private async System.Threading.Tasks.Task SearchRemoteAsync(string search)
        {
            var provider = SearchProvider;
            if (provider == null) return;

            _searchCts?.Cancel();
            var cts = new System.Threading.CancellationTokenSource();
            _searchCts = cts;

            ListBoxResults.ItemsSource = null;
            SearchStatus.Text = "Buscando…";
            SearchStatus.Visibility = Visibility.Visible;
            
            try
            {
                // Typing "abc" quickly starts three calls; the first two are cancelled during
                // their 200 ms wait, so the provider runs only for "abc".
                if (!string.IsNullOrEmpty(search))
                {
                    await System.Threading.Tasks.Task.Delay(200, cts.Token);
                }

                var results = await provider(search, cts.Token);
                // Checked again because the provider may finish without honouring the token.
                cts.Token.ThrowIfCancellationRequested();
                
                // Results are dropped if the popup closed meanwhile or a newer search has replaced
                // this one.
                if (!PopupResults.IsOpen || _searchCts != cts) return;
                
                ListBoxResults.ItemsSource = results;
                ListBoxResults.SelectedIndex = -1;
                SearchStatus.Text = ListBoxResults.Items.Count == 0
                    ? "Sin coincidencias. Probá con otro nombre o documento."
                    : "Resultados acotados. Escribí para afinar la búsqueda.";
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested) { }
            catch (Exception ex)
            {
                // An OperationCanceledException that our own token did not cause lands here and is
                // shown as a failed search.
                if (!cts.IsCancellationRequested)
                {
                    SearchStatus.Text = "No se pudo buscar. Revisá la conexión y volvé a intentar.";
                    Helpers.AppLog.Error("Autocomplete", "Buscar", "No se pudo actualizar la búsqueda.", ex);
                }
            }
            finally
            {
                // The field is cleared only if it still points to this call's source, so a newer
                // search keeps its own.
                if (_searchCts == cts) _searchCts = null;
                cts.Dispose();
            }
        }

        private void RefreshFilteredItems()
        {
            FilterItems(TextBoxSearch.Text);
        }

        private void SyncSelectedItemFromValue()
        {
            // Without both a path and a source, nothing is looked up and the current selection
            // stays.
            if (string.IsNullOrWhiteSpace(SelectedValuePath) || ItemsSource == null) return;
            
            var value = SelectedValue;
            // For example, path "Id" and value 5 pick the first item whose Id equals 5; Equals
            // compares boxed values, so a long 5 does not match an int 5, and no match gives a
            // null item and empty Text.
            var selectedItem = value == null
                ? null
                : ItemsSource.Cast<object>()
                    .FirstOrDefault(item => Equals(GetValue(item, SelectedValuePath), value));
            
            _isSelecting = true;
            try
            {
                SelectedItem = selectedItem;
                SetTextFromItem(selectedItem);
            }
            finally
            {
                _isSelecting = false;
            }
        }

        private void SetSelectedValueFromItem(object? item)
        {
            if (string.IsNullOrWhiteSpace(SelectedValuePath)) return;
            // SetCurrentValue changes the value without replacing a binding set on SelectedValue,
            // so the new value still flows to the bound source.
            SetCurrentValue(SelectedValueProperty, item == null ? null : GetValue(item, SelectedValuePath));
        }

        private void SetTextFromItem(object? item)
        {
            _isUpdatingText = true;
            Text = item == null ? string.Empty : GetDisplayText(item);
            _isUpdatingText = false;
        }

        /// <summary>
        /// Walks the path one property at a time on each value's runtime type, so "Cliente.Nombre"
        /// reads item.Cliente and then its Nombre; a null step or a missing property gives null,
        /// and an empty path returns the item itself.
        /// </summary>
        private static object? GetValue(object item, string path)
        {
            object? current = item;
            foreach (var part in path.Split('.', StringSplitOptions.RemoveEmptyEntries))
            {
                if (current == null) return null;
                var property = current.GetType().GetProperty(part);
                if (property == null) return null;
                current = property.GetValue(current);
            }
            return current;
        }

        private void MoveSelection(int direction)
        {
            if (ListBoxResults.Items.Count == 0) return;
            
            // Selection wraps: from no highlight (-1), Down goes to index 0 and Up to the last
            // item; Down from the last item returns to 0.
            int newIndex = ListBoxResults.SelectedIndex + direction;
            if (newIndex < 0) newIndex = ListBoxResults.Items.Count - 1;
            if (newIndex >= ListBoxResults.Items.Count) newIndex = 0;
            
            ListBoxResults.SelectedIndex = newIndex;
            ListBoxResults.ScrollIntoView(ListBoxResults.SelectedItem);
        }

        /// <summary>
        /// Selection state is written under the guard before the popup closes, so the Closed
        /// handler and SelectionChanged listeners see the new values.
        /// </summary>
        private void SelectItem(object item)
        {
            _isSelecting = true;
            try
            {
                SelectedItem = item;
                SetSelectedValueFromItem(item);
                SetTextFromItem(item);
            }
            finally
            {
                _isSelecting = false;
            }
            // Closing raises the popup's Closed handler, which cancels any search and clears the
            // search box.
            PopupResults.IsOpen = false;
            MainButton.Focus();
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        private string GetDisplayText(object? item)
        {
            if (item == null) return "";
            // A string item, such as custom text from Enter, is shown exactly as typed.
            if (item is string strItem) return strItem;
            
            if (!string.IsNullOrEmpty(DisplayMemberPath))
            {
                // A property that exists but holds null shows an empty string rather than the
                // item's ToString.
                var prop = item.GetType().GetProperty(DisplayMemberPath);
                if (prop != null)
                {
                    return prop.GetValue(item)?.ToString() ?? "";
                }
            }
            
            return item.ToString() ?? "";
        }

        /// <summary>
        /// Resets the control: the search box is cleared with filtering suppressed, and closing the
        /// popup runs its Closed handler.
        /// </summary>
        public void Clear()
        {
            _isUpdatingText = true;
            // Goes through OnSelectedItemChanged, so with SelectedValuePath set, SelectedValue
            // also becomes null.
            SelectedItem = null;
            Text = "";
            TextBoxSearch.Text = "";
            ListBoxResults.ItemsSource = null;
            PopupResults.IsOpen = false;
            _isUpdatingText = false;
        }

        /// <summary>
        /// Replaces the items and shows all of them, whatever is typed in the search box, then
        /// closes the popup.
        /// </summary>
        public void SetItemsWithoutFiltering(IEnumerable items)
        {
            _isUpdatingText = true;
            // The change callback filters with the current search text and resyncs the selection;
            // the next line then overrides that filtered list.
            ItemsSource = items;
            ListBoxResults.ItemsSource = items;
            PopupResults.IsOpen = false;
            _isUpdatingText = false;
        }

        /// <summary>
        /// Pone el foco en el primer campo del control, el botón que muestra la selección. Sin
        /// habilitar no toma el foco.
        /// </summary>
        public void FocusPrimerCampo()
        {
            if (!IsEnabled) return;
            MainButton.Focus();
        }

        /// <summary>
        /// Called by AutocompletePopupCoordinator when a click lands outside every main button and
        /// open popup.
        /// </summary>
        public void ClosePopup()
        {
            if (PopupResults.IsOpen)
            {
                PopupResults.IsOpen = false;
            }
        }
    }
}
