/*
 * Pairs a product field with the sheet column it is read from. Only ExcelColumn raises
 * PropertyChanged, so a bound column picker stays in sync.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace sistemaStock.Models
{
    /// <summary>Un campo del producto y la columna de la hoja de la que se lee.</summary>
    public sealed class ColumnMapping : INotifyPropertyChanged
    {
        private ExcelColumnOption? _excelColumn;

        public string DbField { get; set; } = string.Empty;

        public string DisplayName { get; set; } = string.Empty;

        public bool IsRequired { get; set; }

        public ExcelColumnOption? ExcelColumn
        {
            get => _excelColumn;
            set
            {
                // Compares by reference, so a different option object with the same letter still
                // raises the event.
                if (ReferenceEquals(_excelColumn, value))
                    return;
                _excelColumn = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
