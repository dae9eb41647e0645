using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Ventanas
{
    /// <summary>
    /// Sección del cobro con QR de Mercado Pago: muestra el estado del vínculo, enciende o apaga
    /// el cobro en esta PC, arma la sucursal y la caja (ubicando la sucursal a partir de la
    /// dirección o de la localidad) y guarda la placa con el QR para el mostrador.
    /// </summary>
    public partial class MpQrIntegrationControl : UserControl
    {
        // Se cancela al cerrar el control: nada de pintar sobre una ventana que ya no está.
        private CancellationTokenSource _vidaCts = new();
        private MpQrLocalConfig _config = new();
        private readonly DispatcherTimer _debounce;
        private readonly DispatcherTimer _debounceCalle;
        private CancellationTokenSource? _localidadCts;
        private CancellationTokenSource? _direccionCts;
        private CancellationTokenSource? _callesCts;
        private int _refrescoEnCurso;
        private bool _ocupado;
        private bool _ignorarSwitch;
        /// <summary>
        /// Mientras se marca por código el medio de exhibición guardado, el cambio no debe
        /// volver a guardarse.
        /// </summary>
        private bool _ignorarModoQr = true;
        private bool _ignorarTextoLocalidad;
        private bool _ignorarTextoCalle;

        /// <summary>La ayuda sobre el QR cuando todavía no hay una caja lista para cobrar.</summary>
        private const string DetalleSinCaja =
            "Mostrá un QR para que tu cliente pague con la app de Mercado Pago. No necesitás lector.";

        /// <summary>Espera breve mientras se escribe, antes de consultar el autocompletado.</summary>
        private static readonly TimeSpan AutocompleteDebounce = TimeSpan.FromMilliseconds(300);

        /// <summary>Elemento de la lista de sucursales: una existente o la opción de crear una nueva.</summary>
        private sealed class SucursalItem
        {
            /// <summary>
            /// This single shared instance stands for "create a new one". Selection checks compare
            /// against it by reference or through EsNueva.
            /// </summary>
            public static readonly SucursalItem Nueva = new(null);
            public SucursalItem(MpQrStoreDto? dto)
            {
                Dto = dto;
                // The label prefers Name and falls back to Id, then appends the address when there
                // is one. For example, Name "Centro" with AddressLine "Mitre 100" gives "Centro ·
                // Mitre 100", and an empty Name with Id "123" gives "123".
                Etiqueta = dto == null
                    ? "Nueva sucursal"
                    : string.IsNullOrWhiteSpace(dto.AddressLine) ? (string.IsNullOrWhiteSpace(dto.Name) ? dto.Id : dto.Name)
                      : (string.IsNullOrWhiteSpace(dto.Name) ? dto.Id : dto.Name) + " · " + dto.AddressLine;
            }
            public MpQrStoreDto? Dto { get; }
            public bool EsNueva => Dto == null;
            public string Etiqueta { get; }
        }

        /// <summary>Elemento del autocompletado de localidad (Georef es quien lo alimenta).</summary>
        private sealed class LocalidadItem
        {
            public LocalidadItem(GeorefLocality dto)
            {
                Dto = dto;
                Etiqueta = string.IsNullOrWhiteSpace(dto.Province)
                    ? dto.Name
                    : dto.Name + ", " + dto.Province;
            }
            public GeorefLocality Dto { get; }
            public string Etiqueta { get; }
        }

        /// <summary>Elemento del autocompletado de calle y número.</summary>
        private sealed class CalleItem
        {
            public CalleItem(GeorefAddressSuggestion dto)
            {
                Dto = dto;
                // Una calle sin número deja a la sucursal en el eje de la calle: se le pide al
                // titular que agregue la altura.
                Etiqueta = dto.Number.HasValue ? dto.Normalized : dto.Normalized + " (agregá la altura)";
            }
            public GeorefAddressSuggestion Dto { get; }
            public string Etiqueta { get; }
        }

        public MpQrIntegrationControl()
        {
            InitializeComponent();

            // Background priority lets the tick run after pending input and layout work. Each
            // keystroke restarts the 300 ms wait, so the search only runs once typing pauses.
            _debounce = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = AutocompleteDebounce };
            _debounce.Tick += async (_, _) =>
            {
                _debounce.Stop();
                await BuscarLocalidadesAsync();
            };
            _debounceCalle = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = AutocompleteDebounce };
            _debounceCalle.Tick += async (_, _) =>
            {
                _debounceCalle.Stop();
                await BuscarCallesAsync();
            };
            Loaded += async (_, _) =>
            {
                if (_vidaCts.IsCancellationRequested) _vidaCts = new CancellationTokenSource();
                await RefrescarAsync();
            };
            // _vidaCts is cancelled on unload and recreated on the next Loaded, so operations
            // started after loading again are not cancelled from the start.
            Unloaded += (_, _) => { _debounce.Stop(); _debounceCalle.Stop(); _localidadCts?.Cancel(); _callesCts?.Cancel(); _direccionCts?.Cancel(); _vidaCts.Cancel(); };
        }

        /// <summary>
        /// Reconsulta el estado y acomoda el panel. Se llama al cargarse el control.
        /// </summary>
        public async Task RefrescarAsync(CancellationToken ct = default)
        {
            // Un solo refresco a la vez.
            if (Interlocked.Exchange(ref _refrescoEnCurso, 1) == 1) return;
            // Either token stops the refresh: the caller's token, or _vidaCts when the control is
            // unloaded. The linked source is disposed when the method ends.
            using var vida = CancellationTokenSource.CreateLinkedTokenSource(ct, _vidaCts.Token);
            try
            {
                if (!BusinessRegion.IsConfigured)
                {
                    AplicarVisibilidad(MpQrVisibility.Hidden);
                    return;
                }

                var cliente = TryGetCliente();
                if (cliente is null)
                {
                    AplicarVisibilidad(MpQrVisibility.Hidden);
                    return;
                }

                try
                {
                    var status = await cliente.GetStatusAsync(vida.Token);
                    var visibilidad = MpQrSetupState.GetVisibility(
                        BusinessRegion.IsUruguay, BusinessRegion.IsConfigured,
                        status?.Linked ?? false, status?.QrEnabled ?? false, status?.AccountCurrency);
                    AplicarVisibilidad(visibilidad, status?.AccountCurrency);

                    // El estado guardado de esta PC solo se refleja cuando no está abierta la
                    // configuración: si el titular ya eligió otra opción, no se le pisa al volver.
                    if (visibilidad == MpQrVisibility.Available && !PanelConfiguracionAbierto)
                    {
                        // The saved state is reloaded from disk on every successful refresh. That
                        // way changes written by another run show up here.
                        _config = MpQrLocalConfig.Load();
                        MostrarGuardado();
                    }
                }
                catch (OperationCanceledException)
                {
                    // Se canceló esta carga (se cerró la ventana o se pidió un cambio): nada que pintar.
                }
                catch (Exception ex)
                {
                    AppLog.Advertencia("MercadoPagoQr", "ConsultarEstado",
                        "No se pudo consultar el estado del cobro con QR.", resultado: "FALLA",
                        extra: MpDiagnostics.BuildExtra(null, ex));
                    // Falla transitoria: no esconde la sección ni borra una caja ya guardada; informa.
                    AplicarVisibilidad(MpQrVisibility.Available);
                    AplicarDisponibilidad(false);
                    // The error text is set last, after both calls above have finished changing
                    // the panel.
                    AplicarMensaje(MpQrSetupState.DescribeError(ex), error: true);
                }
            }
            catch (Exception)
            {
                // Un refresco que falla no interrumpe la ventana.
            }
            finally
            {
                // The flag is reset in finally so early returns and exceptions still allow the
                // next refresh. Without this reset, a single failure would block every later
                // refresh.
                Interlocked.Exchange(ref _refrescoEnCurso, 0);
            }
        }

        /// <summary>
        /// Acomoda la sección según el caso. Cuando la cuenta vinculada es de otro país, el aviso
        /// nombra la divisa de esa cuenta que llega desde el backend.
        /// </summary>
        internal void AplicarVisibilidad(MpQrVisibility visibilidad, string? monedaCuenta = null)
        {
            var uruguay = BusinessRegion.IsUruguay;

            Visibility = visibilidad == MpQrVisibility.Hidden ? Visibility.Collapsed : Visibility.Visible;

            var divisaIncorrecta = visibilidad == MpQrVisibility.WrongAccountCountry;
            var faltaVincular = visibilidad == MpQrVisibility.NeedsLink || divisaIncorrecta;
            txtVincular.Visibility = faltaVincular ? Visibility.Visible : Visibility.Collapsed;
            txtVincular.Text = divisaIncorrecta
                ? MpQrCheckoutRules.DescribeAccountCurrencyMismatch((monedaCuenta ?? "").Trim().ToUpperInvariant(), MpQrCheckoutRules.CurrencyFor(uruguay))
                : MpQrSetupState.DescribeNeedsLink();
            txtVincular.SetResourceReference(TextBlock.ForegroundProperty,
                divisaIncorrecta ? "AppDangerForegroundBrush" : "AppMutedTextBrush");

            var mostrarPrincipal = visibilidad == MpQrVisibility.Available;
            panelPrincipal.Visibility = mostrarPrincipal ? Visibility.Visible : Visibility.Collapsed;
            swQr.Visibility = mostrarPrincipal ? Visibility.Visible : Visibility.Collapsed;
            panelListo.Visibility = Visibility.Collapsed;
            txtDetalle.Text = DetalleSinCaja;
            AplicarDisponibilidad(true);
        }

        /// <summary>
        /// Habilita o no el interruptor. Sin disponibilidad se esconden además las acciones que
        /// pisan el guardado; el estado guardado del QR en esta PC se conserva.
        /// </summary>
        private void AplicarDisponibilidad(bool disponible)
        {
            swQr.IsEnabled = disponible;
            if (disponible) return;

            panelListo.Visibility = Visibility.Collapsed;
            panelConfiguracion.Visibility = Visibility.Collapsed;
            btnDescargarQr.Visibility = Visibility.Collapsed;
            btnCambiar.Visibility = Visibility.Collapsed;
        }

        private bool PanelConfiguracionAbierto => panelConfiguracion.Visibility == Visibility.Visible;

        // ---------------------------------------------------------------
        // Estado de esta PC
        // ---------------------------------------------------------------

        /// <summary>
        /// Pinta lo que hay guardado en esta PC. No consulta la red — el estado del vínculo y de
        /// QR lo consulta <see cref="RefrescarAsync"/> — para que el panel abra al instante.
        /// </summary>
        internal void MostrarGuardado()
        {
            SetSwitch(_config.Enabled);

            var cajaLista = _config.ListoParaCobrar;
            panelListo.Visibility = cajaLista ? Visibility.Visible : Visibility.Collapsed;
            txtDetalle.Text = cajaLista ? MpQrSetupState.DescribeCaja(_config) : DetalleSinCaja;
            panelConfiguracion.Visibility = Visibility.Collapsed;

            panelModoQr.Visibility = cajaLista ? Visibility.Visible : Visibility.Collapsed;
            SetModoQr(_config.UsarQrImpreso);
            var reutilizable = MpQrSetupState.CanReuseSavedCaja(_config);
            btnDescargarQr.Visibility = reutilizable && MpQrPlaca.ResolveImageUrl(_config) != null ? Visibility.Visible : Visibility.Collapsed;
            btnCambiar.Visibility = reutilizable ? Visibility.Visible : Visibility.Collapsed;

            if (!_config.Enabled && reutilizable)
                AplicarMensaje($"El cobro con QR está apagado en esta PC. Tu caja «{_config.CajaName}» quedó guardada.", error: false);
            else
                AplicarMensaje("", error: false);
        }

        /// <summary>
        /// Pinta el asistente con los datos de la cuenta y de esta PC ya resueltos. Se queda a la
        /// espera de la confirmación: el panel se abre siempre a rellenar y nunca guarda por su cuenta.
        /// </summary>
        internal void MostrarConfiguracion(
            IReadOnlyList<MpQrStoreDto> sucursales,
            IReadOnlyList<MpQrCajaDto> cajas,
            string? sucursalGuardada,
            string nombreDePc,
            string nombreSugerido,
            string provinciaSugerida,
            string localidadSugerida,
            string calleSugerida,
            // La caja que esta PC ya usa en Mercado Pago, para proponer el mismo nombre.
            string? nombreDeCajaGuardado = null)
        {
            // The existing stores come first and "Nueva sucursal" is always appended as the last
            // entry.
            var items = sucursales.Select(s => new SucursalItem(s)).ToList();
            items.Add(SucursalItem.Nueva);
            cmbSucursal.ItemsSource = items;

            var seleccion = MpQrSetupState.SelectInitialStore(sucursales, sucursalGuardada);
            // An Existing result must carry an Id that is present in sucursales, because First
            // throws when nothing matches. Any other kind leaves the combo with no selection.
            cmbSucursal.SelectedItem = seleccion.Kind switch
            {
                MpQrStoreSelectionKind.Existing => items.First(i => i.Dto?.Id == seleccion.StoreId),
                MpQrStoreSelectionKind.New => SucursalItem.Nueva,
                _ => null,
            };

            var uruguay = BusinessRegion.IsUruguay;
            panelUbicacionAr.Visibility = uruguay ? Visibility.Collapsed : Visibility.Visible;
            panelUbicacionUy.Visibility = uruguay ? Visibility.Visible : Visibility.Collapsed;
            // No hay coordenadas que cargar: la sucursal se ubica con la dirección o con la localidad.
            txtAyudaUbicacion.Text = uruguay
                ? "No hace falta que cargues coordenadas: ubicamos la sucursal en el centro de la localidad que elegiste."
                : "No hace falta que cargues coordenadas: ubicamos la sucursal con la dirección o, si no la encontramos, con el centro de la localidad.";
            if (uruguay)
            {
                ConfigurarBusquedaUy();
                // A department name that is not in the local catalog leaves the combo empty
                // instead of showing free text.
                acDepartamento.SelectedItem = UruguayLocations.TryFindDepartment(provinciaSugerida, out var departamento) ? departamento.Name : null;
                acLocalidadUy.Clear();
                // The locality search depends on the chosen department, so it stays disabled until
                // a department is selected.
                acLocalidadUy.IsEnabled = acDepartamento.SelectedItem is string;
            }
            else
            {
                cmbProvincia.ItemsSource = ListaDeProvincias();
                cmbProvincia.SelectedItem = provinciaSugerida;
            }
            txtNombreSucursal.Text = nombreSugerido;
            // Both suppress flags are set around these assignments so that filling the form does
            // not start the autocomplete timers or reopen the lists. Each flag is cleared right
            // after its own assignment.
            _ignorarTextoLocalidad = true; txtLocalidad.Text = localidadSugerida; _ignorarTextoLocalidad = false;
            _ignorarTextoCalle = true; txtCalle.Text = calleSugerida; _ignorarTextoCalle = false;
            panelVerificacion.Visibility = Visibility.Collapsed;
            // La caja que esta PC ya usaba, o —en un alta fresca— un nombre libre parecido al
            // del equipo, que no choque con otra caja del panel.
            txtCaja.Text = string.IsNullOrWhiteSpace(nombreDeCajaGuardado)
                ? MpQrSetupState.SuggestCajaName(nombreDePc, cajas)
                : nombreDeCajaGuardado;

            // This must run after SelectedItem is assigned, because it shows or hides the
            // new-store fields based on that selection.
            ActualizarFormularioDeSucursal();

            // SetSwitch raises no SwQr_Changed work, so opening the wizard never saves and never
            // reopens the wizard.
            SetSwitch(true);
            panelListo.Visibility = Visibility.Collapsed;
            txtDetalle.Text = DetalleSinCaja;
            panelModoQr.Visibility = Visibility.Collapsed;
            btnDescargarQr.Visibility = Visibility.Collapsed;
            btnCambiar.Visibility = Visibility.Collapsed;
            panelConfiguracion.Visibility = Visibility.Visible;
            AplicarMensaje("", error: false);
        }

        // --- Ubicación asistida ---

        /// <summary>
        /// Los nombres oficiales de las provincias. Toma el catálogo de jurisdicciones fiscales;
        /// si viniera incompleto, cae al catálogo local de centroides para que el panel nunca se
        /// quede sin por dónde empezar.
        /// </summary>
        private static IReadOnlyList<string> ListaDeProvincias()
        {
            // Only jurisdiction ids that also exist in the local centroid catalog are kept. A
            // province without a centroid could not be placed later.
            var deGeoRef = LeyendaFiscalCatalogoHelper.Jurisdicciones()
                .Select(j => j.Id)
                .Where(id => ArgentinaProvinceCentroids.TryFind(id, out _))
                .ToList();

            // With 20 or more matches the fiscal list is used. For example, 24 matches are shown
            // as is, but 19 switch the panel to the full local centroid list.
            return deGeoRef.Count >= 20
                ? deGeoRef
                : ArgentinaProvinceCentroids.All.Select(p => p.Name).ToList();
        }

        /// <summary>La localidad y la calle solo se piden cuando el titular está creando una sucursal.</summary>
        private void ActualizarFormularioDeSucursal()
        {
            // The property pattern is false for a null selection, so the new-store fields stay
            // hidden when nothing is chosen.
            panelNuevaSucursal.Visibility = cmbSucursal.SelectedItem is SucursalItem { EsNueva: true }
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private void SetSwitch(bool encendido)
        {
            // While this flag is set, Checked and Unchecked raised by the assignment return early
            // in SwQr_Changed.
            _ignorarSwitch = true;
            swQr.IsChecked = encendido;
            _ignorarSwitch = false;
        }

        /// <summary>
        /// Marca el medio de exhibición guardado. Protegido por la misma regla que el interruptor:
        /// pintar el estado local no debe volver a persistirlo por clic programático.
        /// </summary>
        private void SetModoQr(bool impreso)
        {
            _ignorarModoQr = true;
            rbQrImpreso.IsChecked = impreso;
            rbQrPantalla.IsChecked = !impreso;
            _ignorarModoQr = false;
        }

        /// <summary>
        /// Texto bajo las acciones, con el color de error o el apagado según corresponda.
        /// </summary>
        private void AplicarMensaje(string texto, bool error)
        {
            txtMensaje.Text = texto;
            txtMensaje.Visibility = string.IsNullOrWhiteSpace(texto) ? Visibility.Collapsed : Visibility.Visible;
            txtMensaje.SetResourceReference(TextBlock.ForegroundProperty,
                error ? "AppDangerForegroundBrush" : "AppMutedTextBrush");
        }

        private void SetOcupado(bool ocupado)
        {
            _ocupado = ocupado;
            swQr.IsEnabled = !ocupado;
            btnGuardar.IsEnabled = !ocupado;
            btnCambiar.IsEnabled = !ocupado;
            rbQrPantalla.IsEnabled = !ocupado;
            rbQrImpreso.IsEnabled = !ocupado;
            btnCancelarConfiguracion.IsEnabled = !ocupado;
        }

        /// <summary>
        /// Encender reutiliza la caja guardada o, si no la hay, abre el asistente; apagar solo
        /// guarda el estado.
        /// </summary>
        private async void SwQr_Changed(object sender, RoutedEventArgs e)
        {
            // Clicks while busy are ignored. The switch is also disabled then, but the busy check
            // also covers raises that happen while a save is in progress.
            if (_ignorarSwitch || _ocupado) return;

            // On a reusable box the state is saved straight away; otherwise the wizard opens and
            // the state is not yet saved.
            if (swQr.IsChecked == true)
            {
                if (MpQrSetupState.CanReuseSavedCaja(_config))
                    GuardarConfiguracion(MpQrSetupState.TurnOn(_config));
                else
                    await IniciarConfiguracionAsync();
            }
            else
            {
                // The configuration panel is closed before saving, because MostrarGuardado
                // repaints from whatever ends up persisted.
                panelConfiguracion.Visibility = Visibility.Collapsed;
                GuardarConfiguracion(MpQrSetupState.TurnOff(_config));
            }
        }

        /// <summary>
        /// Cambiar el medio de exhibición de una caja QR existente. Es local de esta PC y nunca
        /// dispara el asistente: no crea sucursal, no crea caja y no cambia los cobros en vuelo.
        /// </summary>
        private void ModoQr_Checked(object sender, RoutedEventArgs e)
        {
            // Checked can fire while InitializeComponent is still parsing, before rbQrImpreso is
            // assigned. The flag starts as true for the same reason.
            if (_ignorarModoQr || _ocupado || rbQrImpreso == null) return;

            var impreso = rbQrImpreso.IsChecked == true;
            // Each click checks one radio and the group unchecks the other. Only a real change of
            // the stored value is saved, so repeated raises write nothing.
            if (impreso == _config.UsarQrImpreso) return;

            GuardarConfiguracion(MpQrSetupState.WithPrintedQr(_config, impreso));
        }

        private void GuardarConfiguracion(MpQrLocalConfig nueva)
        {
            try
            {
                // The file is written first, and _config is assigned only after that succeeds.
                // This keeps _config equal to what is on disk.
                MpQrLocalConfig.Save(nueva);
                _config = nueva;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                AppLog.Advertencia("MercadoPagoQr", "GuardarConfigLocal",
                    "No se pudo guardar la configuración del cobro con QR de esta PC.",
                    resultado: "FALLA",
                    extra: new Dictionary<string, string> { ["Detalle"] = ex.Message });
                // Repainting from the unchanged _config puts the switch and the radios back to the
                // last saved values.
                MostrarGuardado();
                // The error is set after MostrarGuardado, which clears the message line. In the
                // reverse order the error would be wiped out.
                AplicarMensaje("No pudimos guardar la configuración en esta PC. Revisá los permisos de la carpeta del programa e intentá de nuevo.", error: true);
                return;
            }

            MostrarGuardado();
        }

        /// <summary>
        /// Abre el asistente: consulta las sucursales y las cajas que ya existen y, con eso,
        /// completa el panel antes de pedirle nada al titular.
        /// </summary>
        private async Task IniciarConfiguracionAsync()
        {
            var cliente = TryGetCliente();
            if (cliente == null)
            {
                SetSwitch(false);
                AplicarMensaje("La integración con Mercado Pago todavía no está disponible en esta instalación.", error: true);
                return;
            }

            SetOcupado(true);
            AplicarMensaje("Consultando tus sucursales de Mercado Pago…", error: false);

            try
            {
                // Stores and boxes are requested in parallel. The panel is filled only when both
                // have arrived, and a failure in either one ends in the catch below.
                var sucursalesTask = cliente.GetQrStoresAsync(_vidaCts.Token);
                var cajasTask = cliente.GetQrCajasAsync(_vidaCts.Token);
                await Task.WhenAll(sucursalesTask, cajasTask);

                MostrarConfiguracion(
                    sucursalesTask.Result,
                    cajasTask.Result,
                    _config.StoreId,
                    Environment.MachineName,
                    MpQrSetupState.SuggestStoreName(Settings.Default.BusinessName),
                    // En Uruguay se pasa el departamento tal cual; en Argentina se sugiere la
                    // provincia a partir de la de facturación.
                    BusinessRegion.IsUruguay ? Settings.Default.ProvinciaFacturacion
                        : MpQrSetupState.SuggestProvince(Settings.Default.ProvinciaFacturacion),
                    // La localidad no se sugiere: la busca y la elige el titular.
                    string.Empty,
                    MpQrSetupState.SuggestStreet(Settings.Default.DomicilioComercial),
                    _config.CajaName);
            }
            catch (OperationCanceledException)
            {
                // Se canceló la carga (se cerró la ventana o se pidió un cambio): nada que pintar.
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("MercadoPagoQr", "ListarSucursales",
                    "No se pudieron consultar las sucursales de Mercado Pago.", resultado: "FALLA",
                    extra: MpDiagnostics.BuildExtra(null, ex));
                // No wizard was opened, so the switch goes back off to match the saved state.
                SetSwitch(false);
                AplicarMensaje(MpQrSetupState.DescribeError(ex), error: true);
            }
            finally
            {
                // The busy state is released on every path, including cancellation.
                SetOcupado(false);
            }
        }

        private void BtnCambiar_Click(object sender, RoutedEventArgs e)
        {
            // Fire and forget is enough here: IniciarConfiguracionAsync catches its own errors and
            // always releases the busy state.
            if (!_ocupado) _ = IniciarConfiguracionAsync();
        }

        private void BtnCancelarConfiguracion_Click(object sender, RoutedEventArgs e)
        {
            panelConfiguracion.Visibility = Visibility.Collapsed;
            // Cancelling discards the wizard and repaints only what was saved. The switch is also
            // set back to its saved value.
            MostrarGuardado();
        }

        private void CmbSucursal_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ActualizarFormularioDeSucursal();
        }

        /// <summary>
        /// Cambiar la provincia reinicia la localidad y cierra su lista: una localidad de una
        /// provincia no existe en otra.
        /// </summary>
        private void CmbProvincia_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The selection set while the form is filled before load, with nothing removed, does
            // not clear the suggested locality.
            if (!IsLoaded && e.RemovedItems.Count == 0) return;

            _ignorarTextoLocalidad = true;
            txtLocalidad.Text = string.Empty;
            _ignorarTextoLocalidad = false;
            // A locality from the previous province must not stay offered, and an earlier
            // verification no longer applies.
            popupLocalidades.IsOpen = false;
            panelVerificacion.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Arma los buscadores de departamento y localidad de Uruguay, alimentados por el
        /// catálogo local. Solo se arman una vez.
        /// </summary>
        private void ConfigurarBusquedaUy()
        {
            // The ??= keeps the first provider assigned, so opening the wizard again does not
            // replace it.
            acDepartamento.SearchProvider ??= (texto, _) =>
                Task.FromResult<IEnumerable>(UruguayLocations.SearchDepartments(texto));

            acLocalidadUy.SearchProvider ??= (texto, _) =>
                Task.FromResult<IEnumerable>(UruguayLocations.SearchLocalities(acDepartamento.SelectedItem as string, texto));
        }

        private void AcDepartamento_SelectionChanged(object sender, EventArgs e)
        {
            var departamento = acDepartamento.SelectedItem as string;

            // El departamento define la grilla de localidades; la que ya estaba elegida solo se
            // descarta si no pertenece al nuevo.
            if (acLocalidadUy.SelectedItem is not string localidad || !UruguayLocations.TryResolve(departamento, localidad, out _))
                acLocalidadUy.Clear();
            acLocalidadUy.IsEnabled = departamento != null;
        }

        private void TxtLocalidad_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_ignorarTextoLocalidad) return;

            // Cambia la ubicación: una verificación anterior deja de valer.
            panelVerificacion.Visibility = Visibility.Collapsed;

            _debounce.Stop();
            _debounce.Start();
        }

        private async Task BuscarLocalidadesAsync()
        {
            // Sin provincia elegida o con menos de dos letras no hay qué buscar.
            var texto = txtLocalidad.Text.Trim();
            // Fewer than two characters, or no province selected, means no query is sent and any
            // open list is closed.
            if (texto.Length < 2 || cmbProvincia.SelectedItem is not string provincia)
            {
                popupLocalidades.IsOpen = false;
                return;
            }

            // The earlier lookup is cancelled, and the new token stays linked to the control's
            // lifetime.
            _localidadCts?.Cancel();
            var cts = _localidadCts = CancellationTokenSource.CreateLinkedTokenSource(_vidaCts.Token);

            try
            {
                var resultados = await GeorefClient.Shared.SearchLocalitiesAsync(texto, provincia, cts.Token);
                // The results are discarded if this query was replaced or the text changed while
                // it was in flight. Otherwise an older answer could overwrite a newer one.
                if (cts.IsCancellationRequested || !string.Equals(texto, txtLocalidad.Text.Trim(), StringComparison.Ordinal)) return;

                lstLocalidades.ItemsSource = resultados.Select(l => new LocalidadItem(l)).ToList();
                // The list opens only when there are results and the focus is still in the box. A
                // late answer does not pop open over another field.
                popupLocalidades.IsOpen = resultados.Count > 0 && txtLocalidad.IsKeyboardFocusWithin;
            }
            catch (OperationCanceledException)
            {
                // Reemplazado por una consulta más reciente.
            }
        }

        private void TxtLocalidad_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Down && popupLocalidades.IsOpen && lstLocalidades.Items.Count > 0)
            {
                lstLocalidades.SelectedIndex = 0;
                (lstLocalidades.ItemContainerGenerator.ContainerFromIndex(0) as ListBoxItem)?.Focus();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape && popupLocalidades.IsOpen)
            {
                popupLocalidades.IsOpen = false;
                e.Handled = true;
            }
        }

        private void TxtLocalidad_LostFocus(object sender, RoutedEventArgs e)
        {
            // Focus moving into the suggestion list is not treated as leaving the field.
            // Verification waits until an entry is chosen.
            if (lstLocalidades.IsKeyboardFocusWithin) return;
            _ = VerificarDireccionAsync();
        }

        private void LstLocalidades_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && lstLocalidades.SelectedItem is LocalidadItem seleccionada)
            {
                ElegirLocalidad(seleccionada);
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                popupLocalidades.IsOpen = false;
                txtLocalidad.Focus();
                e.Handled = true;
            }
        }

        private void LstLocalidades_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is not DependencyObject origen) return;
            // The clicked element is mapped to its ListBoxItem, so clicks on the scrollbar or on
            // empty space choose nothing.
            if (ItemsControl.ContainerFromElement(lstLocalidades, origen) is not ListBoxItem item) return;
            if (item.DataContext is LocalidadItem seleccionada) ElegirLocalidad(seleccionada);
        }

        /// <summary>
        /// Fija el nombre elegido de la lista y verifica la calle: la comprobación es «localidad +
        /// dirección», así que solo tiene sentido con la calle ya escrita.
        /// </summary>
        private void ElegirLocalidad(LocalidadItem item)
        {
            // The pending search is stopped so it cannot reopen the list over the chosen name.
            _debounce.Stop();
            _ignorarTextoLocalidad = true;
            // Only the bare name is written, not the ", province" label.
            txtLocalidad.Text = item.Dto.Name;
            _ignorarTextoLocalidad = false;
            popupLocalidades.IsOpen = false;
            txtCalle.Focus();
            _ = VerificarDireccionAsync();
        }

        /// <summary>
        /// This step runs before the suppress check, unlike the locality handler. Programmatic
        /// changes to the street also discard an earlier verification.
        /// </summary>
        private void TxtCalle_TextChanged(object sender, TextChangedEventArgs e)
        {
            // La dirección es parte del domicilio: cambiarla obliga a verificarla de nuevo.
            panelVerificacion.Visibility = Visibility.Collapsed;

            if (_ignorarTextoCalle) return;
            _debounceCalle.Stop();
            _debounceCalle.Start();
        }

        private void TxtCalle_LostFocus(object sender, RoutedEventArgs e)
        {
            if (lstCalles.IsKeyboardFocusWithin) return;
            _ = VerificarDireccionAsync();
        }

        private async Task BuscarCallesAsync()
        {
            // Argentina: aún sin provincia no hay por dónde empezar.
            var texto = txtCalle.Text.Trim();
            // Street suggestions apply only in Argentina, for a new store, with a province
            // selected and at least three characters typed.
            if (BusinessRegion.IsUruguay || texto.Length < 3 || cmbProvincia.SelectedItem is not string provincia
                || cmbSucursal.SelectedItem is not SucursalItem { EsNueva: true })
            {
                popupCalles.IsOpen = false;
                return;
            }

            _callesCts?.Cancel();
            var cts = _callesCts = CancellationTokenSource.CreateLinkedTokenSource(_vidaCts.Token);

            try
            {
                // The locality is sent as currently typed and may be empty. It narrows the
                // suggestions but does not block the request.
                var sugerencias = await GeorefClient.Shared.SuggestAddressesAsync(texto, provincia, txtLocalidad.Text.Trim(), cts.Token);
                if (cts.IsCancellationRequested || !string.Equals(texto, txtCalle.Text.Trim(), StringComparison.Ordinal)) return;

                lstCalles.ItemsSource = sugerencias.Select(d => new CalleItem(d)).ToList();
                // As with localities, the list opens only if the box still has focus.
                popupCalles.IsOpen = sugerencias.Count > 0 && txtCalle.IsKeyboardFocusWithin;
            }
            catch (OperationCanceledException)
            {
                // Reemplazada por una consulta más reciente.
            }
        }

        private void TxtCalle_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Down && popupCalles.IsOpen && lstCalles.Items.Count > 0)
            {
                lstCalles.SelectedIndex = 0;
                (lstCalles.ItemContainerGenerator.ContainerFromIndex(0) as ListBoxItem)?.Focus();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape && popupCalles.IsOpen)
            {
                popupCalles.IsOpen = false;
                e.Handled = true;
            }
        }

        private void LstCalles_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && lstCalles.SelectedItem is CalleItem seleccionada)
            {
                ElegirCalle(seleccionada);
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                popupCalles.IsOpen = false;
                txtCalle.Focus();
                e.Handled = true;
            }
        }

        private void LstCalles_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is not DependencyObject origen) return;
            if (ItemsControl.ContainerFromElement(lstCalles, origen) is not ListBoxItem item) return;
            if (item.DataContext is CalleItem seleccionada) ElegirCalle(seleccionada);
        }

        /// <summary>
        /// Fija la dirección elegida de la lista, tal como la entrega el servicio, y la verifica.
        /// </summary>
        private void ElegirCalle(CalleItem item)
        {
            _debounceCalle.Stop();
            _ignorarTextoCalle = true;
            // The normalized text returned by the service replaces what was typed. It may lack a
            // house number, as the label suffix indicates.
            txtCalle.Text = item.Dto.Normalized;
            _ignorarTextoCalle = false;
            popupCalles.IsOpen = false;
            txtCalle.Focus();

            _ = VerificarDireccionAsync();
        }

        private async Task VerificarDireccionAsync()
        {
            // Argentina: la localidad, para poder mostrar el «o, si no la encontramos, del centro de…».
            var calle = txtCalle.Text.Trim();
            var localidad = txtLocalidad.Text.Trim();
            // Verification needs a street, a locality, a province and a new store selection. In
            // Uruguay it is never done here.
            if (BusinessRegion.IsUruguay || string.IsNullOrEmpty(calle) || string.IsNullOrEmpty(localidad)
                || cmbProvincia.SelectedItem is not string provincia
                || cmbSucursal.SelectedItem is not SucursalItem { EsNueva: true })
            {
                panelVerificacion.Visibility = Visibility.Collapsed;
                return;
            }

            // Each verification cancels the previous one, so only the latest result is shown.
            _direccionCts?.Cancel();
            var cts = _direccionCts = CancellationTokenSource.CreateLinkedTokenSource(_vidaCts.Token);

            try
            {
                var encontrada = await GeorefClient.Shared.FindAddressAsync(calle, provincia, localidad, cts.Token);
                // A null result is still shown: the message then says that the locality centre
                // will be used.
                if (cts.IsCancellationRequested) return;

                MostrarVerificacion(encontrada is null ? null : $"Encontramos: {encontrada.Normalized}", localidad);
            }
            catch (OperationCanceledException)
            {
                // Reemplazada por una verificación más reciente.
            }
        }

        internal void MostrarVerificacion(string? encontrado, string localidad)
        {
            var encontrada = encontrado != null;
            // encontrado is non-null on this branch, so the null-forgiving operator holds.
            txtVerificacion.Text = encontrada ? encontrado! : $"No encontramos la dirección exacta; usamos el centro de {localidad}.";
            var brush = encontrada ? "AppSuccessForegroundBrush" : "AppWarningForegroundBrush";
            txtVerificacion.SetResourceReference(TextBlock.ForegroundProperty, brush);
            // The icon and the text share one brush key, so both follow the theme together.
            iconVerificacion.SetResourceReference(Control.ForegroundProperty, brush);
            iconVerificacion.Kind = encontrada ? PackIconKind.CheckCircle : PackIconKind.InformationOutline;
            panelVerificacion.Visibility = Visibility.Visible;
        }

        // ---------------------------------------------------------------
        // Guardar: sucursal + caja en el backend y la caja recién creada, en esta PC
        // ---------------------------------------------------------------
        private async void BtnGuardar_Click(object sender, RoutedEventArgs e)
        {
            if (_ocupado) return;

            // An empty property pattern rejects only a null selection; the "new" item passes.
            if (cmbSucursal.SelectedItem is not SucursalItem { } seleccion)
            {
                AplicarMensaje("Elegí la sucursal de Mercado Pago donde cobrás.", error: true);
                return;
            }

            var nombreCaja = txtCaja.Text.Trim();
            if (nombreCaja.Length == 0)
            {
                AplicarMensaje("Indicá el nombre de la caja de esta PC.", error: true);
                return;
            }

            var uruguay = BusinessRegion.IsUruguay;
            var nombre = txtNombreSucursal.Text.Trim();
            var localidad = uruguay
                ? acLocalidadUy.SelectedItem as string ?? ""
                : txtLocalidad.Text.Trim();
            var calle = txtCalle.Text.Trim();
            var provincia = uruguay ? acDepartamento.SelectedItem as string : cmbProvincia.SelectedItem as string;

            // Una sucursal nueva se valida entera antes de crearla.
            if (seleccion.EsNueva)
            {
                // The fields are checked in form order, and only the first missing one is
                // reported. For example, with no name and no province, the message asks only for
                // the name.
                var faltaUbicacion = nombre.Length == 0 ? "el nombre de la sucursal"
                    : provincia == null ? (uruguay ? "el departamento" : "la provincia")
                    : localidad.Length == 0 ? "la localidad"
                    : calle.Length == 0 ? "la calle y el número" : null;

                if (faltaUbicacion != null)
                {
                    AplicarMensaje($"Completá {faltaUbicacion} para crear la sucursal.", error: true);
                    return;
                }

                // The chain above guarantees a non-null province when it gets here, which the
                // null-forgiving operator relies on.
                if (uruguay && MpQrSetupState.DescribeUruguayLocationProblem(provincia!, localidad) is { } problema)
                {
                    AplicarMensaje(problema, error: true);
                    return;
                }
            }

            var cliente = TryGetCliente();
            if (cliente == null)
            {
                AplicarMensaje("La integración con Mercado Pago todavía no está disponible en esta instalación.", error: true);
                return;
            }

            SetOcupado(true);
            AplicarMensaje(seleccion.EsNueva ? "Creando la sucursal en Mercado Pago…" : "Preparando la caja de esta PC…", error: false);
            // Only the control's lifetime token is used. Unloading cancels the creation, and the
            // catch below then leaves the panel as it is.
            var ct = _vidaCts.Token;

            try
            {
                MpQrStoreDto sucursal;
                if (seleccion.EsNueva)
                {
                    // Uruguay: la localidad del catálogo local. Argentina: GeoRef ubica la dirección
                    // o, si no la encuentra, la localidad.
                    MpQrStoreRequestDto solicitud;
                    if (uruguay)
                    {
                        // This is checked again even though DescribeUruguayLocationProblem passed.
                        // The exception goes to the general catch and is reported with
                        // DescribeError.
                        if (!UruguayLocations.TryResolve(provincia, localidad, out var ubicacion))
                            throw new InvalidOperationException("Localidad desconocida.");
                        solicitud = MpQrSetupState.BuildStoreRequest(nombre, ubicacion, calle);
                    }
                    else
                    {
                        if (!ArgentinaProvinceCentroids.TryFind(provincia!, out var info))
                            throw new InvalidOperationException("Provincia desconocida.");

                        // A null resolution is turned into an exception, so the store request is
                        // never built without a location.
                        GeoResolution? resolucion = await GeorefClient.Shared.ResolveAsync(provincia!, localidad, calle, ct)
                            ?? throw new InvalidOperationException("Sin ubicación.");

                        solicitud = MpQrSetupState.BuildStoreRequest(nombre, info, localidad, calle, resolucion);
                    }

                    var creada = await cliente.CreateQrStoreAsync(solicitud, ct);
                    sucursal = creada ?? throw new InvalidOperationException("Mercado Pago no devolvió la sucursal.");

                    // Se agrega a la lista local para no tener que recargar todo.
                    var nuevas = ((IEnumerable<SucursalItem>)cmbSucursal.ItemsSource).Where(i => !i.EsNueva).ToList();
                    var elNuevo = new SucursalItem(sucursal);
                    nuevas.Add(elNuevo);
                    nuevas.Add(SucursalItem.Nueva);
                    cmbSucursal.ItemsSource = nuevas;
                    cmbSucursal.SelectedItem = elNuevo;
                }
                else
                {
                    sucursal = seleccion.Dto!;
                }

                AplicarMensaje("Preparando la caja de esta PC…", error: false);

                // The device id is resolved on a thread-pool thread so the interface stays
                // responsive.
                var deviceId = await Task.Run(PointIdentityProvider.ResolveDeviceId, ct);
                var caja = await cliente.EnsureQrCajaAsync(sucursal.Id, nombreCaja, deviceId, ct);
                // A box without ExternalId cannot be saved as ready, so it is treated as a
                // failure.
                if (caja == null || string.IsNullOrWhiteSpace(caja.ExternalId))
                    throw new InvalidOperationException("Mercado Pago no devolvió la caja.");

                var nueva = MpQrSetupState.ApplyCaja(_config, sucursal, caja);
                // The busy state is released before saving, so the buttons that MostrarGuardado
                // shows are enabled. The finally block repeats this and has no further effect.
                SetOcupado(false);
                GuardarConfiguracion(nueva);
            }
            catch (OperationCanceledException)
            {
                // Se canceló la carga (se cerró la ventana o se pidió un cambio): nada que pintar.
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("MercadoPagoQr", "ConfigurarCaja",
                    "No se pudo preparar la sucursal y la caja del cobro con QR.", resultado: "FALLA",
                    extra: MpDiagnostics.BuildExtra(null, ex));
                AplicarMensaje(MpQrSetupState.DescribeError(ex), error: true);
            }
            finally
            {
                SetOcupado(false);
            }
        }

        private async void BtnDescargarQr_Click(object sender, RoutedEventArgs e)
        {
            if (_ocupado) return;

            // La imagen del QR de la caja en Mercado Pago: sin ella no hay placa que armar.
            if (MpQrPlaca.ResolveImageUrl(_config) is not { } qrUrl)
            {
                AplicarMensaje("No tenemos el QR para imprimir de esta caja. Volvé a guardarla desde «Cambiar sucursal o caja».", error: true);
                return;
            }

            // A blank box name falls back to "caja" for the file name.
            var caja = string.IsNullOrWhiteSpace(_config.CajaName) ? "caja" : _config.CajaName.Trim();
            var dialogo = new SaveFileDialog
            {
                Title = "Guardar la placa del QR",
                Filter = "PDF (*.pdf)|*.pdf",
                FileName = $"Placa QR Mercado Pago - {string.Concat(caja.Split(Path.GetInvalidFileNameChars()))}.pdf",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            };
            // Nothing is marked busy until the user has picked a path, so cancelling the dialog
            // leaves the panel untouched.
            if (dialogo.ShowDialog(Window.GetWindow(this)) != true) return;

            SetOcupado(true);
            // SetOcupado does not cover this button, so it is disabled here and re-enabled in
            // finally.
            btnDescargarQr.IsEnabled = false;
            AplicarMensaje("Preparando la placa con el QR de tu caja…", error: false);

            try
            {
                // Se descarga la imagen y el PDF se arma y se guarda fuera del hilo de la interfaz.
                var bytesQr = await MpQrPlaca.DownloadQrImageAsync(qrUrl, ct: _vidaCts.Token);
                // A null download is reported directly; the finally block still releases the busy
                // state.
                if (bytesQr == null)
                {
                    AplicarMensaje("No pudimos descargar el QR de tu caja desde Mercado Pago. Revisá la conexión e intentá de nuevo.", error: true);
                    return;
                }

                // The sign shows the saved store name, then the business name, then a fixed
                // fallback.
                var sucursal = !string.IsNullOrWhiteSpace(_config.StoreName)
                    ? _config.StoreName.Trim()
                    : !string.IsNullOrWhiteSpace(Settings.Default.BusinessName) ? Settings.Default.BusinessName.Trim() : "Mi negocio";
                var ruta = dialogo.FileName;

                await Task.Run(() =>
                {
                    // The license is set before Render on the same worker thread, because
                    // rendering requires it.
                    QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;
                    File.WriteAllBytes(ruta, MpQrPlaca.Render(new MpQrPlacaDatos(bytesQr, sucursal, _config.CajaName)));
                });

                AplicarMensaje("Listo: la placa quedó guardada. Imprimila, recortala y dejala a la vista en el mostrador.", error: false);
                // If no program opens PDFs, the success message is replaced by the saved path, so
                // the user can still find the file.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ruta) { UseShellExecute = true }); }
                catch (Exception) { AplicarMensaje($"La placa quedó guardada en {ruta}. Abrila desde esa carpeta para imprimirla.", error: false); }
            }
            catch (OperationCanceledException)
            {
                // Se canceló la carga (se cerró la ventana o se pidió un cambio): nada que pintar.
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                AppLog.Advertencia("MercadoPagoQr", "PlacaQr", "No se pudo guardar la placa del QR.",
                    resultado: "FALLA",
                    extra: new Dictionary<string, string> { ["Error"] = ex.Message });
                AplicarMensaje("No pudimos guardar la placa en esa carpeta. Elegí otra ubicación e intentá de nuevo.", error: true);
            }
            finally
            {
                SetOcupado(false);
                btnDescargarQr.IsEnabled = true;
            }
        }

        private static IPointBackendClient? TryGetCliente()
        {
            // Returns null when there is no service provider, when the service is not registered,
            // or when resolving it throws. Callers treat all three as "integration not available".
            try { return App.ServiceProvider?.GetService<IPointBackendClient>(); }
            catch (Exception) { return null; }
        }
    }
}
