/*
 * A modal dialog collects a product name, price, quantity and a VAT choice, and exposes them
 * through read-only properties once the user accepts. The constructor fills the VAT combo
 * according to the business region and restores the last product text. It then hooks the text,
 * load, render and close events. Aceptar_Click checks the fields in a fixed order and sets the
 * result properties and DialogResult only when they pass. Product edits go to in-memory settings
 * right away, but they are written to disk only on accept or close, and only if the text was
 * edited.
 */
using System.Windows;
using System.Windows.Controls;
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Windows.Input;
using sistemaStock.Helpers;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace sistemaStock.Ventanas
{
    public partial class IngresoManual : Window
    {
        // Nombre comercial usado en el ticket.
        // Si después agregás un texto desde un campo de configuración, lo asignás acá.
        public string BusinessName { get; set; } = "Comercio Ejemplo";

        public string BusinessAddress { get; set; } = "Av. Siempre Viva 123";


        /// <summary>
        /// Argentine rates for the combo; also the whitelist for the restored last-used rate, so a
        /// saved value outside it (say 19) falls back to 21.
        /// </summary>
        public List<decimal> AlicuotasIva { get; } = new List<decimal> { 21m, 10.5m, 27m, 5m, 2.5m, 0m };

        /// <summary>
        /// Keeps the restored product text from counting as a user edit that would later be
        /// re-saved.
        /// </summary>
        private bool _initializing;

        // Set by the Producto TextChanged. Drives a failsafe flush in the
        // Aceptar_Click path: TextChanged is the primary writer, but if a
        // select-and-type sequence somehow loses the change notification the
        // text would otherwise die on close. This closes that window.
        private bool _lastManualProductDirty;

        public IngresoManual()
        {
            InitializeComponent();
            ConfigurarSelectorIva();

            // The flag wraps the assignment and the handler is attached only afterwards, so
            // loading the saved text never sets the dirty flag.
            _initializing = true;
            txtProducto.Text = Settings.Default.LastManualProduct;
            _initializing = false;

            txtProducto.TextChanged += TxtProducto_TextChanged;

            Loaded += IngresoManual_Loaded;
            // Focus is requested on both Loaded and ContentRendered; EnfocarPrecio queues the work
            // on the dispatcher, so each attempt runs after the current layout pass.
            ContentRendered += (_, _) => EnfocarPrecio();
            Closed += IngresoManual_Closed;
        }

        private void ConfigurarSelectorIva()
        {
            // In Uruguay the combo holds classification options shown by Label, defaulting to 22%;
            // Single throws unless exactly one option has 22. Elsewhere it holds the plain decimal
            // rates.
            if (BusinessRegion.IsUruguay)
            {
                // Uruguay: acá solo se clasifica el producto.
                cmbAlicuotaIva.DisplayMemberPath = "Label";
                cmbAlicuotaIva.ItemsSource = IvaGestionUyPolicy.Options;
                cmbAlicuotaIva.SelectedItem = IvaGestionUyPolicy.Options
                    .Single(o => o.Percentage == 22m);
                AyudaIvaGestion.Visibility = Visibility.Visible;
                return;
            }

            cmbAlicuotaIva.ItemsSource = AlicuotasIva;
            decimal ultimoUsado = Settings.Default.UltimoIvaPredeterminado;
            cmbAlicuotaIva.SelectedItem =
                AlicuotasIva.Contains(ultimoUsado) ? ultimoUsado : 21m;
        }

        public string ProductoName { get; private set; }
        public decimal Precio { get; private set; }
        public decimal Cantidad { get; private set; }
        /// <summary>
        /// After acceptance in Uruguay this is 0, and the chosen percentage is in
        /// IvaGestionPorcentaje instead.
        /// </summary>
        public decimal AlicuotaIvaPct { get; private set; }

        /// <summary>
        /// Porcentaje de la clasificación de IVA elegida. Solo se puebla en
        /// Uruguay; en Argentina queda <c>null</c>.
        /// </summary>
        public decimal? IvaGestionPorcentaje { get; private set; }

        private void IngresoManual_Loaded(object sender, RoutedEventArgs e)
        {
            EnfocarPrecio();
        }

        private void EnfocarPrecio()
        {
            // Input priority runs this after pending layout work; the whole price is selected,
            // then the caret moves to the end.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                txtPrecio.Focus();
                Keyboard.Focus(txtPrecio);
                txtPrecio.SelectAll();
                txtPrecio.CaretIndex = txtPrecio.Text.Length;
            }), DispatcherPriority.Input);
        }

        private void TxtProducto_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_initializing) return;
            // Only the in-memory setting changes here; the disk write happens in
            // PersistLastManualProduct.
            Settings.Default.LastManualProduct = txtProducto.Text;
            _lastManualProductDirty = true;
        }

        /// <summary>
        /// Checks run in the order product, price, VAT, quantity. The first failure shows a
        /// message, focuses that field and returns without setting DialogResult, so the window
        /// stays open.
        /// </summary>
        private void Aceptar_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtProducto.Text))
            {
                CustomMessageBox.Show("El 'Producto' no puede quedar vacío.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtProducto.Focus();
                return;
            }

            // A price of 0 is accepted; negative or unparsable text is rejected.
            if (!NumberParsingHelper.TryParseDecimalFlexible(txtPrecio.Text.Trim(), out decimal precio) || precio < 0)
            {
                CustomMessageBox.Show("Precio inválido.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtPrecio.Focus();
                return;
            }

            if (BusinessRegion.IsUruguay)
            {
                // Uruguay: se guarda la clasificación, no la alícuota.
                if (!(cmbAlicuotaIva.SelectedItem is IvaGestionUyPolicy.Option opcionIva)
                    || !IvaGestionUyPolicy.IsValid(opcionIva.Percentage))
                {
                    CustomMessageBox.Show("Seleccioná una clasificación de IVA válida.", "Ingreso manual", MessageBoxButton.OK, MessageBoxImage.Warning);
                    cmbAlicuotaIva.Focus();
                    return;
                }
                // The VAT properties are assigned before the quantity check, so a rejected
                // quantity leaves them updated while the dialog stays open.
                IvaGestionPorcentaje = opcionIva.Percentage;
                AlicuotaIvaPct = 0m;
            }
            else
            {
                if (!(cmbAlicuotaIva.SelectedItem is decimal ivaPct) || ivaPct < 0)
                {
                    CustomMessageBox.Show("Seleccioná un IVA válido.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    cmbAlicuotaIva.Focus();
                    return;
                }
                AlicuotaIvaPct = ivaPct;
            }

            // The quantity must be strictly positive, unlike the price.
            if (!NumberParsingHelper.TryParseCantidad(txtCantidad.Text.Trim(), out decimal cant) || cant <= 0)
            {
                CustomMessageBox.Show("Cantidad inválida.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtCantidad.Focus();
                return;
            }

            ProductoName = txtProducto.Text.Trim();
            Precio = precio;
            Cantidad = cant;

            // Only Argentina remembers the chosen rate; in Uruguay the combo always starts at 22.
            if (BusinessRegion.IsArgentina)
            {
                Settings.Default.UltimoIvaPredeterminado = AlicuotaIvaPct;
                // Explicit save: this value is meant to be the same on the next use,
                // which is only true if it survives the restarts that can happen
                // between uses (crash, forced reboot, unclean shutdown).
                UserSettingsSaveHelper.TrySaveFromCaller();
            }
            // Stores the trimmed name. The save in PersistLastManualProduct still happens only if
            // an edit set the dirty flag.
            Settings.Default.LastManualProduct = ProductoName;
            PersistLastManualProduct();
            DialogResult = true;
        }
        /// <summary>
        /// Closing retries the save; after a successful save on accept, the flag is already clear
        /// and nothing is written twice.
        /// </summary>
        private void IngresoManual_Closed(object sender, EventArgs e)
        {
            PersistLastManualProduct();
        }
        private void PersistLastManualProduct()
        {
            if (!_lastManualProductDirty) return;
            // The flag stays set when saving fails, so a later call tries again.
            if (UserSettingsSaveHelper.TrySave("IngresoManual.LastManualProduct"))
                _lastManualProductDirty = false;
        }
        private void Decimal_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (sender is TextBox tb)
            {
                // Rebuilds the text as it would look after the keystroke at the caret, ignoring
                // any selection. "12" plus "a" gives "12a", which fails to parse, so Handled is
                // true and the character is dropped.
                string nuevoTexto = tb.Text.Insert(tb.SelectionStart, e.Text);
                e.Handled = !NumberParsingHelper.TryParseDecimalFlexible(nuevoTexto, out decimal valor) || valor < 0;
            }
        }

        private void Decimal_Paste(object sender, DataObjectPastingEventArgs e)
        {
            // A paste without text data is cancelled outright.
            if (!e.DataObject.GetDataPresent(typeof(string)))
            {
                e.CancelCommand();
                return;
            }

            var tb = (TextBox)sender;
            string pastedText = (string)e.DataObject.GetData(typeof(string));
            // Unlike typing, a paste replaces the current selection before the parse check.
            string newText = tb.Text.Remove(tb.SelectionStart, tb.SelectionLength).Insert(tb.SelectionStart, pastedText);
            if (!NumberParsingHelper.TryParseDecimalFlexible(newText, out decimal valor) || valor < 0)
            {
                e.CancelCommand();
            }
        }
    }
}
