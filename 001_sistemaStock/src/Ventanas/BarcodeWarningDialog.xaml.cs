/*
 * Modal prompt shown when a barcode is detected for a product, recording one of three choices in
 * Result. The three buttons and the window's close button all end with DialogResult set to true,
 * so the caller always gets a decision.
 */
using System.ComponentModel;
using System.Windows;

namespace sistemaStock.Ventanas
{
    public partial class BarcodeWarningDialog : Window
    {
        public BarcodeWarningResult Result { get; private set; }
        public BarcodeWarningDialog(string articulo, int id)
        {
            InitializeComponent();
            // The message names the product and its ID and tells the user it can still be added.
            txtMensaje.Text = $"Código de barras detectado para producto {articulo}, ID: {id}. \n" +
                          "Puede ignorar este mensaje y agregar el producto sin problemas.";
        }

        private void Aceptar_Click(object sender, RoutedEventArgs e) { Result = BarcodeWarningResult.Accept; DialogResult = true; }
        private void Omitir_Click(object sender, RoutedEventArgs e) { Result = BarcodeWarningResult.Skip; DialogResult = true; }
        private void OmitirTodos_Click(object sender, RoutedEventArgs e) { Result = BarcodeWarningResult.SkipAll; DialogResult = true; }

        /// <summary>
        /// Closing with the close button, before any button sets DialogResult, counts as Accept.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Si se cerró sin elegir (X), tomá la decisión en ese momento
            if (DialogResult == null)
            {
                Result = BarcodeWarningResult.Accept;
                DialogResult = true;
            }
        }
    }
}
