using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using sistemaStock.Helpers;

namespace sistemaStock.Ventanas
{
    public partial class MonedaNegocioControl : UserControl
    {
        public MonedaNegocioControl()
        {
            InitializeComponent();
            // The Tag holds the stored currency id, "UYU" in Uruguay and "PES" elsewhere.
            // CurrencyFormatter supplies only the visible label.
            var local = BusinessRegion.IsUruguay ? "UYU" : "PES";
            cmbMoneda.Items.Add(new ComboBoxItem { Content = CurrencyFormatter.GetLocalDisplayCode(), Tag = local });
            cmbMoneda.Items.Add(new ComboBoxItem { Content = "USD", Tag = "USD" });
            // Any saved id that IsUsdCurrency does not recognise selects the local currency at
            // index 0.
            cmbMoneda.SelectedIndex = CurrencyFormatter.IsUsdCurrency(Settings.Default.MonedaId) ? 1 : 0;
            txtCotizacion.Text = Settings.Default.MonedaCotizacion.ToString(CultureInfo.CurrentCulture);
            // With the local currency selected, this replaces the saved rate shown in the box with
            // 1.
            AplicarCotizacion();
        }

        /// <summary>
        /// With nothing selected the id falls back to "PES" in every region.
        /// </summary>
        public string MonedaId => (cmbMoneda.SelectedItem as ComboBoxItem)?.Tag as string ?? "PES";

        private bool EsUsd => CurrencyFormatter.IsUsdCurrency(MonedaId);

        private void CmbMoneda_SelectionChanged(object sender, SelectionChangedEventArgs e) => AplicarCotizacion();

        // La moneda local siempre cotiza 1; sólo el dólar pide su cotización.
        private void AplicarCotizacion()
        {
            // Skips the update when the text box has not been created yet.
            if (txtCotizacion == null)
                return;
            txtCotizacion.IsEnabled = EsUsd;
            if (!EsUsd)
                txtCotizacion.Text = 1m.ToString(CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Deja la moneda y su cotización en Settings.Default sin persistirlas (lo hace quien llama).
        /// Con una cotización inválida avisa y devuelve false sin tocar nada.
        /// </summary>
        public bool TryGuardarMonedaEnSettings()
        {
            // The local currency keeps 1. For USD, TryParse replaces this value, and the text is
            // read with the current culture's separators.
            decimal cotizacion = 1m;
            if (EsUsd && (!decimal.TryParse(txtCotizacion.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out cotizacion) || cotizacion <= 0m))
            {
                CustomMessageBox.Show("Ingresá una cotización del dólar mayor a cero.", "Moneda del negocio", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            Settings.Default.MonedaId = MonedaId;
            Settings.Default.MonedaCotizacion = cotizacion;
            return true;
        }
    }
}
