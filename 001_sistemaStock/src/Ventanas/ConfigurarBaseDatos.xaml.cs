using System.Windows;

namespace sistemaStock.Ventanas
{
    /// <summary>
    /// Ventana propia de la configuración de base de datos, para cuando la app todavía no puede
    /// abrir su base (arranque, reconexión). Guardar la cierra con resultado true y Cancelar con false.
    /// </summary>
    public partial class ConfigurarBaseDatos : Window
    {
        public ConfigurarBaseDatos()
        {
            InitializeComponent();
        }
    }
}
