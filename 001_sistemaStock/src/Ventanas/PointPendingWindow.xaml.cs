/*
 * Shows a grid of Point and QR charge operations that need follow-up, and lets the user query,
 * cancel, resume or discard the selected one. RefrescarAsync fetches pending orders from the
 * backend client and reads local pending charges through an optional callback. It merges both
 * lists by operation id and binds the result as FilaPendiente rows. Each button handler acts on
 * the selected row through the client or a host-supplied callback, refreshes, then writes its own
 * summary so the refresh text does not replace it. ActualizarAcciones recomputes button state
 * after each selection change and each action.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Ventanas
{
    /// <summary>
    /// Lista las operaciones de Point que requieren seguimiento y permite
    /// consultar o cancelarlas sin tocar stock, caja ni la venta por error.
    /// </summary>
    public partial class PointPendingWindow : Window
    {
        /// <summary>
        /// Null when the parameterless constructor is used; every operation then resolves the
        /// client at call time through TryGetCliente, so a client registered later is still picked
        /// up.
        /// </summary>
        private readonly IPointBackendClient? _cliente;
        /// <summary>
        /// Optional host callback; when null the resume button is collapsed and the guide text for
        /// finished payments omits the resume hint.
        /// </summary>
        private readonly Func<PointOrderDto, Task>? _reanudarRegistro;
        /// <summary>
        /// Optional source of pending charges known on this machine; its rows survive a failed
        /// server query.
        /// </summary>
        private readonly Func<Task<IReadOnlyList<PointOrderDto>>>? _pendientesLocales;
        /// <summary>
        /// Reentrancy flag: 1 while a refresh runs, 0 otherwise, swapped atomically with
        /// Interlocked.
        /// </summary>
        private int _refrescoEnCurso;

        /// <summary>
        /// Operaciones sin orden que el usuario puede quitar. Recibe el identificador
        /// de la operación y devuelve <c>true</c> si el servidor lo quitó.
        /// </summary>
        public Func<string, Task<bool>>? QuitarBorrador { get; set; }

        /// <summary>
        /// Consulta Point y deja el caso listo según el resultado. Devuelve el estado a
        /// mostrar, o <c>null</c> si hay que consultar el identificador directamente.
        /// </summary>
        public Func<string, Task<PointCheckoutState?>>? ResolverOperacion { get; set; }

        /// <summary>
        /// Passes a null client, so availability is decided per call by the service provider
        /// lookup.
        /// </summary>
        public PointPendingWindow()
            : this(cliente: null, reanudarRegistro: null)
        {
        }

        public PointPendingWindow(IPointBackendClient cliente)
            : this(cliente, reanudarRegistro: null)
        {
        }

        public PointPendingWindow(IPointBackendClient cliente, Func<PointOrderDto, Task>? reanudarRegistro)
            : this(cliente, reanudarRegistro, null)
        {
        }

        /// <summary>
        /// All shorter constructors chain here.
        /// </summary>
        public PointPendingWindow(
            IPointBackendClient cliente,
            Func<PointOrderDto, Task>? reanudarRegistro,
            Func<Task<IReadOnlyList<PointOrderDto>>>? pendientesLocales)
        {
            // InitializeComponent must run first because the named controls used by the handlers
            // are created by it.
            InitializeComponent();
            _cliente = cliente;
            _reanudarRegistro = reanudarRegistro;
            _pendientesLocales = pendientesLocales;
            // The first refresh runs once the window is loaded and the grid exists, not in the
            // constructor.
            Loaded += async (_, _) => await RefrescarAsync();
        }

        public async Task RefrescarAsync()
        {
            // Exchange returns the previous value, so a second call made while a refresh is
            // running returns immediately instead of waiting for the running one to finish.
            if (Interlocked.Exchange(ref _refrescoEnCurso, 1) == 1)
                return;

            try
            {
                // Without a client there is nothing to query, so the grid is cleared and the
                // buttons are recomputed for an empty selection.
                var cliente = _cliente ?? TryGetCliente();
                if (cliente == null)
                {
                    GridPendientes.ItemsSource = null;
                    MostrarResumen("La integración con Mercado Pago Point todavía no está disponible en esta instalación.", error: true);
                    ActualizarAcciones();
                    return;
                }

                // Disabled for the duration of the query and restored in the finally block even if
                // merging throws.
                BtnActualizar.IsEnabled = false;
                try
                {
                    MostrarResumen("Consultando operaciones…", error: false);
                    // Starts empty so a failed remote query still lets the local charges be merged
                    // and shown.
                    IReadOnlyList<PointOrderDto> remotas = Array.Empty<PointOrderDto>();
                    string? avisoConsulta = null;
                    try
                    {
                        remotas = await cliente.GetPendingAsync();
                    }
                    catch (Exception)
                    {
                        // Only a warning is logged and the exception is not passed on; the failure
                        // surfaces as the summary text.
                        AppLog.Advertencia(
                            "MercadoPagoPoint",
                            "Pendientes",
                            "No se pudieron consultar las operaciones pendientes de Point.",
                            resultado: "FALLA");
                        avisoConsulta = "No se pudo consultar Mercado Pago.";
                    }

                    IReadOnlyList<PointOrderDto> locales = Array.Empty<PointOrderDto>();
                    if (_pendientesLocales != null)
                    {
                        try
                        {
                            locales = await _pendientesLocales();
                        }
                        catch (Exception)
                        {
                            // The ??= keeps the server failure message when both sources fail, so
                            // only one notice is shown.
                            avisoConsulta ??= "No se pudieron leer los cobros locales.";
                        }
                    }

                    // Incluso cuando la consulta al servidor falla, los cobros conocidos de
                    // esta PC siguen visibles: son justamente los que más importa revisar.
                    var filas = FusionarPendientes(remotas, locales)
                        .Select(orden => new FilaPendiente(orden))
                        .ToList();
                    // Replacing ItemsSource rebuilds the rows, so any previous selection no longer
                    // refers to a current row.
                    GridPendientes.ItemsSource = filas;
                    // A notice turns the summary red. For example, a failed server query with
                    // three local rows shows the notice plus a count of 3 known local charges.
                    if (filas.Count == 0)
                        MostrarResumen(avisoConsulta == null
                            ? "No hay operaciones pendientes de seguimiento."
                            : avisoConsulta + " No hay cobros locales para mostrar.", avisoConsulta != null);
                    else
                        MostrarResumen(avisoConsulta == null
                            ? $"{filas.Count} operación(es) requieren seguimiento."
                            : $"{avisoConsulta} Se muestran {filas.Count} cobro(s) conocidos localmente.", avisoConsulta != null);
                }
                finally
                {
                    BtnActualizar.IsEnabled = true;
                }

                // Recomputed after the new rows are bound so the buttons reflect the current
                // selection.
                ActualizarAcciones();
            }
            finally
            {
                // Cleared in finally so an exception does not leave later refreshes blocked
                // forever.
                Interlocked.Exchange(ref _refrescoEnCurso, 0);
            }
        }

        /// <summary>
        /// Builds one entry per operation id, compared case-insensitively; entries with a blank id
        /// from either source are dropped.
        /// </summary>
        private static List<PointOrderDto> FusionarPendientes(
            IReadOnlyList<PointOrderDto> remotas,
            IReadOnlyList<PointOrderDto> locales)
        {
            // Keys ignore case, so "A1" and "a1" fall into the same entry.
            var porOperacion = new Dictionary<string, PointOrderDto>(StringComparer.OrdinalIgnoreCase);
            // A later remote entry with the same id replaces an earlier one.
            foreach (var remota in remotas)
            {
                if (!string.IsNullOrWhiteSpace(remota.OperationId))
                    porOperacion[remota.OperationId] = remota;
            }

            foreach (var local in locales)
            {
                if (string.IsNullOrWhiteSpace(local.OperationId))
                    continue;

                // Local charges the server does not report are added as their own rows.
                if (!porOperacion.TryGetValue(local.OperationId, out var existente))
                {
                    porOperacion[local.OperationId] = local;
                    continue;
                }

                // El servidor sabe de la operación, pero su estado local puede estar
                // desactualizado: prevalece el estado local conocido en esta PC.
                if (!string.IsNullOrWhiteSpace(local.LocalStatus))
                    existente.LocalStatus = local.LocalStatus;
                // OrderId is only filled from the local copy when the remote one is blank. For
                // example, remote {A1, LocalStatus ordercreated, OrderId empty} plus local {a1,
                // approved, X} yields one row with approved and X.
                if (string.IsNullOrWhiteSpace(existente.OrderId))
                    existente.OrderId = local.OrderId;
            }

            // The merge writes into the remote DTO instances themselves rather than copies.
            return porOperacion.Values.ToList();
        }

        /// <summary>
        /// SetResourceReference binds the brush dynamically, so the colour follows later changes to
        /// the named resource.
        /// </summary>
        private void MostrarResumen(string texto, bool error)
        {
            TxtResumen.Text = texto;
            TxtResumen.SetResourceReference(
                TextBlock.ForegroundProperty,
                error ? "AppDangerForegroundBrush" : "AppMutedTextBrush");
        }

        private void GridPendientes_SelectionChanged(object sender, SelectionChangedEventArgs e)
            => ActualizarAcciones();

        /// <summary>
        /// Runs on every selection change and at the end of every action, so button state always
        /// derives from the selected row.
        /// </summary>
        private void ActualizarAcciones()
        {
            var fila = GridPendientes.SelectedItem as FilaPendiente;
            BtnConsultar.IsEnabled = fila != null && !string.IsNullOrWhiteSpace(fila.Orden.OperationId);
            BtnCancelar.IsEnabled = fila?.PuedeCancelar ?? false;
            // Visibility is read from the property on each call, so assigning QuitarBorrador after
            // load takes effect at the next recompute.
            BtnQuitarBorrador.Visibility = QuitarBorrador == null ? Visibility.Collapsed : Visibility.Visible;
            BtnQuitarBorrador.IsEnabled = QuitarBorrador != null && (fila?.SinOrden ?? false);
            BtnReanudar.Visibility = _reanudarRegistro == null ? Visibility.Collapsed : Visibility.Visible;
            BtnReanudar.IsEnabled = _reanudarRegistro != null && (fila?.PuedeReanudar ?? false);
            TxtGuia.Text = fila == null
                ? "Seleccioná una operación para ver las acciones seguras. Las operaciones aprobadas nunca se descartan ni se vuelven a cobrar."
                : GuiaDeEstado(fila);
        }

        private string GuiaDeEstado(FilaPendiente fila)
        {
            var estado = NormalizarEstado(fila.Orden.Status);
            // A pending cancel request takes precedence over the status text. For example, status
            // "processing" with CancelRequestedAt set shows the waiting-for-confirmation notice,
            // not the "you can cancel" one.
            if (fila.Orden.CancelRequestedAt.HasValue && estado is not ("canceled" or "expired" or "finished"))
                return "Se solicitó la cancelación y Mercado Pago todavía no la confirmó. Actualizá para ver el resultado: no vuelvas a cobrar mientras siga pendiente.";

            return estado switch
            {
                "finished" => _reanudarRegistro == null
                    ? "El pago ya está confirmado: no vuelvas a cobrar esta venta. Completá su registro desde Ventas si quedó pendiente."
                    : "El pago ya está confirmado: no vuelvas a cobrar esta venta. Podés reanudar su registro desde acá.",
                "action_required" => "La terminal pidió una acción (por ejemplo, verificarla). Resolvela en el Point y actualizá: no se resuelve automáticamente desde PRIRATO.",
                "created" or "processing" => "Podés solicitar la cancelación. La confirmación puede demorar: la operación no se marca como cancelada hasta que Mercado Pago lo informe.",
                "canceled" or "expired" => "La operación ya terminó. No hace falta ninguna acción.",
                "failed" => "El cobro no se completó. Si la venta sigue pendiente, podés intentar un cobro nuevo desde Ventas.",
                _ => "Verificá el estado en Mercado Pago antes de repetir un cobro parecido."
            };
        }

        /// <summary>
        /// Trimming and lowercasing let " Finished " and "finished" match the same switch arms.
        /// </summary>
        private static string NormalizarEstado(string? estado)
            => (estado ?? string.Empty).Trim().ToLowerInvariant();

        /// <summary>
        /// Maps known statuses to Spanish labels; a blank or null status hits the "" arm, and any
        /// other value is shown trimmed but with its original case.
        /// </summary>
        private static string DescribirEstado(string? estado)
            => NormalizarEstado(estado) switch
            {
                "created" => "Creada, esperando la terminal",
                "processing" => "En proceso en la terminal",
                "action_required" => "Requiere una acción en la terminal",
                "finished" => "Pago confirmado",
                "canceled" => "Cancelada",
                "expired" => "Vencida",
                "failed" => "Rechazada o fallida",
                "" => "Sin estado informado",
                _ => estado!.Trim()
            };

        private async void BtnActualizar_Click(object sender, RoutedEventArgs e)
            => await RefrescarAsync();

        private async void BtnConsultar_Click(object sender, RoutedEventArgs e)
        {
            // Ignores clicks without a selected row or without an operation id, since the backend
            // is queried by that id.
            if (GridPendientes.SelectedItem is not FilaPendiente fila || string.IsNullOrWhiteSpace(fila.Orden.OperationId))
                return;

            var cliente = _cliente ?? TryGetCliente();
            if (cliente == null)
            {
                MostrarResumen("La integración con Mercado Pago Point todavía no está disponible en esta instalación.", error: true);
                return;
            }

            BtnConsultar.IsEnabled = false;
            try
            {
                // The host resolver is tried first; a null result falls through to a direct order
                // lookup.
                if (ResolverOperacion != null)
                {
                    var resuelto = await ResolverOperacion(fila.Orden.OperationId!);
                    if (resuelto != null)
                    {
                        // The refresh comes before the message because RefrescarAsync writes its
                        // own summary.
                        await RefrescarAsync();
                        // An Unknown phase is shown as an error so the user does not charge again;
                        // the order_not_found detail means the charge never reached the service.
                        MostrarResumen(
                            resuelto.StatusDetail == "request_rejected:order_not_found"
                                ? "Mercado Pago nunca recibió este cobro: no se cobró nada. Se quitó de las operaciones pendientes."
                                : resuelto.Phase == PointCheckoutPhase.Unknown
                                    ? "Mercado Pago todavía no confirma el resultado. No vuelvas a cobrar este importe; consultá de nuevo en unos minutos."
                                    : "Estado actualizado con la última respuesta de Mercado Pago.",
                            resuelto.Phase == PointCheckoutPhase.Unknown);
                        return;
                    }
                }
                var actualizada = await cliente.GetOrderAsync(fila.Orden.OperationId!);
                await RefrescarAsync();
                // The SinOrden check uses the row selected before the refresh. A missing order for
                // a draft is informational, while a missing order for a sent charge is an error.
                MostrarResumen(actualizada == null
                    ? (fila.SinOrden
                        ? "Mercado Pago no tiene ninguna orden para esta operación: no se cobró nada por ella."
                        : "No se pudo consultar esa operación en Mercado Pago.")
                    : "Estado actualizado con la última respuesta de Mercado Pago.",
                    actualizada == null && !fila.SinOrden);
            }
            catch (Exception ex)
            {
                AppLog.Error("MercadoPagoPoint", "ConsultarOperacion", "No se pudo consultar una operación pendiente de Point.", ex);
                MostrarResumen("No se pudo consultar la operación. Intentá de nuevo.", error: true);
            }
            finally
            {
                // The button was disabled during the call; this recomputes it from whatever is
                // selected now that the rows have been replaced.
                ActualizarAcciones();
            }
        }

        private async void BtnReanudar_Click(object sender, RoutedEventArgs e)
        {
            // PuedeReanudar only checks for a finished remote status.
            if (_reanudarRegistro == null || GridPendientes.SelectedItem is not FilaPendiente fila || !fila.PuedeReanudar)
                return;

            // Any answer other than Yes, including closing the dialog, leaves everything
            // untouched.
            if (CustomMessageBox.Show("El pago ya está aprobado. Se reanudará el registro de la venta sin enviar un cobro nuevo. ¿Continuar?", "Reanudar registro", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            BtnReanudar.IsEnabled = false;
            try
            {
                // The callback receives the DTO of the selected row, not a copy fetched afresh.
                await _reanudarRegistro(fila.Orden);
                await RefrescarAsync();
                MostrarResumen("El registro de la venta se reanudó correctamente.", error: false);
            }
            catch (Exception ex)
            {
                AppLog.Error("MercadoPagoPoint", "ReanudarRegistro", "No se pudo reanudar el registro de una venta cobrada con Point.", ex);
                MostrarResumen("No se pudo reanudar el registro. Revisá el estado antes de reintentar; el pago no se vuelve a cobrar.", error: true);
            }
            finally
            {
                ActualizarAcciones();
            }
        }

        private async void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            // Only rows in created or processing state that have an operation id can be cancelled.
            if (GridPendientes.SelectedItem is not FilaPendiente fila || !fila.PuedeCancelar || string.IsNullOrWhiteSpace(fila.Orden.OperationId))
                return;

            if (CustomMessageBox.Show(
                    "Se solicitará a Mercado Pago la cancelación de esta operación. La confirmación puede demorar y la orden no se marca como cancelada hasta que Mercado Pago informe el resultado.",
                    "Cancelar operación",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            // The client is resolved after the confirmation dialog, so the unavailable notice only
            // appears once the user has agreed.
            var cliente = _cliente ?? TryGetCliente();
            if (cliente == null)
            {
                MostrarResumen("La integración con Mercado Pago Point todavía no está disponible en esta instalación.", error: true);
                return;
            }

            BtnCancelar.IsEnabled = false;
            try
            {
                var resultado = await cliente.CancelOrderAsync(fila.Orden.OperationId!);
                await RefrescarAsync();
                // A null result normalises to an empty string and is reported like an unconfirmed
                // request, not as an error.
                var estado = NormalizarEstado(resultado?.Status);
                MostrarResumen(
                    estado == "canceled"
                        ? "Mercado Pago confirmó la cancelación."
                        : "Se solicitó la cancelación; todavía no está confirmada. Actualizá para ver el resultado.",
                    error: false);
            }
            catch (Exception ex)
            {
                AppLog.Error("MercadoPagoPoint", "CancelarOperacion", "No se pudo solicitar la cancelación de una operación de Point.", ex);
                MostrarResumen("No se pudo solicitar la cancelación. Intentá de nuevo.", error: true);
            }
            finally
            {
                ActualizarAcciones();
            }
        }

        private void BtnCerrar_Click(object sender, RoutedEventArgs e) => Close();

        private async void BtnQuitarBorrador_Click(object sender, RoutedEventArgs e)
        {
            // Only prepared drafts with no remote order qualify, matching the SinOrden rule that
            // enables the button.
            if (QuitarBorrador == null || GridPendientes.SelectedItem is not FilaPendiente fila || !fila.SinOrden
                || string.IsNullOrWhiteSpace(fila.Orden.OperationId))
                return;

            if (CustomMessageBox.Show(
                    "Se quitará el borrador local de esta operación. Mercado Pago no tiene ninguna orden para ella y no se cobró nada. No se puede deshacer.",
                    "Quitar borrador",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            BtnQuitarBorrador.IsEnabled = false;
            try
            {
                // A false return means the host refused to remove it; it is shown as an error and
                // the row remains after the refresh.
                var quitado = await QuitarBorrador.Invoke(fila.Orden.OperationId!);
                await RefrescarAsync();
                MostrarResumen(quitado ? "Se quitó el borrador local." : "No se quitó: la operación tiene un cobro o una venta asociada, o Mercado Pago ya tiene una orden.", error: !quitado);
            }
            catch (Exception ex)
            {
                AppLog.Error("MercadoPagoPoint", "QuitarBorrador", "No se pudo quitar un borrador Point sin orden.", ex);
                MostrarResumen("No se pudo quitar el borrador. Verificá la conexión e intentá de nuevo.", error: true);
            }
            finally
            {
                ActualizarAcciones();
            }
        }

        /// <summary>
        /// Returns null when there is no service provider, the service is not registered, or
        /// resolution throws; callers treat all three as an unavailable integration.
        /// </summary>
        private static IPointBackendClient? TryGetCliente()
        {
            try
            {
                return App.ServiceProvider?.GetService<IPointBackendClient>();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Read-only wrapper that exposes a DTO as display text for grid binding; blank text values
        /// become "—".
        /// </summary>
        private sealed class FilaPendiente
        {
            public FilaPendiente(PointOrderDto orden)
            {
                Orden = orden ?? throw new ArgumentNullException(nameof(orden));
            }

            public PointOrderDto Orden { get; }

            public string OperationId => Texto(Orden.OperationId);
            public string OrderId => Texto(Orden.OrderId);
            public string PaymentId => Texto(Orden.PaymentId);
            public string StatusDetail => Texto(Orden.StatusDetail);

            /// <summary>
            /// Codes are matched after lowercasing only, without trimming, and any unlisted code
            /// shows "—".
            /// </summary>
            public string LocalStatus
                => (Orden.LocalStatus ?? string.Empty).ToLowerInvariant() switch
                {
                    "prepared" => "Preparado",
                    "ordercreated" => "Enviado",
                    "approved" => "Pago confirmado",
                    "approvedpendingpersistence" => "Falta registrar venta",
                    "persisted" => "Registrado",
                    "unknown" => "Requiere verificación",
                    "actionrequired" => "Revisar terminal",
                    "rejected" => "Rechazado",
                    "canceled" => "Cancelado",
                    "expired" => "Vencido",
                    _ => "—"
                };

            public string VentaId => Texto(Orden.VentaId);

            /// <summary>
            /// Un borrador preparado que nunca llegó a crearse en Mercado Pago.
            /// </summary>
            public bool SinOrden
                => string.IsNullOrWhiteSpace(Orden.OrderId) && NormalizarEstado(Orden.LocalStatus) == "prepared";
            public string MedioTexto => Orden.EsQr ? "QR" : "Point";
            public string EstadoTexto
            {
                get
                {
                    // The draft text wins over the QR and status texts, since a draft has no
                    // remote status worth describing.
                    if (SinOrden)
                        return "Preparada, sin orden en Mercado Pago";
                    if (Orden.EsQr)
                    {
                        var estado = NormalizarEstado(Orden.Status);
                        if (estado is "created" or "processing")
                            return "Esperando el pago con QR";
                    }

                    return DescribirEstado(Orden.Status);
                }
            }
            /// <summary>
            /// Formats with two decimals in the current culture and appends the currency when
            /// present. For example, 1234.5 and "ARS" in a culture with dot grouping and comma
            /// decimals gives "1.234,50 ARS".
            /// </summary>
            public string MontoTexto => Orden.Amount.ToString("N2", CultureInfo.CurrentCulture)
                + (string.IsNullOrWhiteSpace(Orden.Currency) ? string.Empty : " " + Orden.Currency);

            public bool PuedeCancelar
            {
                get
                {
                    // A draft has no remote operation to cancel, whatever its status field says.
                    if (SinOrden)
                        return false; // no hay operación remota que cancelar

                    var estado = NormalizarEstado(Orden.Status);
                    return estado is "created" or "processing";
                }
            }

            /// <summary>
            /// Depends only on the remote status, not on the local one.
            /// </summary>
            public bool PuedeReanudar => NormalizarEstado(Orden.Status) == "finished";

            private static string Texto(string? valor)
                => string.IsNullOrWhiteSpace(valor) ? "—" : valor!;
        }
    }
}
