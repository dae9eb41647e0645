/*
 * Shows the demo notice text and turns the bar's button clicks into events for the host.
 * _modoRenovacion tracks two modes. In normal mode the first button opens the licence menu and the
 * second raises YaTengoClaveClick. In renewal mode, set by MostrarRenovacion, the second button is
 * hidden and the first raises RenovarClick. Mostrar restores the normal texts before painting, and
 * Pintar switches between the warning brushes and the default ones.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using sistemaStock.Helpers;

namespace sistemaStock.Ventanas
{
    // Barra de aviso de la demo.
    public partial class DemoAvisoBarra : UserControl
    {
        /// <summary>
        /// Set by MostrarRenovacion and cleared by the next Mostrar; QuieroLicencia_Click reads it
        /// to choose which event to raise.
        /// </summary>
        private bool _modoRenovacion;

        internal event Action<DemoLicenciaOpcion>? LicenciaOpcionElegida;
        internal event Action? YaTengoClaveClick;
        internal event Action? RenovarClick;

        public DemoAvisoBarra()
        {
            InitializeComponent();
            // Valor por defecto auditable en runtime: evita confiar en Content heredado del XAML.
            BtnQuieroLicencia.Content = "Quiero mi licencia";
            BtnYaTengoClave.Content = "Ya tengo mi clave";
        }

        internal void Mostrar(DemoBarraVista vista)
        {
            // Si venía del modo renovación, restaurar los textos por defecto.
            if (_modoRenovacion)
            {
                _modoRenovacion = false;
                BtnQuieroLicencia.Content = "Quiero mi licencia";
                BtnQuieroLicencia.ToolTip = "Te escribimos por WhatsApp para darte tu licencia.";
                AutomationProperties.SetName(BtnQuieroLicencia, "Quiero mi licencia");
                AutomationProperties.SetName(this, "Barra de demo");
                BtnYaTengoClave.Visibility = Visibility.Visible;
            }

            Pintar(vista);
        }

        // Versión de renovación: reemplaza los botones "Quiero mi licencia"
        // y "Ya tengo mi clave" con un único "Renovar por WhatsApp".
        internal void MostrarRenovacion(string texto)
        {
            _modoRenovacion = true;

            BtnQuieroLicencia.Content = "Renovar por WhatsApp";
            BtnQuieroLicencia.ToolTip = "Te atendemos por WhatsApp para renovar tus actualizaciones.";
            AutomationProperties.SetName(BtnQuieroLicencia, "Renovar por WhatsApp");
            AutomationProperties.SetName(this, "Aviso de actualizaciones");

            BtnYaTengoClave.Visibility = Visibility.Collapsed;

            // Renewal text is always painted with the warning style.
            Pintar(new DemoBarraVista(texto, true));
        }

        private void Pintar(DemoBarraVista vista)
        {
            Texto.Text = vista.Texto;

            if (vista.Advertencia)
            {
                // Resource references let the brushes follow resource changes at runtime.
                TextoBorde.SetResourceReference(Border.BackgroundProperty, "AppWarningBackgroundBrush");
            }
            else
            {
                // Clearing the local value lets the background from the style or default apply
                // again.
                TextoBorde.ClearValue(Border.BackgroundProperty);
            }

            Texto.SetResourceReference(TextBlock.ForegroundProperty,
                vista.Advertencia ? "AppWarningForegroundBrush" : "TopMenuForeground");
        }

        /// <summary>
        /// Menu last opened by the first button; it stays null until that button is clicked in
        /// normal mode.
        /// </summary>
        internal ContextMenu? MenuLicencia { get; private set; }

        private void QuieroLicencia_Click(object sender, RoutedEventArgs e)
        {
            if (_modoRenovacion)
            {
                RenovarClick?.Invoke();
                return;
            }

            // Each option chosen in the menu is passed on through LicenciaOpcionElegida.
            MenuLicencia = DemoLicenciaMenu.Mostrar(
                BtnQuieroLicencia,
                opcion => LicenciaOpcionElegida?.Invoke(opcion));
        }

        private void YaTengoClave_Click(object sender, RoutedEventArgs e)
        {
            YaTengoClaveClick?.Invoke();
        }
    }
}
