/*
 * Presents a caller-supplied list of column visibility choices for editing and hands back the
 * edited result when the user accepts. The constructor works on Clone() results of the input and
 * binds the window to itself. Reset restores each column's default visibility, and Accept requires
 * at least one visible column before closing with true. The caller then reads GetSelections and
 * ResetWidthsRequested.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using sistemaStock.Helpers;

namespace sistemaStock.Ventanas
{
    public partial class ColumnVisibilitySettingsWindow : Window
    {
        private readonly Dictionary<string, bool> _defaultVisibility;

        public ColumnVisibilitySettingsWindow(IEnumerable<ColumnVisibilitySelection> columns, string? contextDescription = null, string? windowTitle = null, bool canResetWidths = false)
        {
            InitializeComponent();

            // A null sequence yields an empty list, so the window opens with no columns instead of
            // throwing.
            var workingColumns = (columns?.Select(c => c.Clone()) ?? Enumerable.Empty<ColumnVisibilitySelection>()).ToList();
            Columns = new ObservableCollection<ColumnVisibilitySelection>(workingColumns);
            // Keys compare case-insensitively, so ToDictionary throws ArgumentException if two
            // columns share a ColumnId, including IDs that differ only in case.
            _defaultVisibility = workingColumns.ToDictionary(c => c.ColumnId, c => c.IsDefaultVisible, StringComparer.OrdinalIgnoreCase);
            ContextDescription = string.IsNullOrWhiteSpace(contextDescription)
                ? "Personalizá las columnas visibles según tus necesidades."
                : contextDescription.Trim();

            if (!string.IsNullOrWhiteSpace(windowTitle))
                Title = windowTitle.Trim();

            CanResetWidths = canResetWidths;
            DataContext = this;
        }

        public ObservableCollection<ColumnVisibilitySelection> Columns { get; }
        public string ContextDescription { get; }
        public bool CanResetWidths { get; }
        /// <summary>
        /// Set by ResetWidths_Click and never cleared inside this window; nothing here changes any
        /// column width.
        /// </summary>
        public bool ResetWidthsRequested { get; private set; }

        public IReadOnlyList<ColumnVisibilitySelection> GetSelections()
            => Columns.Select(c => c.Clone()).ToList();

        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            foreach (var column in Columns)
            {
                // Defaults come from the snapshot taken in the constructor. When a column's ID is
                // not in that snapshot, the column's own IsDefaultVisible is used instead.
                if (_defaultVisibility.TryGetValue(column.ColumnId, out var defaultValue))
                    column.IsVisible = defaultValue;
                else
                    column.IsVisible = column.IsDefaultVisible;
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void ResetWidths_Click(object sender, RoutedEventArgs e)
        {
            ResetWidthsRequested = true;
            CustomMessageBox.Show(this,
                "Los anchos personalizados volverán al valor predeterminado al aplicar la configuración.",
                "Restablecer anchos",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        private void Accept_Click(object sender, RoutedEventArgs e)
        {
            // With every column hidden, the warning is shown and DialogResult is left unset, so
            // the window stays open for another try.
            if (!Columns.Any(c => c.IsVisible))
            {
                CustomMessageBox.Show(this, "Debes dejar al menos una columna visible.", "Configuración inválida", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            DialogResult = true;
        }
    }
}
