/*
 * Asks about adding a recovery email. Agregar closes with DialogResult true and Omitir with false,
 * which a caller using ShowDialog reads as the choice.
 */
using System.Windows;

namespace sistemaStock.Ventanas
{
    public partial class OfrecerEmailRecuperacionWindow : Window
    {
        public OfrecerEmailRecuperacionWindow()
        {
            InitializeComponent();
        }

        private void BtnAgregar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void BtnOmitir_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
