using System.Windows;
using System.Windows.Controls;
using sistemaStock.Helpers;

namespace sistemaStock.Ventanas
{
    // Modal de aviso de la demo: licencia / clave / seguir probando.
    public partial class DemoAvisoWindow : Window
    {
        internal DemoAvisoAccion Accion { get; private set; }

        internal DemoAvisoWindow(string titulo)
        {
            InitializeComponent();
            Titulo.Text = titulo;
            Texto.Text = "Todo lo que cargaste queda guardado.";
            // Valores por defecto auditables en runtime (evita depender del Content heredado del XAML).
            BtnLicencia.Content = "Quiero mi licencia";
            BtnClave.Content = "Ya tengo mi clave";
            BtnSeguir.Content = "Seguir probando";
        }

        internal ContextMenu? MenuLicencia { get; private set; }

        /// <summary>
        /// Only Ampliar maps to its own action; every other menu option is reported as Quiero.
        /// </summary>
        private void Licencia_Click(object sender, RoutedEventArgs e)
        {
            MenuLicencia = DemoLicenciaMenu.Mostrar(
                BtnLicencia,
                opcion => Responder(opcion == DemoLicenciaOpcion.Ampliar
                    ? DemoAvisoAccion.Ampliar
                    : DemoAvisoAccion.Quiero));
        }

        private void Clave_Click(object sender, RoutedEventArgs e)
        {
            Responder(DemoAvisoAccion.YaTengoClave);
        }

        /// <summary>
        /// Both licence and key answers close with true. Accion stays at its default value if the
        /// window is closed another way, and DialogResult is then not true.
        /// </summary>
        private void Responder(DemoAvisoAccion accion)
        {
            Accion = accion;
            DialogResult = true; // el caller decide si la licencia se activó de verdad
        }
    }
}
