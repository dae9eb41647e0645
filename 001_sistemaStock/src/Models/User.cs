/*
 * A user account model with username, password hash, role and branch id. Only IsSelected raises a
 * change notification, so a view bound to the other properties does not refresh when they change.
 */
using System.ComponentModel;

namespace sistemaStock.Models
{
    public class User : INotifyPropertyChanged
    {
        private bool _isSelected;

        public int Id { get; set; }
        public long? NumeroSucursal { get; set; }

        /// <summary>
        /// A positive NumeroSucursal wins; otherwise Id is used. With NumeroSucursal null or 0 and
        /// Id 12, the result is 12.
        /// </summary>
        public long NumeroVisible => NumeroSucursal.GetValueOrDefault() > 0
            ? NumeroSucursal.GetValueOrDefault()
            : Id;
        
        
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Returning early on an equal value keeps the event from firing when nothing
                // changed.
                if (_isSelected == value)
                    return;
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }
        
        
        
        public event PropertyChangedEventHandler? PropertyChanged;
        public string Username { get; set; } = string.Empty;
        public string PasswordHash { get; set; } = string.Empty;
        public string Role { get; set; } = string.Empty;
        /// <summary>
        /// New users default to branch id 1.
        /// </summary>
        public int SucursalId { get; set; } = 1;

        public User() { } // Default constructor

        public User(string username, string passwordHash, string role)
        {
            Username = username;
            PasswordHash = passwordHash;
            Role = role;
        }
    }
}
