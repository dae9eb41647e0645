/*
 * A bindable payment line that holds a payment method and an amount kept in two linked forms: a
 * decimal and the text the user typed. Setting Monto rewrites the text in invariant culture.
 * Setting MontoText parses it and updates the decimal only when parsing succeeds or the text is
 * blank, so otherwise the previous amount is kept. Both setters raise change notifications for
 * both properties. IsFirst, ShowRemove and ShowMonto are plain display flags that only notify when
 * they change.
 */
using sistemaStock.Helpers;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace sistemaStock.Models
{
    public class PagoDetalle : INotifyPropertyChanged
    {
        private string _metodo = "Efectivo";
        private string _montoText = "0";
        private decimal _monto;
        private bool _isFirst;
        private bool _showRemove;
        private bool _showMonto;

        public string Metodo
        {
            get => _metodo;
            set
            {
                // A null or whitespace method falls back to "Efectivo", and any other value is
                // trimmed, so setting " Tarjeta " after "Tarjeta" compares equal and raises no
                // notification.
                var normalized = string.IsNullOrWhiteSpace(value) ? "Efectivo" : value.Trim();
                if (!string.Equals(_metodo, normalized, StringComparison.Ordinal))
                {
                    _metodo = normalized;
                    OnPropertyChanged();
                }
            }
        }

        public decimal Monto
        {
            get => _monto;
            set
            {
                if (_monto != value)
                {
                    _monto = value;
                    // Writes the backing field instead of going through MontoText, so the text is
                    // not parsed again; 12.5m becomes "12.5" whatever the current culture.
                    _montoText = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(MontoText));
                }
            }
        }

        public string MontoText
        {
            get => _montoText;
            set
            {
                if (_montoText != value)
                {
                    _montoText = value;
                    // When the text neither parses nor is blank, only the text changes and _monto
                    // keeps its last good value, yet Monto is still announced as changed below.
                    if (NumberParsingHelper.TryParseDecimalFlexible(value, out decimal result))
                        _monto = result;
                    else if (string.IsNullOrWhiteSpace(value))
                        _monto = 0m;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(Monto));
                }
            }
        }

        public bool IsFirst
        {
            get => _isFirst;
            set { if (_isFirst != value) { _isFirst = value; OnPropertyChanged(); } }
        }

        public bool ShowRemove
        {
            get => _showRemove;
            set { if (_showRemove != value) { _showRemove = value; OnPropertyChanged(); } }
        }

        public bool ShowMonto
        {
            get => _showMonto;
            set { if (_showMonto != value) { _showMonto = value; OnPropertyChanged(); } }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
