/*
 * Modal dialog asked when a product from the spreadsheet import matches one already in the
 * database; it shows both and records the choice in Result. Each choice button sets Result and
 * then DialogResult to true, which closes the window. For the two sum choices, the price checkbox
 * selects the variant that also updates prices. Closing any other way also ends with DialogResult
 * true and Result set to SkipAll.
 */
using System.ComponentModel;
using System.Windows;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Ventanas
{
    public partial class DuplicadoDialog : Window
    {
        /// <summary>
        /// SkipAll is the starting value and the one left when the window is closed without a
        /// choice button.
        /// </summary>
        public DuplicateAction Result { get; private set; } = DuplicateAction.SkipAll;
        /// <summary>
        /// Read live from the checkbox; only Sumar_Click and SumarTodos_Click consult it.
        /// </summary>
        public bool UpdatePrices => chkActualizarPrecios.IsChecked == true;

        public DuplicadoDialog(Producto dbProd, Producto excelProd)
        {
            InitializeComponent();
            txtMensaje.Text = $"Base de datos: {FormatProducto(dbProd)}\n" +
                             $"Excel: {FormatProducto(excelProd)}\n" +
                             "¿Qué querés hacer con este producto?";
        }

        /// <summary>
        /// Article, brand and barcode, with a null brand or barcode shown as empty, plus the
        /// variant summary only when VariantModeHelper returns non-blank text.
        /// </summary>
        private static string FormatProducto(Producto producto)
        {
            var variantSummary = VariantModeHelper.GetCompactVariantSummary(producto, producto.Talle, producto.Color);
            var variantText = string.IsNullOrWhiteSpace(variantSummary) ? string.Empty : $", {variantSummary} (variante)";
            return $"{producto.Articulo} (articulo), {producto.Marca ?? string.Empty} (marca), {producto.CodigoBarra ?? string.Empty} (cod de barras){variantText}";
        }

        private void Reemplazar_Click(object sender, RoutedEventArgs e)
        {
            Result = DuplicateAction.Replace;
            DialogResult = true;
        }

        private void Sumar_Click(object sender, RoutedEventArgs e)
        {
            Result = UpdatePrices ? DuplicateAction.SumAndUpdatePrices : DuplicateAction.Sum;
            DialogResult = true;
        }

        private void SumarTodos_Click(object sender, RoutedEventArgs e)
        {
            Result = UpdatePrices ? DuplicateAction.SumAllAndUpdatePrices : DuplicateAction.SumAll;
            DialogResult = true;
        }

        private void Omitir_Click(object sender, RoutedEventArgs e)
        {
            Result = DuplicateAction.Skip;
            DialogResult = true;
        }

        private void ReemplazarTodos_Click(object sender, RoutedEventArgs e)
        {
            Result = DuplicateAction.ReplaceAll;
            DialogResult = true;
        }

        private void OmitirTodos_Click(object sender, RoutedEventArgs e)
        {
            Result = DuplicateAction.SkipAll;
            DialogResult = true;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Runs for every close, including those caused by setting DialogResult; only a close with
        /// no DialogResult yet, such as the close button, is turned into SkipAll with DialogResult
        /// true.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (!DialogResult.HasValue)
            {
                Result = DuplicateAction.SkipAll;
                DialogResult = true;
            }
        }
    }
}
