/*
 * A flat, bindable permission entry that pairs a section key and display name with an allowed
 * flag; only Permitido raises change notifications, so later changes to the key or name are not
 * announced.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace sistemaStock.Models
{
    public class PermisoItem : INotifyPropertyChanged
    {
        public string ClaveSeccion { get; set; }
        public string NombreSeccion { get; set; }

        private bool _permitido;
        public bool Permitido
        {
            get { return _permitido; }
            set
            {
                if (_permitido != value)
                {
                    _permitido = value;
                    OnPropertyChanged();
                }
            }
        }

        public PermisoItem(string clave, string nombre, bool permitidoPorDefecto)
        {
            ClaveSeccion = clave;
            NombreSeccion = nombre;
            // Goes through the setter, so true raises PropertyChanged while false matches the
            // default field and raises nothing; no handler can be attached yet at this point.
            Permitido = permitidoPorDefecto;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Virtual so a derived class can hook or extend notifications.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
