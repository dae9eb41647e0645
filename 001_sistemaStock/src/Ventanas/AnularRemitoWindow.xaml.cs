using System.Windows;

namespace sistemaStock.Ventanas;

/// <summary>
/// Ventana modal para anular un remito: solicita un motivo obligatorio antes de confirmar la acción.
/// No ejecuta la anulación sobre la tabla: sólo devuelve <see cref="Window.DialogResult"/> y el motivo escrito,
/// para que el llamador decida cuándo invocar el método de la tabla.
/// </summary>
public partial class AnularRemitoWindow : Window
{
    /// <summary>
    /// Motivo escrito por el usuario (trimmed). Válido cuando <see cref="Window.DialogResult"/> == true.
    /// </summary>
    public string Motivo => txtMotivo.Text.Trim();

    /// <summary>
    /// Exposed as a property so the XAML can bind both the window title and the heading to it.
    /// </summary>
    public string Titulo { get; }

    /// <param name="numeroInterno">Número interno del remito, se muestra en el título.</param>
    /// <param name="impactaStock">Si el remito impacta stock, se muestra una advertencia de devolución del stock.</param>
    public AnularRemitoWindow(string numeroInterno, bool impactaStock)
    {
        InitializeComponent();
        Titulo = "¿Anular el remito " + numeroInterno + "?";
        // The window is its own DataContext so the Titulo bindings resolve.
        DataContext = this;
        txtAdvertenciaStock.Visibility = impactaStock ? Visibility.Visible : Visibility.Collapsed;

        Loaded += (_, _) => txtMotivo.Focus();
    }

    private void Motivo_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // El botón queda deshabilitado mientras el textbox esté vacío / sólo espacios
        btnAnular.IsEnabled = !string.IsNullOrWhiteSpace(txtMotivo.Text);
    }

    private void Anular_Click(object sender, RoutedEventArgs e)
    {
        // Enabled only with non-blank text, so a true result always comes with a reason; setting
        // DialogResult on a modal window already closes it.
        DialogResult = true;
        Close();
    }

    private void Cancelar_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
