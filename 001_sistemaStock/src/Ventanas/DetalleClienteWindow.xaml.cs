/*
 * Shows one customer's current-account screen: the customer, their balance, their credit limit and
 * the movements in a date range. Every refresh goes through CargarDatosFiltradosAsync, which reads
 * the two date pickers. It reloads the customer, the balance and the movement list, and the two
 * property setters then raise change events for the values computed from them. Buttons change the
 * date range, register payments or adjustments, edit the limit, void movements, open sale details,
 * print, or send a PDF of the listed movements by email. After any successful write the screen
 * reloads.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Ventanas
{
    public partial class DetalleClienteWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Taken from App.ServiceProvider in the constructor and used for every database read and
        /// write in the window.
        /// </summary>
        private readonly IDatabaseHelper _dbHelper;
        /// <summary>
        /// The customer this window shows, fixed at construction. Every query and write uses it.
        /// </summary>
        private readonly int _clienteId;
        private Cliente _clienteActual;
        private decimal _saldoActual;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Setting it also notifies DisponibleDisplay, because the available amount is computed
        /// from this balance.
        /// </summary>
        public decimal SaldoActual
        {
            get => _saldoActual;
            set
            {
                _saldoActual = value;
                OnPropertyChanged(nameof(SaldoActual));
                OnPropertyChanged(nameof(DisponibleDisplay)); // Actualiza el cálculo dependiente
            }
        }

        /// <summary>
        /// Setting it notifies both display strings, since both read the credit limit of this
        /// instance.
        /// </summary>
        public Cliente Cliente
        {
            get => _clienteActual;
            set
            {
                _clienteActual = value;
                OnPropertyChanged(nameof(Cliente));
                OnPropertyChanged(nameof(LimiteCreditoDisplay));
                OnPropertyChanged(nameof(DisponibleDisplay));
            }
        }

        /// <summary>
        /// With no customer loaded, or a customer with a null LimiteCredito, it shows "Sin Límite".
        /// Otherwise it shows the limit formatted as currency.
        /// </summary>
        public string LimiteCreditoDisplay => _clienteActual?.LimiteCredito.HasValue == true 
            ? _clienteActual.LimiteCredito.Value.ToCurrencyClean() 
            : "Sin Límite";

        /// <summary>
        /// Shows "∞" when there is no customer or no limit. Otherwise it shows the limit minus
        /// SaldoActual; for example, a limit of 10000 and a balance of 2500 give 7500 formatted as
        /// currency.
        /// </summary>
        public string DisponibleDisplay => _clienteActual?.LimiteCredito.HasValue != true 
            ? "∞" 
            : (_clienteActual.LimiteCredito.Value - _saldoActual).ToCurrencyClean();

        /// <summary>
        /// Asked again on every read. This class raises no change event for it.
        /// </summary>
        public bool PuedeEnviarCuentaEmail => PlanGatingHelper.PuedeEnviarCuentaCorrienteEmail();

        /// <summary>
        /// Bound by the view and refilled in place on each reload, so the same collection instance
        /// stays bound.
        /// </summary>
        public ObservableCollection<MovimientoCuentaCorrienteViewModel> Movimientos { get; set; } = new();

        public DetalleClienteWindow(int clienteId)
        {
            InitializeComponent();
            _clienteId = clienteId;
            // Making the window its own DataContext lets the XAML bind directly to SaldoActual,
            // the display strings and Movimientos.
            DataContext = this;
            _dbHelper = App.ServiceProvider.GetRequiredService<IDatabaseHelper>();
            // Loading waits for Loaded so the date pickers can be given their defaults before the
            // first query reads them.
            Loaded += DetalleClienteWindow_Loaded;
        }

        private async void DetalleClienteWindow_Loaded(object sender, RoutedEventArgs e)
        {
            WindowWorkAreaHelper.EnsureVisible(this);
            dpHasta.SelectedDate = DateTime.Today;
            // The pickers must be set before the load, because CargarDatosAsync reads them to
            // build the filter.
            dpDesde.SelectedDate = DateTime.Today.AddYears(-1); // Default 1 año
            await CargarDatosAsync();
        }

        /// <summary>
        /// The single entry point for a refresh. Every caller reloads with whatever range the
        /// pickers show at that moment.
        /// </summary>
        private async Task CargarDatosAsync()
        {
            await CargarDatosFiltradosAsync(dpDesde.SelectedDate, dpHasta.SelectedDate);
        }

        private async Task CargarDatosFiltradosAsync(DateTime? desde, DateTime? hasta)
        {
            // Without this, a date-only "hasta" would end at midnight and leave out that day's
            // movements. For example, 15 March becomes 15 March 23:59:59.9999999.
            if (hasta.HasValue)
            {
                // Hasta se toma como día completo: incluye todos los movimientos
                // del día hasta sus últimos ticks.
                hasta = hasta.Value.Date.AddDays(1).AddTicks(-1);
            }
            try
            {
                var cliente = await _dbHelper.GetClienteByIdAsync(_clienteId);
                // A missing customer closes the window, leaving the old values unchanged.
                if (cliente == null)
                {
                    CustomMessageBox.Show("El cliente no existe.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    Close();
                    return;
                }
                Cliente = cliente;

                var saldo = await _dbHelper.GetSaldoClienteAsync(_clienteId);
                SaldoActual = saldo;

                var movimientos = await _dbHelper.GetMovimientosCuentaCorrienteAsync(_clienteId, desde, hasta);
                Movimientos.Clear();
                
                // Numbers run downward: with three movements, the rows get 3, 2 and 1 in the order
                // the database returned them. The numbers only count within the loaded range.
                int numeroRegistro = movimientos.Count; // Contador dinámico según lo traído de la BD
                foreach (var mov in movimientos)
                {
                    var vm = new MovimientoCuentaCorrienteViewModel(mov);
                    vm.Numero = numeroRegistro--; // Numeración continua dentro del periodo
                    Movimientos.Add(vm);
                }
            }
            catch (Exception ex)
            {
                // Any failure in these steps is reported here. Callers that discard the task
                // therefore still show the error.
                CustomMessageBox.Show($"Error al cargar datos: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void DpFecha_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private async void BtnBuscar_Click(object sender, RoutedEventArgs e)
        {
            await CargarDatosAsync();
        }
        
        /// <summary>
        /// Sets the range from the first day of the current month through today, then reloads
        /// without waiting.
        /// </summary>
        private void BtnFiltroMes_Click(object sender, RoutedEventArgs e)
        {
            var desde = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            dpDesde.SelectedDate = desde;
            dpHasta.SelectedDate = DateTime.Today;
            _ = CargarDatosAsync();
        }

        private void BtnFiltroMesAnt_Click(object sender, RoutedEventArgs e)
        {
            // This steps back one month from today and then takes day 1 of that month. For
            // example, on 15 March the range becomes 1 February through the last day of February,
            // because adding one month and subtracting one day lands on the 28th or 29th.
            var primerDiaMesPasado = DateTime.Today.AddMonths(-1);
            var desde = new DateTime(primerDiaMesPasado.Year, primerDiaMesPasado.Month, 1);
            var hasta = desde.AddMonths(1).AddDays(-1);
            dpDesde.SelectedDate = desde;
            dpHasta.SelectedDate = hasta;
            _ = CargarDatosAsync();
        }

        private void BtnFiltroAnio_Click(object sender, RoutedEventArgs e)
        {
            dpDesde.SelectedDate = new DateTime(DateTime.Today.Year, 1, 1);
            dpHasta.SelectedDate = DateTime.Today;
            _ = CargarDatosAsync();
        }

        private void BtnFiltroTodo_Click(object sender, RoutedEventArgs e)
        {
            // A fixed start of 1 January 2000 stands for "everything". Older movements stay out of
            // the range.
            dpDesde.SelectedDate = new DateTime(2000, 1, 1);
            dpHasta.SelectedDate = DateTime.Today;
            _ = CargarDatosAsync();
        }

        private void BtnRegistrarPago_Click(object sender, RoutedEventArgs e)
        {
            // The dialog is modal. The screen reloads only when it reports OperacionExitosa, so a
            // cancelled dialog leaves the list as it was.
            var win = new RegistrarMovimientoCuentaCorrienteWindow(_clienteId, TipoMovimientoCuenta.Pago)
            {
                Owner = this
            };
            win.ShowDialog();

            if (win.OperacionExitosa)
            {
                _ = CargarDatosAsync();
            }
        }

        private void BtnAjusteManual_Click(object sender, RoutedEventArgs e)
        {
            var win = new RegistrarMovimientoCuentaCorrienteWindow(_clienteId, TipoMovimientoCuenta.AjusteManual)
            {
                Owner = this
            };
            win.ShowDialog();

            if (win.OperacionExitosa)
            {
                _ = CargarDatosAsync();
            }
        }

        private async void BtnEditarLimite_Click(object sender, RoutedEventArgs e)
        {
            // The prompt is prefilled with the current limit in N2 format, or left empty when
            // there is no limit or no customer.
            string input = InputDialog.Prompt("Editar Límite de Crédito", "Ingrese el nuevo límite (o deje vacío para sin límite):", _clienteActual?.LimiteCredito?.ToString("N2", CurrencyFormatter.LocalCulture) ?? "");

            // A null result leaves everything unchanged. An empty or blank answer goes on with a
            // null limit, meaning no limit.
            if (input != null)
            {
                decimal? nuevoLimite = null;
                if (!string.IsNullOrWhiteSpace(input))
                {
                    // The value is parsed with CurrencyFormatter.LocalCulture, the same culture
                    // used to format the prompt's prefilled value.
                    if (decimal.TryParse(input, System.Globalization.NumberStyles.Number, CurrencyFormatter.LocalCulture, out decimal val)) nuevoLimite = val;
                    else
                    {
                        CustomMessageBox.Show("El valor ingresado no es un número válido.");
                        return;
                    }
                }

                try
                {
                    await _dbHelper.UpdateClienteLimiteCreditoAsync(_clienteId, nuevoLimite);
                    // Reloading brings in the stored limit, so both display strings are computed
                    // again from the database value.
                    await CargarDatosAsync(); // Recargar para ver cálculo completo
                }
                catch (Exception ex)
                {
                     CustomMessageBox.Show($"Error al actualizar límite: {ex.Message}");
                }
            }
        }

        private void BtnImprimirResumen_Click(object sender, RoutedEventArgs e)
        {
            // The summary needs both a loaded customer and at least one movement in the current
            // range.
            if (_clienteActual == null || Movimientos.Count == 0)
            {
                CustomMessageBox.Show("No hay datos para generar el resumen.", "Atencion", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // Paper width picks the layout. Widths of 200 or more give A4, widths from 1 to 60
                // give Thermal58, and anything else gives Thermal80. For example, 80 gives
                // Thermal80, and 0 gives Thermal80 as well.
                var format = Settings.Default.PaperWidth >= 200 ? ClienteCuentaPrintFormat.A4 : (Settings.Default.PaperWidth > 0 && Settings.Default.PaperWidth <= 60 ? ClienteCuentaPrintFormat.Thermal58 : ClienteCuentaPrintFormat.Thermal80);
                ReciboCuentaCorrientePdfHelper.GenerarYMostrarResumen(_clienteActual, Movimientos, format);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show($"Error al generar el PDF: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnImprimirCuenta_Click(object sender, RoutedEventArgs e)
        {
            if (_clienteActual == null)
            {
                CustomMessageBox.Show("No hay cliente seleccionado.", "Atencion", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (Movimientos.Count == 0)
            {
                CustomMessageBox.Show("No hay movimientos para imprimir.", "Atencion", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // The print window gets a copy of the list, so a later reload here leaves what it
                // prints unchanged.
                var win = new ClienteCuentaPrintWindow(_clienteActual, Movimientos.ToList())
                {
                    Owner = this
                };
                win.ShowDialog();
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show($"Error al abrir la ventana de impresion: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The checks run in order: a customer, at least one movement, then the plan gate. Then the
        /// address is asked for, validated and saved if requested. Finally the PDF is built, sent
        /// and deleted. Leaving the prompt empty cancels without any message.
        /// </summary>
        private async void BtnEnviarCuentaEmail_Click(object sender, RoutedEventArgs e)
        {
            if (_clienteActual == null)
            {
                CustomMessageBox.Show("No hay cliente seleccionado.", "Atención", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (Movimientos.Count == 0)
            {
                CustomMessageBox.Show("No hay movimientos para enviar.", "Atención", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The plan gate is checked again here instead of relying on PuedeEnviarCuentaEmail.
            // The blocking reason shown comes from the same helper.
            if (!PlanGatingHelper.PuedeEnviarCuentaCorrienteEmail())
            {
                CustomMessageBox.Show(PlanGatingHelper.MotivoBloqueoCuentaCorriente(),
                                      "Envío por email", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Pedir al operador el email del destino (editable). Si el cliente tiene uno cargado, queda precargado.
            var emailCliente = _clienteActual.Email?.Trim() ?? string.Empty;
            var (ingresado, guardarEnCliente) = InputDialog.PromptEmail(
                "Enviar cuenta corriente por email",
                "Revisá o corregí el email antes de enviar el resumen de la cuenta.",
                emailCliente,
                emailCliente,
                mostrarGuardar: true);
            if (string.IsNullOrWhiteSpace(ingresado))
                return;

            var email = ingresado.Trim();
            if (!EsEmailValido(email))
            {
                CustomMessageBox.Show("El email ingresado no es válido.",
                                      "Envío por email", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Guardar el email en la ficha del cliente si el operador tildó la casilla y el valor cambió.
            if (guardarEnCliente && !string.Equals(emailCliente, email, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    _clienteActual.Email = email;
                    await _dbHelper.SaveClienteAsync(_clienteActual, isUpdate: true);
                }
                catch (Exception exSave)
                {
                    AppLog.Advertencia("Clientes", "GuardarEmail",
                        "No se pudo guardar el email del cliente.", "FALLA",
                        extra: new Dictionary<string, string>
                        {
                            ["Error"] = exSave.GetType().Name
                        });
                    // El email no es crítico para el envío: seguimos con el envío igual.
                }
            }

            // The list and the customer are taken as a snapshot before the awaits. A reload that
            // clears Movimientos during the send leaves the PDF contents as they were.
            var movimientos = Movimientos.ToList();
            var cliente = _clienteActual;
            var boton = sender as Button;
            var contenidoOriginal = boton?.Content;
            if (boton != null)
            {
                // The button is disabled while sending to stop a second send. The finally block
                // restores its original content and enables it again on every path.
                boton.IsEnabled = false;
                boton.Content = "Enviando...";
            }
            try
            {
                // The amount in the email is the historic balance of the first listed row. It
                // falls back to SaldoActual only if the list is empty, which the earlier check
                // already rules out.
                var saldoReferencia = movimientos.Count > 0 ? movimientos[0].SaldoHistorico : SaldoActual;
                // Characters that Windows forbids in file names are removed by splitting on them
                // and joining with "_". For example, "A/B" becomes "A_B". A timestamp down to the
                // second is added to the name.
                var pdfPath = System.IO.Path.Combine(
                    System.IO.Path.GetTempPath(),
                    $"Cuenta_CC_{string.Join("_", (cliente.RazonSocial ?? string.Empty).Split(System.IO.Path.GetInvalidFileNameChars()))}_{DateTime.Now:dd-MM-yyyy_HH.mm.ss}.pdf");

                // The PDF is built on a pool thread so the window keeps responding. It uses the
                // snapshot taken above.
                await Task.Run(() =>
                    ReciboCuentaCorrientePdfHelper.GenerarPdf(cliente, movimientos, pdfPath,
                        "Cuenta Corriente - " + cliente.RazonSocial, null));

                var datos = new FacturaEmailDatos
                {
                    NombreComercio = Settings.Default.BusinessName,
                    NombreCliente = cliente.Nombre ?? cliente.RazonSocial,
                    NumeroComprobante = null,
                    Fecha = DateTime.Now.ToString("dd/MM/yyyy HH:mm"),
                    TotalTexto = saldoReferencia.ToCurrencyClean()
                };

                bool ok;
                try
                {
                    ok = await FacturaEmailService.EnviarFacturaAsync(email, datos, pdfPath,
                                                                      tipoDocumento: "cuenta corriente");
                }
                finally
                {
                    // The temporary PDF is deleted whether the send returned or threw. Errors from
                    // the delete are swallowed so they do not hide the send result.
                    try { if (System.IO.File.Exists(pdfPath)) System.IO.File.Delete(pdfPath); }
                    catch { /* basura temporal */ }
                }

                // A false result without an exception only shows a warning. Success is logged with
                // the customer id and the number of movements sent.
                if (ok)
                {
                    AppLog.Info("Clientes", "EnviarCuentaCorriente", "Cuenta corriente enviada por email.", "OK",
                        entidad: "Cliente", entidadId: cliente.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        extra: new Dictionary<string, string>
                        {
                            ["Movimientos"] = movimientos.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        });
                    CustomMessageBox.Show($"Cuenta enviada a {email}.",
                        "Envío por email", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    CustomMessageBox.Show("No se pudo enviar. Revisá la conexión e intentá nuevamente.",
                        "Envío por email", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from building the PDF or sending it end here and are both logged and
                // shown.
                AppLog.Error("Clientes", "EnviarCuentaCorriente", "No se pudo enviar la cuenta corriente por email.", ex,
                    resultado: "FALLA");
                CustomMessageBox.Show($"No se pudo enviar la cuenta: {ex.Message}",
                    "Envío por email", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                if (boton != null)
                {
                    boton.Content = contenidoOriginal;
                    boton.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// The MailAddress constructor throws for text it cannot parse, which maps to false. The
        /// address must also contain both '@' and '.'. For example, "ana@local" parses but is
        /// rejected because it has no dot.
        /// </summary>
        private static bool EsEmailValido(string email)
        {
            try { var _ = new System.Net.Mail.MailAddress(email); return email.Contains('@') && email.Contains('.'); }
            catch { return false; }
        }

        private async void BtnAnularMovimiento_Click(object sender, RoutedEventArgs e)
        {
            if (dgMovimientos.SelectedItem is MovimientoCuentaCorrienteViewModel mov)
            {
                await ProcesarAnulacionAsync(mov);
            }
            else
            {
                CustomMessageBox.Show("Por favor, seleccione un movimiento de la lista.", "Atención", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Handler for the void button inside a row. It gets the movement from the button's
        /// DataContext instead of the selection, which may point to another row.
        /// </summary>
        private async void BtnAnularMovimientoCol_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is MovimientoCuentaCorrienteViewModel mov)
            {
                await ProcesarAnulacionAsync(mov);
            }
        }

        private async void BtnVerDetalleMovimiento_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is MovimientoCuentaCorrienteViewModel mov)
            {
                await MostrarDetalleVentaAsync(mov);
            }
        }

        /// <summary>
        /// A double-click that starts inside any button in the grid is ignored. Otherwise clicking
        /// a row button would also open the detail.
        /// </summary>
        private async void DgMovimientos_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var dependencyObject = e.OriginalSource as DependencyObject;
            if (VisualTreeHelpers.FindAncestor<System.Windows.Controls.Primitives.ButtonBase>(dependencyObject) != null)
                return;

            if (dgMovimientos.SelectedItem is MovimientoCuentaCorrienteViewModel mov)
                await MostrarDetalleVentaAsync(mov);
        }

        private async void MenuVerDetalleMovimiento_Click(object sender, RoutedEventArgs e)
        {
            if (dgMovimientos.SelectedItem is MovimientoCuentaCorrienteViewModel mov)
            {
                await MostrarDetalleVentaAsync(mov);
            }
            else
            {
                CustomMessageBox.Show("Por favor, seleccione un movimiento de la lista.", "Atención", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private async Task MostrarDetalleVentaAsync(MovimientoCuentaCorrienteViewModel movimiento)
        {
            // Only movements marked viewable and tied to a positive sale id have a detail to open.
            // The message covers every other case.
            if (!movimiento.PuedeVerDetalle || !movimiento.VentaId.HasValue || movimiento.VentaId.Value <= 0)
            {
                CustomMessageBox.Show("Este movimiento no tiene productos asociados. Sólo las ventas se pueden abrir con su detalle; un pago, un ajuste o una nota no registran renglones propios.",
                    "Cuenta corriente", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                await VentaDetalleConsulta.MostrarAsync(_dbHelper, movimiento.VentaId.Value, this,
                                                        _clienteActual);
            }
            catch (OperationCanceledException)
            {
                // El usuario cerró la ventana antes de que terminara la carga.
            }
            catch (sistemaStock.Helpers.DocumentOriginChangedException)
            {
                // La sincronización cambió el origen entre el click y la lectura
                // del detalle.
                CustomMessageBox.Show("Los datos cambiaron de origen mientras se abría el detalle. Cerrá y volvé a intentar.",
                    "Cuenta corriente", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show($"No se pudo abrir el detalle de la venta: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async Task ProcesarAnulacionAsync(MovimientoCuentaCorrienteViewModel mov)
        {
            // The check is a case-sensitive substring match on the description. Both an earlier
            // voiding entry and a movement marked as already voided are refused before any
            // confirmation.
            if (mov.Descripcion != null && mov.Descripcion.Contains("Anulación"))
            {
                CustomMessageBox.Show("Este movimiento ya es una anulación o ya ha sido anulado.", "Operación no permitida", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var mensaje = $"N° de movimiento: {mov.Numero}\n" +
                          $"Fecha: {mov.Fecha:dd/MM/yyyy HH:mm}\n" +
                          $"Concepto: {mov.Descripcion}\n" +
                          $"Importe: {mov.Importe.ToCurrencyClean()}";

            // Nothing is written unless the user answers Yes. The text lists the movement's
            // number, date, concept and amount so the user can confirm the right row.
            if (CustomMessageBox.Show(
                "¿Está seguro que desea ANULAR el siguiente registro?\n\n" + mensaje + "\n\nSe compensará el saldo y, si el pago tiene un movimiento de caja vinculado, también su importe en caja. Si esa caja está cerrada, no se realizará la anulación. Esta acción corrige el registro; verificá también la devolución real del dinero.",
                "Confirmar Anulación Detallada", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                try
                {
                    // After the database voids the movement, a reload shows both the offsetting
                    // entry and the recomputed balance.
                    await _dbHelper.AnularMovimientoCuentaCorrienteAsync(mov.Id);
                    await CargarDatosAsync();
                }
                catch (InvalidOperationException offlineEx) when (IsOfflineCloudWriteBlocked(offlineEx))
                {
                    CustomMessageBox.Show(offlineEx.Message, "Escritura sin conexión", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    CustomMessageBox.Show($"Error al anular: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Delegates the decision to CloudOfflinePolicyHelper, so the catch above follows that
        /// helper's rule.
        /// </summary>
        private static bool IsOfflineCloudWriteBlocked(InvalidOperationException ex)
        {
            return CloudOfflinePolicyHelper.EsBloqueoDeEscrituraOffline(ex);
        }

        /// <summary>
        /// Raises PropertyChanged for a single name. The setters call it once for each property
        /// that depends on them.
        /// </summary>
        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
