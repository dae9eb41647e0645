/*
 * Supplier model that derives a display number and a branch-prefixed identifier from the optional
 * NumeroSucursal, falling back to the local Id. Only IsSelected raises PropertyChanged, so bound
 * views see selection changes but not edits to the other properties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace sistemaStock.Helpers
{
    public class Proveedor : INotifyPropertyChanged
    {
        private bool _isSelected;
        public int Id { get; set; }            // Id interno asignado por la base local.
        public long? NumeroSucursal { get; set; }
        public string SucursalCodigo { get; set; } // Prefijo descriptivo de la sucursal que crea el proveedor.

        /// <summary>
        /// Falls back to Id when NumeroSucursal is null, zero or negative; e.g. NumeroSucursal 42
        /// gives 42, while null with Id 7 gives 7.
        /// </summary>
        public long NumeroVisible => NumeroSucursal.GetValueOrDefault() > 0 ? NumeroSucursal.GetValueOrDefault() : Id;
        public string Direccion { get; set; }
        public string Contacto { get; set; }
        public string Observaciones { get; set; }
        public string IdentificadorSucursal
        {
            get
            {
                if (NumeroSucursal.GetValueOrDefault() <= 0)
                {
                    return Id.ToString();
                }
                // Zero-padded to six digits: SucursalCodigo " ab " with NumeroSucursal 42 gives
                // "AB-000042", and a blank code gives just "000042".
                string numero = NumeroSucursal.GetValueOrDefault().ToString("000000");
                return !string.IsNullOrWhiteSpace(SucursalCodigo)
                    ? SucursalCodigo.Trim().ToUpperInvariant() + "-" + numero
                    : numero;
            }
        }
        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                // Skips the event when the same value is assigned again.
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged("IsSelected");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        public int SucursalId { get; set; } = 1; // Identifica a qué depósito físico pertenece el proveedor  // Sucursal1 es la por defecto
        public string Nombre { get; set; } = string.Empty;
    }
}
