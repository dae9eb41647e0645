/*
 * Collects the details of one cash-box movement whose type string the caller passes in, and
 * returns it to the caller rather than saving it. On load it sets the title, today's date and an
 * amount of zero, fetches the categories for that type from the database helper, and presets the
 * payment method for some types. Saving, by button or Enter, checks the amount and currency, plus
 * the category for expenses and payments. It then builds a CajaMovimiento into Movimiento and
 * closes with DialogResult true, so the caller reads Movimiento only after ShowDialog returns
 * true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;
using sistemaStock.Models;
using sistemaStock.Helpers;

namespace sistemaStock.Ventanas
{
    public partial class CajaMovimientoWindow : Window
    {
        private readonly IDatabaseHelper _dbHelper;
        private readonly string _tipoMovimiento;

        /// <summary>
        /// Stays null until a save passes every check, and is assigned just before DialogResult is
        /// set to true, so a cancelled or failed dialog leaves it null.
        /// </summary>
        public CajaMovimiento? Movimiento { get; private set; }

        public CajaMovimientoWindow(IDatabaseHelper dbHelper, string tipoMovimiento)
        {
            InitializeComponent();
            _dbHelper = dbHelper ?? throw new ArgumentNullException(nameof(dbHelper));
            _tipoMovimiento = tipoMovimiento ?? throw new ArgumentNullException(nameof(tipoMovimiento));
            // The loading work waits for Loaded because it sets named controls and awaits the
            // database; the constructor only stores the two required arguments and rejects null
            // ones.
            Loaded += CajaMovimientoWindow_Loaded;
            ContentRendered += (_, _) => WindowWorkAreaHelper.EnsureVisible(this);
        }

        private async void CajaMovimientoWindow_Loaded(object sender, RoutedEventArgs e)
        {
            tbTitulo.Text = ObtenerTitulo(_tipoMovimiento);
            Title = tbTitulo.Text;
            dpFecha.SelectedDate = DateTime.Today;
            txtMonto.Text = "0";

            // The type string filters which categories come back, so each movement type gets its
            // own list.
            var categorias = await _dbHelper.GetCajaCategoriasAsync(_tipoMovimiento);
            cmbCategoria.ItemsSource = categorias;
            // An empty list gives index -1, which leaves SelectedItem null and makes the category
            // check in BtnGuardar_Click fail for Gasto and Pago.
            cmbCategoria.SelectedIndex = categorias.Count > 0 ? 0 : -1;

            // All four comparisons ignore case, so "retiro" also presets the method, while
            // IngresoManual and AjusteCaja leave the method box blank.
            if (string.Equals(_tipoMovimiento, "Retiro", StringComparison.OrdinalIgnoreCase)
                || string.Equals(_tipoMovimiento, "Aporte", StringComparison.OrdinalIgnoreCase)
                || string.Equals(_tipoMovimiento, "Gasto", StringComparison.OrdinalIgnoreCase)
                || string.Equals(_tipoMovimiento, "Pago", StringComparison.OrdinalIgnoreCase))
            {
                cmbMetodo.Text = "Efectivo";
            }

            // Queued at Input priority so focus and select-all run after this handler and the
            // pending layout, letting the first keystroke replace the preset "0".
            Dispatcher.BeginInvoke(() => { txtMonto.Focus(); txtMonto.SelectAll(); }, DispatcherPriority.Input);
            Dispatcher.BeginInvoke(() => WindowWorkAreaHelper.EnsureVisible(this));
        }

        /// <summary>
        /// Matching ignores case, and any type not listed falls to the generic title, so an unknown
        /// type still opens the window.
        /// </summary>
        private static string ObtenerTitulo(string tipoMovimiento) => tipoMovimiento switch
        {
            var x when string.Equals(x, "IngresoManual", StringComparison.OrdinalIgnoreCase) => "Registrar ingreso manual",
            var x when string.Equals(x, "Aporte", StringComparison.OrdinalIgnoreCase) => "Registrar aporte de caja",
            var x when string.Equals(x, "Retiro", StringComparison.OrdinalIgnoreCase) => "Registrar retiro de caja",
            var x when string.Equals(x, "Gasto", StringComparison.OrdinalIgnoreCase) => "Registrar gasto",
            var x when string.Equals(x, "Pago", StringComparison.OrdinalIgnoreCase) => "Registrar pago",
            var x when string.Equals(x, "AjusteCaja", StringComparison.OrdinalIgnoreCase) => "Registrar ajuste de caja",
            _ => "Registrar movimiento de caja"
        };

        private void BtnGuardar_Click(object sender, RoutedEventArgs e)
        {
            if (!NumberParsingHelper.TryParseDecimalFlexible(txtMonto.Text, out decimal monto))
            {
                CustomMessageBox.Show("Ingresá un monto válido.", "Caja", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // AjusteCaja accepts negative amounts, so an adjustment can lower the balance and only
            // zero is rejected; every other type needs a strictly positive amount, for example -5
            // or 0 is refused.
            if (string.Equals(_tipoMovimiento, "AjusteCaja", StringComparison.OrdinalIgnoreCase))
            {
                if (monto == 0m)
                {
                    CustomMessageBox.Show("El ajuste de caja requiere un monto distinto de cero.", "Caja", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
            else if (monto <= 0)
            {
                CustomMessageBox.Show("El monto debe ser mayor a cero.", "Caja", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var categoria = cmbCategoria.SelectedItem as CajaCategoria;
            // With no selected item or no Tag, the currency falls back to "PES".
            var monedaTag = (cmbMoneda.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "PES";
            if (SaleAmountsHelper.IsUsd(monedaTag) && Settings.Default.MonedaCotizacion <= 1m)
            {
                CustomMessageBox.Show("Configurá una cotización válida antes de registrar dólares.", "Caja");
                return;
            }
            // The stored exchange rate is used only for "USD" with a positive rate; otherwise it
            // is 1, so a peso movement of 500 is stored with rate 1.
            decimal cotizacion = string.Equals(monedaTag, "USD", StringComparison.OrdinalIgnoreCase) && Settings.Default.MonedaCotizacion > 0
                ? Settings.Default.MonedaCotizacion
                : 1m;
            // Blank or whitespace-only optional fields become null rather than empty strings; any
            // other text is trimmed.
            var metodo = string.IsNullOrWhiteSpace(cmbMetodo.Text) ? null : cmbMetodo.Text.Trim();
            var entidad = string.IsNullOrWhiteSpace(txtEntidad.Text) ? null : txtEntidad.Text.Trim();
            var referencia = string.IsNullOrWhiteSpace(txtReferencia.Text) ? null : txtReferencia.Text.Trim();
            var observacion = string.IsNullOrWhiteSpace(txtObservacion.Text) ? null : txtObservacion.Text.Trim();
            if ((string.Equals(_tipoMovimiento, "Gasto", StringComparison.OrdinalIgnoreCase)
                || string.Equals(_tipoMovimiento, "Pago", StringComparison.OrdinalIgnoreCase))
                && categoria == null)
            {
                CustomMessageBox.Show("Seleccioná una categoría.", "Caja", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            DateTime fecha = dpFecha.SelectedDate?.Date ?? DateTime.Today;
            // Keeps the chosen day but stamps the current time of day, so choosing an earlier day
            // at 14:25:10 records that day at 14:25:10, marked as local time.
            fecha = DateTime.SpecifyKind(fecha.Date.Add(DateTime.Now.TimeOfDay), DateTimeKind.Local);

            Movimiento = new CajaMovimiento
            {
                Tipo = _tipoMovimiento,
                CategoriaId = categoria?.Id,
                CategoriaNombre = categoria?.Nombre,
                Monto = monto,
                MonedaId = monedaTag,
                MonedaCotizacion = cotizacion,
                Metodo = metodo,
                Fecha = fecha,
                Observacion = observacion,
                ReferenciaExterna = referencia,
                EntidadNombreLibre = entidad
            };

            DialogResult = true;
            Close();
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Marking the key handled stops Enter from reaching the focused control, and the
                // save runs the same checks as the button.
                e.Handled = true;
                BtnGuardar_Click(this, new RoutedEventArgs(Button.ClickEvent));
            }
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            // DialogResult false leaves Movimiento null for the caller.
            DialogResult = false;
            Close();
        }
    }
}
