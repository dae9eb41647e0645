/*
 * Collects a reporting period and an optional seller filter in a modal dialog. The constructor
 * defaults both dates to today and the times to 00:00 and 23:59. It builds the seller list only
 * when a seller collection is passed. Generar validates the dates and HH:mm times and stores an
 * end that covers the whole last minute. It then resolves the seller from the combo box or the
 * current user's role and sets DialogResult true. Before a successful Generar, FechaDesde and
 * FechaHasta compute values from the controls with fallback defaults instead of the stored ones.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Ventanas
{
    /// <summary>
    /// Lógica de interacción para SeleccionarPeriodoWindow.xaml
    /// </summary>
    public partial class SeleccionarPeriodoWindow : Window
    {
        /// <summary>
        /// Null until Generar accepts the period; from then on FechaDesde and FechaHasta return the
        /// stored values.
        /// </summary>
        private DateTime? _fechaDesdeSeleccionada;
        private DateTime? _fechaHastaSeleccionada;
        private readonly User? _usuarioActual;
        /// <summary>
        /// True only once PrepararOpcionesVendedor has shown the combo; it decides whether the
        /// combo or the user's role sets the seller.
        /// </summary>
        private bool _tieneFiltroVendedor;
        private readonly List<VendedorOption> _opcionesVendedor = new();
        private int? _vendedorSeleccionadoId;
        private string _vendedorNombreSeleccionado = "Todos";

        public SeleccionarPeriodoWindow(IEnumerable<User> vendedores = null, User usuarioActual = null)
        {
            InitializeComponent();
            _usuarioActual = usuarioActual;
            if (_usuarioActual != null)
            {
                // The current user is the provisional seller until Generar resolves the final one.
                _vendedorNombreSeleccionado = _usuarioActual.Username;
                _vendedorSeleccionadoId = _usuarioActual.Id;
            }
            dpDesde.SelectedDate = DateTime.Today;
            dpHasta.SelectedDate = DateTime.Today;
            txtDesdeHora.Text = "00:00";
            txtHastaHora.Text = "23:59";

            PrepararOpcionesVendedor(vendedores);
        }

        /// <summary>
        /// Fallbacks: an unparseable time becomes midnight and a missing date becomes today.
        /// </summary>
        public DateTime FechaDesde =>
            _fechaDesdeSeleccionada ?? CombinarFechaHora(dpDesde.SelectedDate, txtDesdeHora.Text, TimeSpan.Zero);

        /// <summary>
        /// Uses the Desde date when Hasta is empty and defaults to 23:59. It then extends to the
        /// last tick of that minute, so 23:59 yields 23:59:59.9999999.
        /// </summary>
        public DateTime FechaHasta =>
            _fechaHastaSeleccionada ?? CombinarFechaHora(
                dpHasta.SelectedDate ?? dpDesde.SelectedDate,
                txtHastaHora.Text,
                new TimeSpan(23, 59, 0),
                incluirMinutoCompleto: true);

        public int? VendedorIdSeleccionado => _vendedorSeleccionadoId;

        public string VendedorNombreSeleccionado => _vendedorNombreSeleccionado;

        private void BtnGenerar_Click(object sender, RoutedEventArgs e)
        {
            if (!dpDesde.SelectedDate.HasValue)
            {
                CustomMessageBox.Show("Seleccione fecha 'Desde'.", "Dato requerido", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (!TryObtenerHora(txtDesdeHora, "Desde", out var horaDesde))
            {
                return;
            }

            // Si falta la fecha 'Hasta', se reutiliza la fecha 'Desde'.
            var fechaBaseHasta = (dpHasta.SelectedDate ?? dpDesde.SelectedDate!.Value).Date;
            if (!TryObtenerHora(txtHastaHora, "Hasta", out var horaHasta))
            {
                return;
            }

            // Se suma un minuto menos un tick para incluir todo el minuto seleccionado en 'Hasta'.
            var desdeFechaHora = (dpDesde.SelectedDate!.Value.Date).Add(horaDesde);
            // Example: Hasta 18:30 becomes 18:31 minus one tick, that is 18:30:59.9999999.
            var hastaInclusive = fechaBaseHasta.Add(horaHasta).AddMinutes(1).AddTicks(-1);
            // Equal start and end minutes pass, because the end reaches the minute's last tick.
            // Desde 10:00 with Hasta 09:59 on the same day gives 09:59:59.9999999, which is
            // rejected.
            if (hastaInclusive < desdeFechaHora)
            {
                CustomMessageBox.Show(
                    "El período seleccionado es inválido: la fecha y hora 'Hasta' debe ser mayor o igual a 'Desde'.",
                    "Rango inválido",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            _fechaDesdeSeleccionada = desdeFechaHora;
            _fechaHastaSeleccionada = hastaInclusive;

            // Precedence: a visible combo decides. Without it, an "Empleado" role (compared
            // case-insensitively) is forced to their own id. Anyone else gets no id filter,
            // labeled with their username.
            if (_tieneFiltroVendedor)
            {
                if (cmbVendedor.SelectedItem is VendedorOption seleccion)
                {
                    _vendedorSeleccionadoId = seleccion.Id;
                    _vendedorNombreSeleccionado = seleccion.Display;
                }
                else
                {
                    _vendedorSeleccionadoId = null;
                    _vendedorNombreSeleccionado = "Todos";
                }
            }
            else if (_usuarioActual != null && string.Equals(_usuarioActual.Role, "Empleado", StringComparison.OrdinalIgnoreCase))
            {
                _vendedorSeleccionadoId = _usuarioActual.Id;
                _vendedorNombreSeleccionado = _usuarioActual.Username;
            }
            else
            {
                _vendedorSeleccionadoId = null;
                _vendedorNombreSeleccionado = _usuarioActual?.Username ?? "Todos";
            }

            // Setting DialogResult closes the modal window and returns true to ShowDialog.
            DialogResult = true;
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void PrepararOpcionesVendedor(IEnumerable<User> vendedores)
        {
            if (vendedores is null)
            {
                panelVendedor.Visibility = Visibility.Collapsed;
                return;
            }

            // Skips null users and blank names and trims names. It merges names that differ only
            // by case and keeps the first user's Id and spelling, so "ana" and "Ana " become one
            // "ana" option. It then sorts case-insensitively.
            var vendedoresUnicos = vendedores
                .Where(u => u != null && !string.IsNullOrWhiteSpace(u.Username))
                .Select(u => new { u.Id, Nombre = u.Username.Trim() })
                .GroupBy(u => u.Nombre, StringComparer.OrdinalIgnoreCase)
                .Select(g => new VendedorOption(g.First().Id, g.Key))
                .OrderBy(o => o.Display, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // With no usable names the panel stays hidden and the flag stays false, so the role
            // rule in Generar applies.
            if (!vendedoresUnicos.Any())
            {
                panelVendedor.Visibility = Visibility.Collapsed;
                return;
            }

            _opcionesVendedor.Add(new VendedorOption(null, "Todos"));
            _opcionesVendedor.AddRange(vendedoresUnicos);

            cmbVendedor.ItemsSource = _opcionesVendedor;
            cmbVendedor.SelectedIndex = 0;
            panelVendedor.Visibility = Visibility.Visible;
            _tieneFiltroVendedor = true;
        }

        /// <summary>
        /// Accepts one- or two-digit hours such as "9:05" or "09:05" after trimming; null is
        /// treated as empty and fails.
        /// </summary>
        private static bool TryParseHora(string texto, out TimeSpan hora) =>
            TimeSpan.TryParseExact((texto ?? string.Empty).Trim(), new[] { @"hh\:mm", @"h\:mm" }, CultureInfo.InvariantCulture, out hora);

        private static DateTime CombinarFechaHora(
            DateTime? fecha,
            string horaTexto,
            TimeSpan horaPredeterminada,
            bool incluirMinutoCompleto = false)
        {
            var dia = (fecha ?? DateTime.Today).Date;
            var hora = TryParseHora(horaTexto, out var parsed) ? parsed : horaPredeterminada;
            var resultado = dia.Add(hora);
            // Used for end values: one minute is added and one tick removed, matching the
            // inclusive end built in Generar.
            return incluirMinutoCompleto ? resultado.AddMinutes(1).AddTicks(-1) : resultado;
        }

        private bool TryObtenerHora(System.Windows.Controls.TextBox textBox, string etiqueta, out TimeSpan hora)
        {
            if (TryParseHora(textBox.Text, out hora))
            {
                return true;
            }
            CustomMessageBox.Show(
                $"Ingrese una hora válida en formato HH:mm para el campo '{etiqueta}'.",
                "Hora inválida",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            // Focuses and selects the bad text so the user can retype it directly.
            textBox.Focus();
            textBox.SelectAll();
            return false;
        }

        private sealed class VendedorOption
        {
            public VendedorOption(int? id, string display)
            {
                Id = id;
                Display = display;
            }

            public int? Id { get; }

            public string Display { get; }
        }
    }
}
