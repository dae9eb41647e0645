/*
 * Holds one column's entry in a visibility list: a fixed id, label and default state, plus an
 * IsVisible flag that raises PropertyChanged so bound views follow changes. Clone returns an
 * independent copy.
 */
using System;
using System.ComponentModel;

namespace sistemaStock.Ventanas
{
    public class ColumnVisibilitySelection : INotifyPropertyChanged
    {
        private bool _isVisible;

        public ColumnVisibilitySelection(
            string columnId,
            string displayName,
            bool isDefaultVisible,
            bool isVisible)
        {
            // A null id or display name throws ArgumentNullException.
            ColumnId = columnId ?? throw new ArgumentNullException(nameof(columnId));
            DisplayName = displayName ?? throw new ArgumentNullException(nameof(displayName));
            IsDefaultVisible = isDefaultVisible;
            // The field is set directly, so construction raises no PropertyChanged.
            _isVisible = isVisible;
        }

        public string ColumnId { get; }
        public string DisplayName { get; }
        public bool IsDefaultVisible { get; }

        public bool IsVisible
        {
            get => _isVisible;
            set
            {
                // Setting the current value again raises no event.
                if (_isVisible == value)
                    return;

                _isVisible = value;
                OnPropertyChanged(nameof(IsVisible));
            }
        }

        public ColumnVisibilitySelection Clone()
        {
            // Changing IsVisible on the copy does not affect the original.
            return new ColumnVisibilitySelection(
                ColumnId,
                DisplayName,
                IsDefaultVisible,
                IsVisible);
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
