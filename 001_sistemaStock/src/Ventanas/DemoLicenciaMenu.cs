using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace sistemaStock.Ventanas
{
    /// <summary>
    /// Menú desplegable de las opciones de licencia: «Comprar online» o «Consultar por WhatsApp».
    /// Se abre apegado al botón (Placement=Bottom).
    /// </summary>
    internal static class DemoLicenciaMenu
    {
        internal static ContextMenu Crear(Action<DemoLicenciaOpcion> elegir)
        {
            // Checked here so a null callback fails at creation instead of on the first click.
            ArgumentNullException.ThrowIfNull(elegir);

            return new ContextMenu
            {
                Items =
                {
                    Item("Comprar online", () => elegir(DemoLicenciaOpcion.ComprarOnline)),
                    Item("Consultar por WhatsApp", () => elegir(DemoLicenciaOpcion.ConsultarWhatsApp))
                }
            };
        }

        /// <summary>Crea el menú, lo vincula al botón y lo abre apegado a él.</summary>
        internal static ContextMenu Mostrar(FrameworkElement boton, Action<DemoLicenciaOpcion> elegir)
        {
            var menu = Crear(elegir);
            menu.PlacementTarget = boton;
            // Without a placement target the menu would open at the mouse position instead of
            // under the button.
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
            return menu;
        }

        static MenuItem Item(string texto, Action alElegir)
        {
            var item = new MenuItem();
            item.Header = texto;
            AutomationProperties.SetName(item, texto); // UIA lo ve con nombre directo, sin depender del árbol del header.
            item.Click += (_, _) => alElegir();
            return item;
        }
    }
}
