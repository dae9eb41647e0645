using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using sistemaStock.Helpers;

namespace sistemaStock.Ventanas.Ganancias
{
    /// <summary>La tarjeta de cada métrica: el valor, los chips de comparación y un botón que muestra cómo se calcula.
    /// El título y la explicación no viven fijos en el XAML: los pone la vista desde Helpers.GananciasPresentacion.</summary>
    public partial class GananciaMetricaTile : UserControl
    {
        public GananciaMetricaTile()
        {
            InitializeComponent();
        }

        /// <summary>Setter público para que los XAML ajenos (Resumen) también lo puedan asignar a los Tiles subyacentes.</summary>
        public string Titulo
        {
            get => tbTitulo.Text;
            // The button's accessible name follows the title, so screen readers say which metric's
            // explanation it opens.
            set
            {
                tbTitulo.Text = value;
                AutomationProperties.SetName(btnInfo, "Cómo se calcula: " + value);
            }
        }

        /// <summary>Si el panel de detalle está abierto, sin depender de la geometría del layout.</summary>
        internal bool ComoSeCalculaVisible => tbComoSeCalcula.Visibility == Visibility.Visible;

        /// <summary>Llena la tarjeta para la métrica que le toca: el valor, los chips pintados según su tendencia y, si hay
        /// texto, la explicación detrás del botón — colapsada, que se abre al tocarlo.</summary>
        internal void Mostrar(
            string valor, GananciasMetricaChips chips, bool direccionConColor, bool valorNegativo, string? comoSeCalcula = null)
        {
            tbValor.Text = valor;

            // Solo una pérdida pinta el número con el color de peligro. direccionConColor no toca el color del valor:
            // solo decide si los chips llevan el color de subió o bajó.
            if (valorNegativo)
                tbValor.SetResourceReference(TextBlock.ForegroundProperty, "AppDangerForegroundBrush");
            else
                tbValor.ClearValue(TextBlock.ForegroundProperty);

            PintarChip(tbChipAnterior, chips.Anterior, direccionConColor);
            PintarChip(tbChipAnio, chips.AnioAnterior, direccionConColor);

            var tieneDetalle = !string.IsNullOrWhiteSpace(comoSeCalcula);
            // Null is stored as an empty string so the text block never keeps the previous
            // metric's explanation.
            tbComoSeCalcula.Text = comoSeCalcula ?? string.Empty;

            // El ToolTip del botón repite la explicación. Si no hay explicación, el botón se guarda entero — una "i"
            // sin nada detrás no sirve.
            btnInfo.ToolTip = tieneDetalle ? comoSeCalcula : null;
            btnInfo.Visibility = tieneDetalle ? Visibility.Visible : Visibility.Collapsed;
            // A tile reused for a metric with no explanation also closes a panel left open
            // earlier; with an explanation, the open or closed state is kept as it was.
            if (!tieneDetalle)
                tbComoSeCalcula.Visibility = Visibility.Collapsed;
        }

        private static void PintarChip(TextBlock bloque, GananciasChip? chip, bool direccionConColor)
        {
            // A missing chip is emptied and collapsed so it takes no space and shows no old text.
            if (chip == null)
            {
                bloque.Text = string.Empty;
                bloque.Visibility = Visibility.Collapsed;
                return;
            }

            bloque.Text = chip.Texto;
            bloque.Visibility = Visibility.Visible;

            // When direction carries no colour, or nothing changed, the chip is muted; otherwise
            // up is success and down is danger, whatever the metric means.
            var clave = !direccionConColor || chip.Tendencia == GananciasTendencia.Igual
                ? "AppMutedTextBrush"
                : chip.Tendencia == GananciasTendencia.Sube
                    ? "AppSuccessForegroundBrush"
                    : "AppDangerForegroundBrush";
            bloque.SetResourceReference(TextBlock.ForegroundProperty, clave);
        }

        private void BtnInfo_Click(object sender, RoutedEventArgs e)
        {
            // La explicación se abre y se cierra en su propia tarjeta, sin afectar a las otras.
            tbComoSeCalcula.Visibility = tbComoSeCalcula.Visibility == Visibility.Visible
                ? Visibility.Collapsed
                : Visibility.Visible;
        }
    }
}
