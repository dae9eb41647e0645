/*
 * A node in a bindable permission tree where checking cascades both ways. Setting Permitido pushes
 * the value down to every descendant through their setters, asks the parent to recompute from its
 * children, and then tells every ancestor to refresh its Resumen count. The upward recompute keeps
 * climbing only while a node's value actually changes. Parent links come from the constructor or
 * ReasignarPadre, and adding to Hijos does not set them, so callers must keep both in step.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace sistemaStock.Models
{
    public class PermisoTreeItem : INotifyPropertyChanged
    {
        private bool _estaExpandido;
        public bool EstaExpandido
        {
            get => _estaExpandido;
            set
            {
                if (_estaExpandido == value) return;
                _estaExpandido = value;
                OnPropertyChanged();
            }
        }

        public string ClaveSeccion { get; set; }
        public string NombreSeccion { get; set; }
        private bool _permitido;
        public bool Permitido
        {
            get => _permitido;
            set
            {
                if (_permitido != value)
                {
                    _permitido = value;
                    OnPropertyChanged();
                    // Each child's setter recurses into its own subtree and calls back into this
                    // node's ActualizarDesdeHijos. When unchecking, that callback can briefly set
                    // this node back to true while later siblings are still true, and clearing the
                    // last child returns it to false.
                    foreach (var hijo in Hijos) hijo.Permitido = value;
                    Parent?.ActualizarDesdeHijos();
                    NotificarResumen();
                }
            }
        }
        public PermisoTreeItem Parent { get; private set; }
        public ObservableCollection<PermisoTreeItem> Hijos { get; } = new ObservableCollection<PermisoTreeItem>();

        public PermisoTreeItem(string clave, string nombre, bool permitido, PermisoTreeItem parent = null)
        {
            ClaveSeccion = clave;
            NombreSeccion = nombre;
            Parent = parent;
            // Assigns the field directly, so construction does not cascade into children or the
            // parent and raises no notification.
            _permitido = permitido;
        }

        public void ActualizarDesdeHijos()
        {
            // A leaf keeps its own value because there are no children to derive it from.
            if (!Hijos.Any()) return;
            // At least one permitted child makes this node permitted: children true and false give
            // true, and only all false gives false.
            bool todosPermitidos = Hijos.Any(h => h.Permitido);
            if (_permitido != todosPermitidos)
            {
                // Sets the field rather than the setter, so the children are not overwritten, and
                // the climb to the parent happens only on a real change.
                _permitido = todosPermitidos;
                OnPropertyChanged(nameof(Permitido));
                Parent?.ActualizarDesdeHijos();
            }
        }
        // --- Locked (protected) checkbox state ---
        private bool _isCheckEditable = true;
        /// <summary>
        /// EsProtegido is derived from this flag, so both names are raised together.
        /// </summary>
        public bool IsCheckEditable
        {
            get => _isCheckEditable;
            set
            {
                if (_isCheckEditable == value) return;
                _isCheckEditable = value;
                OnPropertyChanged(nameof(IsCheckEditable));
                OnPropertyChanged(nameof(EsProtegido));
            }
        }
        public bool EsProtegido => !IsCheckEditable;

        /// <summary>
        /// Icono is an auto-property, so neither it nor TieneIcono raises a change notification
        /// when it is set.
        /// </summary>
        public string? Icono { get; set; }
        public bool TieneIcono => !string.IsNullOrEmpty(Icono);

        private bool _visible = true;
        public bool Visible
        {
            get => _visible;
            set
            {
                if (_visible == value) return;
                _visible = value;
                OnPropertyChanged(nameof(Visible));
            }
        }

        public string Resumen
        {
            get
            {
                // Counts only leaves, at any depth. For example, subgroups with 2 and 3 leaves, 4
                // of them permitted, give "4 de 5", and a leaf itself gives an empty string. The
                // subtree is walked again on every read.
                var hojas = Hojas().ToList();
                if (hojas.Count == 0) return string.Empty;
                return $"{hojas.Count(h => h.Permitido)} de {hojas.Count}";
            }
        }

        private IEnumerable<PermisoTreeItem> Hojas()
        {
            // A child with no children counts as a leaf itself; otherwise its own leaves are
            // collected recursively.
            return Hijos.SelectMany(h => h.Hijos.Count == 0 ? new[] { h } : h.Hojas());
        }

        public void NotificarResumen()
        {
            // Starts at Parent, so this node's own Resumen is not raised, only those of its
            // ancestors up to the root.
            for (var node = Parent; node != null; node = node.Parent)
                node.OnPropertyChanged(nameof(Resumen));
        }

        public void ReasignarPadre(PermisoTreeItem nuevoPadre)
        {
            // Only replaces the link; it does not move the node between Hijos collections or
            // recompute any Permitido value.
            Parent = nuevoPadre;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
