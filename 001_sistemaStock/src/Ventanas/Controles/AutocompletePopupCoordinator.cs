using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace sistemaStock.Ventanas.Controles
{
    /// <summary>
    /// Coordina el cierre de cualquier <see cref="AutocompleteControl"/> abierto en la misma ventana (WPF)
    /// con un único manejador de clase, en lugar de instalar un handler de ventana por instancia.
    /// Un click fuera de todos los botones principales y de todos los popups abiertos cierra
    /// todos los popups abiertos.
    /// </summary>
    internal static class AutocompletePopupCoordinator
    {
        // Todos los AutocompleteControl cargados.
        private static readonly HashSet<AutocompleteControl> _allInstances = new();

        // Solo los que tienen popup abierto en este instante.
        private static readonly HashSet<AutocompleteControl> _openInstances = new();

        /// <summary>
        /// The class handler is process-wide and cannot be removed, so it is registered once for
        /// every Window.
        /// </summary>
        private static bool _classHandlerRegistered;

        public static void RegisterInstance(AutocompleteControl control)
        {
            if (control == null) return;
            _allInstances.Add(control);
            EnsureClassHandler();
        }

        public static void UnregisterInstance(AutocompleteControl control)
        {
            if (control == null) return;
            _allInstances.Remove(control);
            // Also removed from the open set, so an unloaded control is never asked to close its
            // popup.
            _openInstances.Remove(control);
        }

        public static void NotifyOpened(AutocompleteControl control)
        {
            if (control == null) return;
            _openInstances.Add(control);
        }

        public static void NotifyClosed(AutocompleteControl control)
        {
            if (control == null) return;
            _openInstances.Remove(control);
        }

        private static void EnsureClassHandler()
        {
            if (_classHandlerRegistered) return;
            _classHandlerRegistered = true;
            // A class handler on Window sees mouse downs anywhere in any window, with no
            // per-control subscription to undo on unload.
            EventManager.RegisterClassHandler(typeof(Window), UIElement.PreviewMouseDownEvent,
                new MouseButtonEventHandler(OnGlobalPreviewMouseDown));
        }

        private static void OnGlobalPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_openInstances.Count == 0) return;
            // Mouse downs inside a popup are raised in the popup's own window, so they may not
            // reach this handler; those clicks are still checked below.
            if (e.OriginalSource is not DependencyObject source) return;

            // Un click en el botón principal de algún control lo maneja el propio control.
            if (_allInstances.Any(ctrl => IsInsideMainButton(ctrl, source))) return;

            // Si el click fue adentro del popup de algún control abierto, respetarlo.
            if (_openInstances.Any(ctrl => IsInsidePopup(ctrl, source))) return;

            // En cualquier otro caso, cerrar todos los popups abiertos.
            foreach (var ctrl in _openInstances.ToList())
            {
                ctrl.ClosePopup();
            }
        }

        private static bool IsInsideMainButton(AutocompleteControl control, DependencyObject source)
        {
            // Walks the visual tree upward; an element that is not a Visual or Visual3D, such as a
            // text run, is walked through its logical parent instead.
            for (var current = source; current != null; current = GetParentSafe(current))
            {
                if (current == control.MainButton) return true;
            }
            return false;
        }

        private static DependencyObject GetParentSafe(DependencyObject current)
        {
            if (current is Visual || current is System.Windows.Media.Media3D.Visual3D)
                return VisualTreeHelper.GetParent(current);
            return LogicalTreeHelper.GetParent(current);
        }

        private static bool IsInsidePopup(AutocompleteControl control, DependencyObject source)
        {
            // Compares against the popup's content, since the popup itself is not in the clicked
            // element's visual parent chain.
            if (control.PopupResults.Child == null) return false;
            for (var current = source; current != null; current = GetParentSafe(current))
            {
                if (current == control.PopupResults.Child) return true;
            }
            return false;
        }
    }
}
