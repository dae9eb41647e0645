/*
 * Holds one blocked or pending offline operation as a row to review. Every value is fixed at
 * creation through init accessors except IsSelected, which is the only property that raises
 * PropertyChanged, so a bound selection control sees changes.
 */
using System;
using System.ComponentModel;

namespace sistemaStock.Models
{
    /// <summary>
    /// Una operación offline bloqueada o pendiente, tal como se muestra para revisarla.
    /// </summary>
    public sealed class CloudOfflineBlockedCommand : INotifyPropertyChanged
    {
        private bool _isSelected;

        public long Id { get; init; }
        public string DecisionToken { get; init; } = string.Empty;
        public string Descripcion { get; init; } = string.Empty;
        public string Motivo { get; init; } = string.Empty;
        public string Estado { get; init; } = string.Empty;
        public DateTime FechaUtc { get; init; }
        public int Intentos { get; init; }
        public bool PuedeReintentar { get; init; }
        public bool PuedeDescartar { get; init; }
        public bool PuedeLiberarReserva { get; init; }
        public string AccionDisponible { get; init; } = string.Empty;
        public string Detalle { get; init; } = string.Empty;
        public string CodigoSoporte { get; init; } = string.Empty;

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // The early return keeps a repeated set of the same value from raising
                // PropertyChanged again.
                if (_isSelected == value) return;
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
