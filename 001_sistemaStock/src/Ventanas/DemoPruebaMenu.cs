/*
 * Builds a WPF context menu with one item per entry of DemoPruebaPolicy.Menu, kept in that order,
 * and routes each click to the caller's callback with that entry's option. Mostrar builds the same
 * menu and opens it below the given element.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using sistemaStock;
using sistemaStock.Helpers;

namespace sistemaStock.Ventanas
{
    /// <summary>
    /// Construye los accesos de Modo demo y prueba en un menú contextual.
    /// </summary>
    internal static class DemoPruebaMenu
    {
        internal static ContextMenu Crear(Action<DemoPruebaOpcion> elegir)
        {
            ArgumentNullException.ThrowIfNull(elegir);

            var menu = new ContextMenu();
            foreach (var item in DemoPruebaPolicy.Menu)
            {
                // A separator is inserted just before the Salir entry, wherever that entry falls
                // in the policy list.
                if (item.Opcion == DemoPruebaOpcion.Salir)
                    menu.Items.Add(new Separator());

                // The click handler captures this local, so each item reports the option of its
                // own entry.
                var opcion = item.Opcion;
                var menuItem = new MenuItem { Header = item.Texto };
                AutomationProperties.SetName(menuItem, item.Texto);
                menuItem.Click += (_, _) => elegir(opcion);
                menu.Items.Add(menuItem);
            }

            return menu;
        }

        internal static ContextMenu Mostrar(FrameworkElement boton, Action<DemoPruebaOpcion> elegir)
        {
            var menu = Crear(elegir);
            menu.PlacementTarget = boton;
            menu.Placement = PlacementMode.Bottom;
            menu.IsOpen = true;
            return menu;
        }
    }
}
