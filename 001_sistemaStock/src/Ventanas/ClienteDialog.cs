/*
 * Edits or creates a customer (Cliente) in a WPF dialog that binds to its own properties and keeps
 * the document type in step with the IVA condition. In Argentina each condition change
 * resynchronises the CUIT/DNI choice and shows either the razón social fields or the name and
 * surname boxes; in Uruguay the CI/RUT types and the razón social are used instead. When the
 * region is fiscal and an AFIP certificate and password are configured, the user can press Enter
 * or a button to fetch the taxpayer's data from ARCA. That lookup is cancellable, asks before
 * replacing a different name already in the form, and refills the form. Guardar_Click validates
 * everything, writes the values into the same Cliente it was given, and closes with DialogResult
 * true.
 */
using sistemaStock.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Windows;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using sistemaStock.Helpers;
using sistemaStock.Models;
using System.Threading;

namespace sistemaStock.Ventanas
{
    public partial class ClienteDialog : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// The customer being edited, or a fresh Cliente when the constructor received null;
        /// Guardar_Click writes into this same instance and publishes it as ClienteEditado.
        /// </summary>
        private readonly Cliente _clienteOriginal;
        private readonly IConstanciaInscripcionService _constanciaService;
        /// <summary>
        /// Token source of the ARCA lookup in flight, or null when none is running; a new lookup
        /// cancels and replaces it.
        /// </summary>
        private CancellationTokenSource? _constanciaCts;
        private bool _buscandoConstancia;
        /// <summary>
        /// Full CUIT length: the tooltip threshold for every type except DNI, the exact length
        /// ValidarCUIT requires, and the modulus of its check digit.
        /// </summary>
        private const int CUIT_AUTOCOMPLETE_DIGITS = 11;
        /// <summary>
        /// A DNI needs at least this many digits before the Enter hint appears.
        /// </summary>
        private const int DNI_AUTOCOMPLETE_DIGITS = 8;
        /// <summary>
        /// Starts as Consumidor Final, so a new customer opens with that condition and, in
        /// Argentina, with DNI.
        /// </summary>
        private string _condIvaSeleccionada = "Consumidor Final";
        /// <summary>
        /// Created lazily by EnsureTooltipAutocompletado and reused for the life of the window.
        /// </summary>
        private ToolTip? _autocompletarTooltip;
        private DispatcherTimer? _autocompletarTooltipTimer;
        /// <summary>
        /// True while the hint is open, so further keystrokes don't reopen it or restart its timer.
        /// </summary>
        private bool _autocompletarTooltipVisible;

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// When called without an argument, CallerMemberName fills in the calling property's name,
        /// so setters call OnProp() bare.
        /// </summary>
        private void OnProp([CallerMemberName] string name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// Null until Guardar_Click succeeds; it then points to the same object as
        /// _clienteOriginal.
        /// </summary>
        public Cliente ClienteEditado { get; private set; }
        public bool BuscandoConstancia
        {
            get => _buscandoConstancia;
            private set
            {
                // Returning early on an unchanged value avoids raising change notifications twice.
                if (_buscandoConstancia == value)
                    return;

                _buscandoConstancia = value;
                OnProp();
                // PuedeBuscarConstancia reads this flag, so it must be re-announced with it.
                OnProp(nameof(PuedeBuscarConstancia));
            }
        }

        /// <summary>
        /// Re-evaluated every time PuedeMostrarConstancia is read, including a disk check, so a
        /// certificate file removed while the dialog is open turns the result false on the next
        /// read.
        /// </summary>
        private static bool TieneCredencialesAfipConfiguradas()
        {
            return !string.IsNullOrWhiteSpace(Settings.Default.RutaCertificadoPfx)
                && File.Exists(Settings.Default.RutaCertificadoPfx)
                && !string.IsNullOrWhiteSpace(Settings.Default.PasswordCertificado);
        }

        /// <summary>
        /// True only when the region is fiscal, the credentials pass the check above, and the
        /// resolved service is not the NullConstanciaInscripcionService fallback.
        /// </summary>
        public bool PuedeMostrarConstancia =>
            BusinessRegion.FiscalEnabled &&
            TieneCredencialesAfipConfiguradas() &&
            _constanciaService is not NullConstanciaInscripcionService;

        /// <summary>
        /// The null-conditional on txtNroDoc gives false instead of throwing if the text box is not
        /// yet assigned when a binding reads this.
        /// </summary>
        public bool PuedeBuscarConstancia =>
            PuedeMostrarConstancia
            && !string.IsNullOrWhiteSpace(txtNroDoc?.Text)
            && !BuscandoConstancia;

        public string CondicionIvaSeleccionada
        {
            get => _condIvaSeleccionada;
            // There is no equality guard: assigning the same condition still raises all three
            // notifications and runs SincronizarTipoDoc without forcing, which may change the
            // selected document type.
            set
            {
                _condIvaSeleccionada = value;
                OnProp();
                OnProp(nameof(ShowCamposReceptor));
                OnProp(nameof(ShowNombreApellido));

                // cada vez que cambia la CondIVA ajustamos tipo doc
                SincronizarTipoDoc();
            }
        }

        /// <summary>
        /// Outcomes: always true in Uruguay; in Argentina true for Responsable Inscripto and
        /// Monotributo, false for Consumidor Final, and true for Exento only while CUIT is
        /// selected.
        /// </summary>
        public bool ShowCamposReceptor =>
            BusinessRegion.IsUruguay ||
            (CondicionIvaSeleccionada != "Consumidor Final" &&
             !(CondicionIvaSeleccionada == "Exento" && (cmbTipoDoc.SelectedItem as string) != "CUIT"));

        /// <summary>
        /// Complements ShowCamposReceptor in Argentina: Exento with DNI shows the name boxes and
        /// hides the receptor fields, and Exento with CUIT does the reverse.
        /// </summary>
        public bool ShowNombreApellido =>
            !BusinessRegion.IsUruguay &&
               (CondicionIvaSeleccionada == "Consumidor Final" ||
                CondicionIvaSeleccionada == "Exento") &&
               (cmbTipoDoc.SelectedItem as string) == "DNI";

        /// <summary>
        /// Order matters: controls are filled first, then synchronised, and only after that are the
        /// SelectionChanged handlers attached, so the programmatic selections made here never
        /// trigger them.
        /// </summary>
        public ClienteDialog(Cliente clienteEditar)
        {
            InitializeComponent();
            // Visibility is checked after the first render, once the window has a real size.
            ContentRendered += (_, _) => WindowWorkAreaHelper.EnsureVisible(this, false);
            // Bindings in the XAML resolve against this dialog's own properties.
            DataContext = this;
            // Falls back to NullConstanciaInscripcionService when there is no provider or no
            // registration; PuedeMostrarConstancia and BuscarConstancia_Click test for exactly
            // that type.
            _constanciaService = App.ServiceProvider?.GetService<IConstanciaInscripcionService>()
                                  ?? new NullConstanciaInscripcionService();
            _clienteOriginal = clienteEditar ?? new Cliente();

            // Settings.Default outlives the dialog, so the handler is removed on Closed; otherwise
            // the settings object would keep the closed window referenced and keep notifying it.
            Settings.Default.PropertyChanged += Settings_PropertyChanged;
            Closed += (_, _) => Settings.Default.PropertyChanged -= Settings_PropertyChanged;

            // --- inicializar combos ---
            if (BusinessRegion.IsUruguay)
            {
                cmbTipoDoc.ItemsSource = DocumentosUruguay.Tipos;
                // Uruguay starts with CI selected.
                cmbTipoDoc.SelectedItem = "CI";
            }
            else
            {
                cmbTipoDoc.ItemsSource = new[] { "CUIT", "DNI" };   // sin CUIL
                // CUIT is preselected, but for a new customer the forced sync further down
                // switches it to DNI because the default condition is Consumidor Final.
                cmbTipoDoc.SelectedItem = "CUIT";
            }
            cmbCondIva.ItemsSource = new[]
            {
                "Consumidor Final",
                "IVA Responsable Inscripto",
                "Monotributo",
                "Exento",
            };

            // Outside fiscal regions the IVA combo is only hidden; the condition keeps its
            // Consumidor Final value internally.
            if (!BusinessRegion.FiscalEnabled)
            {
                TxtSeccionDatosFiscales.Text = "Documento";
                LblRazonSocial.Content = "Razón social o nombre:";
                LblCondIva.Visibility = Visibility.Collapsed;
                cmbCondIva.Visibility = Visibility.Collapsed;
            }

            // --- inicializar si estoy editando ---
            if (clienteEditar != null)
            {
                Title = "Editar Cliente";

                // RazonSocial
                txtRazon.Text = _clienteOriginal.RazonSocial;
                // Nombre + Apellido
                if (!string.IsNullOrWhiteSpace(_clienteOriginal.Nombre))
                {
                    // The last word becomes the surname and the rest the first name: "Juan Carlos
                    // Pérez" gives "Juan Carlos" and "Pérez"; a single word goes entirely into the
                    // first name.
                    var parts = _clienteOriginal.Nombre.Split(' ');
                    if (parts.Length > 1)
                    {
                        txtNombre.Text = string.Join(" ", parts.Take(parts.Length - 1));
                        txtApellido.Text = parts.Last();
                    }
                    else
                    {
                        txtNombre.Text = _clienteOriginal.Nombre;
                        txtApellido.Text = "";
                    }
                }

                // TipoDoc / NroDoc
                var docActual = _clienteOriginal.TipoDoc;
                if (BusinessRegion.IsUruguay)
                {
                    // If the stored type doesn't normalise to a known Uruguayan type, the type is
                    // inferred from the number instead.
                    var tipoNormalizado = DocumentosUruguay.NormalizarTipo(docActual);
                    this.cmbTipoDoc.SelectedItem = string.IsNullOrEmpty(tipoNormalizado)
                        ? DocumentosUruguay.InferirTipo(_clienteOriginal.NroDoc)
                        : tipoNormalizado;
                }
                else
                {
                    // CUIL se guarda como CUIT (mismo criterio de validación); identidades locales de AR viejas → DNI.
                    if (docActual == "CUIL") docActual = "CUIT";
                    else if (docActual == "Cons. Final" || string.IsNullOrWhiteSpace(docActual)) docActual = "DNI";
                    // Any other stored value is selected as it stands.
                    this.cmbTipoDoc.SelectedItem = docActual;
                }
                // The number is loaded before the condition; the condition setter's sync may then
                // switch the type, so a customer stored as Consumidor Final with CUIT opens with
                // DNI selected and the same number.
                txtNroDoc.Text = _clienteOriginal.NroDoc ?? "";

                // CondIVA
                CondicionIvaSeleccionada = _clienteOriginal.CondicionIVA ?? "Consumidor Final";

                // Domicilio
                txtDomicilio.Text = _clienteOriginal.Domicilio ?? "";
                txtObservaciones.Text = _clienteOriginal.Observaciones ?? "";
                // The closing sync runs without forcing, so a stored Exento customer keeps a DNI
                // it already had.
                txtEmail.Text = _clienteOriginal.Email ?? "";

                // forzar recarga de las cajas razón/nombre/apellido
                SincronizarTipoDoc(false);
            }
            else
            {
                // A new customer gets a forced sync with the default Consumidor Final, which
                // selects DNI.
                Title = "Nuevo Cliente";
                txtNombre.Focus();
                // en modo “nuevo” prevalece CF + DNI, luego lanzamos el sync
                SincronizarTipoDoc(true);
            }

            // A condition change forces the preferred type (Exento jumps to CUIT), while a manual
            // type change does not, so choosing DNI under Exento sticks. A SelectedItem set inside
            // the sync fires the type handler once more; that pass finds the type already allowed
            // and changes nothing.
            cmbCondIva.SelectionChanged += (_, _) => SincronizarTipoDoc(true);
            cmbTipoDoc.SelectionChanged += (_, _) =>
            {
                SincronizarTipoDoc(false);
                ActualizarTooltipAutocompletado();
            };

            // Announced once the controls are filled, because both values depend on them.
            OnProp(nameof(PuedeBuscarConstancia));
            OnProp(nameof(PuedeMostrarConstancia));
        }

        private void Settings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only certificate path and password changes affect whether a lookup is possible.
            if (e.PropertyName is nameof(Settings.Default.RutaCertificadoPfx)
                or nameof(Settings.Default.PasswordCertificado))
            {
                // Dispatcher.Invoke runs the notifications and the tooltip change on the window's
                // thread, whichever thread raised the settings event; the hint is hidden because
                // the credential state just changed.
                Dispatcher.Invoke(() =>
                {
                    OnProp(nameof(PuedeMostrarConstancia));
                    OnProp(nameof(PuedeBuscarConstancia));
                    ActualizarTooltipAutocompletado(true);
                });
            }
        }

        private void TxtNroDoc_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Typing changes whether a search is possible and whether the digit threshold is
            // reached.
            OnProp(nameof(PuedeBuscarConstancia));
            ActualizarTooltipAutocompletado();
        }

        private void TxtNroDoc_GotFocus(object sender, RoutedEventArgs e)
        {
            ActualizarTooltipAutocompletado();
        }

        private void TxtNroDoc_LostFocus(object sender, RoutedEventArgs e)
        {
            OcultarTooltipAutocompletado();
        }

        private void TxtNroDoc_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
                return;

            // Marking the key handled stops Enter from routing on to other handlers.
            e.Handled = true;
            OcultarTooltipAutocompletado();

            // Raising Click goes through the button when it is usable; otherwise the handler is
            // called directly so its own checks (region, service, empty number) decide and show
            // their messages.
            if (btnBuscarConstancia.Visibility == Visibility.Visible && btnBuscarConstancia.IsEnabled)
            {
                btnBuscarConstancia.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                return;
            }

            BuscarConstancia_Click(this, new RoutedEventArgs());
        }

        /// <summary>
        /// Hides the hint when forced, when no lookup is possible, or when the box lacks keyboard
        /// focus; otherwise shows it once the digit count reaches the threshold for the selected
        /// type.
        /// </summary>
        private void ActualizarTooltipAutocompletado(bool forceHide = false)
        {
            if (forceHide)
            {
                OcultarTooltipAutocompletado();
                return;
            }

            if (!PuedeMostrarConstancia ||
                txtNroDoc == null)
            {
                OcultarTooltipAutocompletado();
                return;
            }

            if (!txtNroDoc.IsKeyboardFocused)
            {
                OcultarTooltipAutocompletado();
                return;
            }

            // Only digits count, so separators don't matter: "20-12345678-6" has 11 digits and
            // meets the CUIT threshold, and "12.345.678" with DNI has 8 and meets the DNI one.
            var digits = new string((txtNroDoc.Text ?? string.Empty).Where(char.IsDigit).ToArray());
            var esperado = string.Equals(cmbTipoDoc.SelectedItem as string, "DNI", StringComparison.OrdinalIgnoreCase)
                ? DNI_AUTOCOMPLETE_DIGITS
                : CUIT_AUTOCOMPLETE_DIGITS;

            if (digits.Length >= esperado)
            {
                MostrarTooltipAutocompletado();
            }
            else
            {
                OcultarTooltipAutocompletado();
            }
        }

        private void MostrarTooltipAutocompletado()
        {
            // Returning while already open means the five-second countdown runs from the first
            // appearance, not from the latest keystroke.
            if (!PuedeMostrarConstancia || txtNroDoc == null)
                return;

            if (_autocompletarTooltipVisible)
                return;

            EnsureTooltipAutocompletado();
            if (_autocompletarTooltip == null)
                return;

            _autocompletarTooltip.IsOpen = true;
            _autocompletarTooltipVisible = true;
            // Stop then Start restarts the countdown from zero.
            _autocompletarTooltipTimer?.Stop();
            _autocompletarTooltipTimer?.Start();
        }

        private void OcultarTooltipAutocompletado()
        {
            // Works before the tooltip exists because both the timer and the tooltip are
            // null-checked; clearing the flag lets the next show reopen it.
            _autocompletarTooltipTimer?.Stop();
            if (_autocompletarTooltip != null)
            {
                _autocompletarTooltip.IsOpen = false;
            }
            _autocompletarTooltipVisible = false;
        }

        private void EnsureTooltipAutocompletado()
        {
            if (txtNroDoc == null)
                return;

            // After the first call, only the placement target is refreshed.
            if (_autocompletarTooltip != null)
            {
                // refrescamos el target por si cambia el layout
                _autocompletarTooltip.PlacementTarget = txtNroDoc;
                return;
            }

            _autocompletarTooltip = new ToolTip
            {
                Content = "Presioná ENTER para autocompletar los datos con ARCA",
                Placement = PlacementMode.Bottom,
                PlacementTarget = txtNroDoc,
                StaysOpen = false
            };

            // Closes the hint five seconds after it opens.
            _autocompletarTooltipTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(5)
            };
            _autocompletarTooltipTimer.Tick += AutocompletarTooltipTimer_Tick;

            // The text box's own tooltip delay and duration are set to match the five-second
            // timer.
            ToolTipService.SetInitialShowDelay(txtNroDoc, 0);
            ToolTipService.SetShowDuration(txtNroDoc, 5000);
        }

        private void AutocompletarTooltipTimer_Tick(object? sender, EventArgs e)
        {
            // Same effect as OcultarTooltipAutocompletado, reached when the interval elapses.
            _autocompletarTooltipTimer?.Stop();
            if (_autocompletarTooltip != null)
            {
                _autocompletarTooltip.IsOpen = false;
            }
            _autocompletarTooltipVisible = false;
        }

        /// <summary>
        /// Being an async void handler, it catches every exception itself: cancellation is silent,
        /// ARCA's own errors are shown as warnings, and anything else is shown as an error. Results
        /// are applied only when the service returns a person.
        /// </summary>
        private async void BuscarConstancia_Click(object sender, RoutedEventArgs e)
        {
            OcultarTooltipAutocompletado();

            if (!BusinessRegion.FiscalEnabled)
            {
                return;
            }

            if (_constanciaService is NullConstanciaInscripcionService)
            {
                CustomMessageBox.Show(
                    "Configura tus credenciales en Ajustes → Datos ARCA para poder consultar ARCA.",
                    "Servicio no disponible",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Only the digits of the typed number are sent to the service.
            var documento = new string((txtNroDoc.Text ?? string.Empty).Where(char.IsDigit).ToArray());
            if (string.IsNullOrWhiteSpace(documento))
            {
                CustomMessageBox.Show(
                    "Ingresá un CUIT o DNI antes de realizar la búsqueda.",
                    "Documento requerido",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Cancels and disposes any earlier lookup's source before creating this one; the
            // earlier call's finally then sees the field no longer holds its source and leaves the
            // cursor and the flag alone.
            _constanciaCts?.Cancel();
            _constanciaCts?.Dispose();
            _constanciaCts = new CancellationTokenSource();
            // This lookup's source is kept in a local because the field may be replaced by a newer
            // search while this one is awaiting.
            var cts = _constanciaCts;

            try
            {
                BuscandoConstancia = true;
                Mouse.OverrideCursor = Cursors.Wait;

                // The await resumes on the WPF dispatcher thread, so the controls can be updated
                // directly afterwards.
                var persona = await _constanciaService.BuscarPersonaAsync(documento, _constanciaCts.Token);
                if (persona is null)
                {
                    CustomMessageBox.Show(
                        "No se encontraron datos para el documento ingresado.",
                        "Sin resultados",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    // The finally block still runs after this return.
                    return;
                }

                // The digits the user typed are passed on so the final number shown follows their
                // input.
                AplicarDatosConstancia(persona, documento);
            }
            catch (OperationCanceledException)
            {
                // Se canceló la operación (por ejemplo, por una nueva búsqueda).
            }
            catch (ConstanciaInscripcionException ex)
            {
                CustomMessageBox.Show(
                    ex.Message,
                    "Respuesta de ARCA",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show(
                    $"No se pudo obtener la constancia: {ex.Message}",
                    "Error al consultar ARCA",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                // The finally block disposes this search's token source whichever way the search
                // ended. It clears the field and resets the cursor and the BuscandoConstancia flag
                // only when no newer search has replaced it.
                if (ReferenceEquals(_constanciaCts, cts))
                {
                    Mouse.OverrideCursor = null;
                    BuscandoConstancia = false;
                    _constanciaCts = null;
                }
                cts.Dispose();
            }
        }

        private void LimpiarCamposCliente()
        {
            // Clears identity and address fields; email and observations are kept.
            txtNroDoc.Text = string.Empty;
            txtRazon.Text = string.Empty;
            txtNombre.Text = string.Empty;
            txtApellido.Text = string.Empty;
            txtDomicilio.Text = string.Empty;
            // With the selection cleared, the condition assignment below runs the sync, which in
            // Argentina selects DNI again.
            cmbTipoDoc.SelectedIndex = -1;
            CondicionIvaSeleccionada = "Consumidor Final";
        }

        /// <summary>
        /// Hook de test: reemplaza la confirmación visual cuando ARCA devuelve
        /// un nombre distinto al que ya está en la ficha. null = pregunta por UI.
        /// </summary>
        internal Func<string, string, string, bool>? ConfirmarReemplazoArca { get; set; }

        /// <summary>Nombre del cliente tal como está cargado en la ficha ahora mismo.</summary>
        private string NombreEnFicha()
        {
            // The razón social wins when present; otherwise first name and surname are joined, and
            // an all-blank form returns an empty string, which skips the confirmation.
            if (!string.IsNullOrWhiteSpace(txtRazon.Text))
                return txtRazon.Text.Trim();
            return (txtNombre.Text + " " + txtApellido.Text).Trim();
        }

        private bool ConfirmarUsoDeArca(string nombreActual, string nombreArca, string documento)
        {
            // A test hook, when set, decides on its own; otherwise a Yes/No box defaulting to No
            // is shown, and only Yes counts as acceptance.
            if (ConfirmarReemplazoArca != null)
                return ConfirmarReemplazoArca(nombreActual, nombreArca, documento);

            var eleccion = CustomMessageBox.Show(
                this,
                ClienteIdentidad.MensajeReemplazoArca(nombreActual, nombreArca, documento),
                "Datos de ARCA",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No);
            return eleccion == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Replaces the form with ARCA's data. It asks first when a different name is already
        /// loaded, keeps the previous names if ARCA returned none, and ends by setting the number
        /// shown through ClienteIdentidad.DocumentoParaTipo.
        /// </summary>
        private void AplicarDatosConstancia(AfipConstanciaPersona persona, string? documentoIngresado = null)
        {
            var nombreFicha = NombreEnFicha();
            var nombreArca = ClienteIdentidad.NombreDeArca(persona);

            // Confirmation is requested only when both names are present and MismoNombre judges
            // them different; otherwise the data is applied directly.
            if (!string.IsNullOrWhiteSpace(nombreFicha)
                && !string.IsNullOrWhiteSpace(nombreArca)
                && !ClienteIdentidad.MismoNombre(nombreFicha, nombreArca)
                && !ConfirmarUsoDeArca(nombreFicha, nombreArca, persona.Documento))
            {
                // When declined, the choice is logged and nothing in the form changes, not even
                // the number.
                AppLog.Info("Clientes", "DatosArcaDescartados",
                    "El usuario mantuvo los datos de la ficha en lugar de los de ARCA.",
                    "OK", extra: new Dictionary<string, string?>
                    {
                        ["ClienteId"] = _clienteOriginal.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        ["NombreFicha"] = nombreFicha,
                        ["NombreArca"] = nombreArca,
                    });
                return;
            }

            // Snapshot of the names, restored later if ARCA returned none.
            var datosPrevios = (txtRazon.Text, txtNombre.Text, txtApellido.Text);

            LimpiarCamposCliente();

            // Documento
            txtNroDoc.Text = persona.Documento;

            // Tipo
            switch (persona.TipoClave?.TrimToNull()?.ToUpperInvariant())
            {
                // CUIT, CUIL and CDI keys select CUIT. With any other or missing key, a number of
                // up to 8 characters selects DNI, and a longer one leaves whatever selection the
                // clearing left.
                case "CUIT":
                case "CUIL":
                case "CDI":
                    cmbTipoDoc.SelectedItem = "CUIT";
                    break;
                default:
                    if (persona.Documento.Length <= 8)
                        cmbTipoDoc.SelectedItem = "DNI";
                    break;
            }

            // Condición IVA
            if (!string.IsNullOrWhiteSpace(persona.CondicionIva))
                CondicionIvaSeleccionada = persona.CondicionIva;

            // Domicilio
            var domicilioTexto = persona.DomicilioFiscal?.Formatear();
            // The address is overwritten only when ARCA's formatted address is not blank;
            // otherwise the box stays cleared.
            if (!string.IsNullOrWhiteSpace(domicilioTexto))
                txtDomicilio.Text = domicilioTexto;

            // Nombre vs. Razón Social según el tipo de clave
            if (persona.EsPersonaJuridica)
            {
                // Falls back from the trimmed razón social to the full name; the last fallback is
                // the box that was just cleared, so it stays empty if ARCA sent neither.
                txtRazon.Text = persona.RazonSocial?.TrimToNull() ?? persona.NombreCompleto ?? txtRazon.Text;
                txtNombre.Text = persona.Nombre?.TrimToNull() ?? string.Empty;
                txtApellido.Text = persona.Apellido?.TrimToNull() ?? string.Empty;
            }
            else
            {
                var fullName = persona.NombreCompleto;
                if (!string.IsNullOrWhiteSpace(fullName))
                {
                    // Empty entries are dropped, so "Ana  María López" gives "Ana María" and
                    // "López".
                    var partes = fullName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (partes.Length > 1)
                    {
                        txtNombre.Text = string.Join(" ", partes.Take(partes.Length - 1));
                        txtApellido.Text = partes.Last();
                    }
                    else
                    {
                        // A one-word full name goes entirely into the first name.
                        txtNombre.Text = fullName;
                        txtApellido.Text = string.Empty;
                    }
                }
                else
                {
                    // Both fallbacks are the boxes just cleared, so a name part ARCA didn't send
                    // ends up empty.
                    txtNombre.Text = persona.Nombre?.TrimToNull() ?? txtNombre.Text;
                    txtApellido.Text = persona.Apellido?.TrimToNull() ?? txtApellido.Text;
                }

                // Para monotributista / freelancer, si vino razón social, la dejamos cargada
                if (!string.IsNullOrWhiteSpace(persona.RazonSocial))
                {
                    // A razón social is kept even for a natural person; without one, a Consumidor
                    // Final customer gets the full name as razón social.
                    txtRazon.Text = persona.RazonSocial;
                }
                else if (CondicionIvaSeleccionada == "Consumidor Final"
                         && !string.IsNullOrWhiteSpace(persona.NombreCompleto))
                {
                    txtRazon.Text = persona.NombreCompleto;
                }
            }

            // Si ARCA no devolvió nombre/razón social, conservamos lo que estaba.
            if (string.IsNullOrWhiteSpace(nombreArca))
            {
                (txtRazon.Text, txtNombre.Text, txtApellido.Text) = datosPrevios;
            }

            // Advertencias útiles (sólo informativas)
            IReadOnlyList<string> advertencias = ConstanciaReceptorMapper.Advertencias(persona);
            // Warnings are informational and don't stop the data from being applied.
            if (advertencias.Count > 0)
            {
                CustomMessageBox.Show(
                    ConstanciaReceptorMapper.MensajeAdvertencias(advertencias),
                    "Advertencias de ARCA",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }

            // Forced here, so an Exento result moves the type to CUIT even if DNI was selected.
            OnProp(nameof(PuedeBuscarConstancia));
            SincronizarTipoDoc(true);

            // Siempre mostramos el documento que ingresó el usuario (ya normalizado),
            // no el que devuelve ARCA, para no sorprender cuando busca por otro formato.
            // Excepción: cuando ARCA identificó la persona y el usuario ingresó un CUIT/CUIL,
            // cerramos el dígito verificador (padrón) o normalizamos CUIL→CUIT.
            txtNroDoc.Text = ClienteIdentidad.DocumentoParaTipo(
                cmbTipoDoc.SelectedItem as string, persona.Documento, documentoIngresado);
        }

        /// <summary>
        /// Applies the allowed document type for the current condition: Responsable Inscripto and
        /// Monotributo force CUIT, Consumidor Final forces DNI, and Exento keeps CUIT or DNI unless
        /// forced or unset. It then re-announces the two visibility properties.
        /// </summary>
        private void SincronizarTipoDoc(bool forzarPreferido = false)
        {
            // Fuera de Argentina no hay ningún campo "Condición IVA" que sincronizar.
            if (!BusinessRegion.IsArgentina)
            {
                // Other regions have no condition-to-type rule, but the visibility properties are
                // still refreshed.
                OnProp(nameof(ShowCamposReceptor));
                OnProp(nameof(ShowNombreApellido));
                return;
            }

            var tipo = cmbTipoDoc.SelectedItem as string;

            switch (CondicionIvaSeleccionada)
            {
                case "IVA Responsable Inscripto":
                case "Monotributo":
                    // Responsable Inscripto and Monotributo accept only CUIT.
                    if (tipo != "CUIT")
                        cmbTipoDoc.SelectedItem = "CUIT";
                    break;

                case "Consumidor Final":
                    // Consumidor Final accepts only DNI.
                    if (tipo != "DNI")
                        cmbTipoDoc.SelectedItem = "DNI";
                    break;

                case "Exento":
                    // Exento admite CUIT o DNI. Forzamos CUIT cuando:
                    //   - se cambió a Exento y el tipo actual no es válido (forzarPreferido), o
                    //   - el usuario editaba un cliente cuyo tipo guardado no es válido.
                    if (forzarPreferido || (tipo != "CUIT" && tipo != "DNI"))
                        cmbTipoDoc.SelectedItem = "CUIT";
                    break;
            }

            // Raised last because both visibility properties read the type and the condition as
            // they now stand.
            OnProp(nameof(ShowCamposReceptor));
            OnProp(nameof(ShowNombreApellido));
        }

        // Validación de CUIT
        private bool ValidarCUIT(string cuit)
        {
            // Rejects anything that isn't exactly 11 digits before computing the check digit.
            if (cuit.Length != CUIT_AUTOCOMPLETE_DIGITS || !cuit.All(char.IsDigit))
                return false;
            // Worked example: for 20123456786 the weighted sum of the first ten digits is 148, 148
            // % 11 = 5, and the expected digit is 11 - 5 = 6, which matches the last digit.
            int[] serie = { 5, 4, 3, 2, 7, 6, 5, 4, 3, 2 };
            int suma = Enumerable.Range(0, 10)
                                 .Sum(i => serie[i] * (cuit[i] - '0'));
            int m = suma % CUIT_AUTOCOMPLETE_DIGITS;
            // A remainder of 0 expects 0, a remainder of 1 expects 9, and any other remainder r
            // expects 11 - r.
            int verificador = m == 0 ? 0
                              : m == 1 ? 9
                              : CUIT_AUTOCOMPLETE_DIGITS - m;
            return verificador == (cuit[10] - '0');
        }

        // Validación de identidad uruguaya (CI/RUT) contra doc normalizado.
        internal static string? ValidarIdentidadUy(string? tipoDocumento, string numero, string nombreORazon, out string documentoNormalizado)
        {
            // The out value is set first so it exists on every early return. Checks run in order
            // (type, number, name), and the first failure's message is returned; null means valid.
            documentoNormalizado = string.Empty;
            var tipo = DocumentosUruguay.NormalizarTipo(tipoDocumento);

            if (string.IsNullOrEmpty(tipo))
                return "Elegí el tipo de documento.";

            if (!DocumentosUruguay.TryNormalizar(tipo, numero, out documentoNormalizado, out var errorNormalizacion))
                return errorNormalizacion;

            if (string.IsNullOrWhiteSpace(nombreORazon))
                return "Ingresá el nombre o la razón social del cliente.";

            return null;
        }

        /// <summary>
        /// Shows the first failing rule's message and returns false. On success, doc holds the
        /// number to store: digits only in Argentina, or the normalised form in Uruguay.
        /// </summary>
        private bool ValidarDatos(out string doc)
        {
            // Digits only: "20-12345678-6" becomes "20123456786"; in Uruguay this value is
            // replaced by the normalised one.
            doc = new string(txtNroDoc.Text.Where(char.IsDigit).ToArray());
            var tipo = cmbTipoDoc.SelectedItem as string;

            if (BusinessRegion.IsUruguay)
            {
                // Uruguay validates the raw text rather than the digits, and requires only the
                // razón social box as the name.
                var errorUy = ValidarIdentidadUy(tipo, txtNroDoc.Text, txtRazon.Text, out doc);
                if (errorUy != null)
                {
                    CustomMessageBox.Show(errorUy, "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
                return true;
            }

            // Argentine rule order: number present, DNI check, CUIT checksum, razón social unless
            // Consumidor Final or Exento without CUIT, then the condition-to-type rules, and
            // finally an address for Exento with CUIT.
            if (string.IsNullOrWhiteSpace(doc))
            {
                CustomMessageBox.Show("El documento es obligatorio.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // General: largo + dígito verificador del DNI (ARCA permite hasta 99.999.999).
            var errorDni = ClienteIdentidad.ErrorDni(tipo, doc);
            // ClienteIdentidad.ErrorDni returns a message when the number fails the DNI rules for
            // the selected type, or null when it passes.
            if (errorDni != null)
            {
                CustomMessageBox.Show(errorDni, "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            if (tipo == "CUIT" && (doc.Length != 11 || !ValidarCUIT(doc)))
            {
                CustomMessageBox.Show("CUIT inválido.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // Razón social obligatoria salvo CF (o Exento sin CUIT)
            if (CondicionIvaSeleccionada != "Consumidor Final"
                && !(CondicionIvaSeleccionada == "Exento" && tipo != "CUIT")
                && string.IsNullOrWhiteSpace(txtRazon.Text))
            {
                CustomMessageBox.Show("La razón social es obligatoria.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // Consumidor Final → solo DNI
            if (CondicionIvaSeleccionada == "Consumidor Final" && tipo != "DNI")
            {
                // Also reached when no type is selected, because a null type is not "DNI".
                CustomMessageBox.Show("Consumidor Final solo admite DNI.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            // RI o Monotributo → solo CUIT
            if ((CondicionIvaSeleccionada == "IVA Responsable Inscripto"
                 || CondicionIvaSeleccionada == "Monotributo")
                 && tipo != "CUIT")
            {
                CustomMessageBox.Show("Debe ingresar CUIT para la condición seleccionada.",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // Exento → CUIT o DNI
            if (CondicionIvaSeleccionada == "Exento" && tipo != "CUIT" && tipo != "DNI")
            {
                // Reached only if the selection is neither type, for example after it was cleared.
                CustomMessageBox.Show("Exento solo admite CUIT o DNI.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            // Exento con CUIT → domicilio obligatorio (requerimiento de ARCA)
            if (CondicionIvaSeleccionada == "Exento"
                && tipo == "CUIT"
                && string.IsNullOrWhiteSpace(txtDomicilio.Text))
            {
                CustomMessageBox.Show("El domicilio es obligatorio para clientes Exentos con CUIT.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Both tests must pass: MailAddress must parse it, and the text must contain '@' and '.';
        /// an address that parses but has no dot is still rejected.
        /// </summary>
        private static bool EmailValido(string email)
        {
            try
            {
                var addr = new MailAddress(email);
                return email.Contains('@') && email.Contains('.');
            }
            catch { return false; }
        }

        /// <summary>
        /// Nothing is written to the customer until validation and the optional email check have
        /// both passed.
        /// </summary>
        private void Guardar_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidarDatos(out var doc))
                return;

            var email = txtEmail.Text.Trim();
            if (!string.IsNullOrWhiteSpace(email) && !EmailValido(email))
            {
                CustomMessageBox.Show("El email ingresado no es válido.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtEmail.Focus();
                return;
            }

            // The razón social before this save is captured for the log.
            var nombreAnterior = _clienteOriginal.RazonSocial;
            // The customer passed in is modified in place, so in edit mode the caller's object
            // changes.
            ClienteEditado = _clienteOriginal;

            // Construimos Nombre y Apellido SIEMPRE:
            var fullName = (txtNombre.Text.Trim() + " " + txtApellido.Text.Trim()).Trim();

            // A natural person here means Consumidor Final, or Exento with DNI.
            var esPersonaFisica = CondicionIvaSeleccionada == "Consumidor Final"
                || (CondicionIvaSeleccionada == "Exento"
                    && (cmbTipoDoc.SelectedItem as string) == "DNI");

            if (BusinessRegion.IsUruguay)
            {
                // En UY toda la identidad va en RazonSocial; Nombre no se toca.
                ClienteEditado.RazonSocial = txtRazon.Text.Trim();
            }
            else
            {
                // Si es F.Física (CF, o Exento con DNI), RazonSocial = nombre completo
                ClienteEditado.RazonSocial = esPersonaFisica
                    ? fullName
                    : txtRazon.Text.Trim();

                // Nombre siempre queda cargado con el nombre completo
                ClienteEditado.Nombre = fullName;
            }

            // Stored as the combo text, or null when nothing is selected.
            ClienteEditado.TipoDoc = cmbTipoDoc.SelectedItem as string;
            ClienteEditado.NroDoc = doc;
            ClienteEditado.CondicionIVA = BusinessRegion.IsUruguay
                ? null
                : CondicionIvaSeleccionada;
            // Blank optional fields are stored as null rather than as empty strings.
            ClienteEditado.Domicilio = string.IsNullOrWhiteSpace(txtDomicilio.Text)
                ? null
                : txtDomicilio.Text.Trim();
            ClienteEditado.Observaciones = string.IsNullOrWhiteSpace(txtObservaciones.Text)
                ? null
                : txtObservaciones.Text.Trim();
            ClienteEditado.Email = string.IsNullOrWhiteSpace(email) ? null : email;

            // A customer whose Id isn't positive is logged as "NUEVO".
            AppLog.Info("Clientes", "GuardarCliente", "Cliente guardado en dialogo.", "OK",
                extra: new Dictionary<string, string?>
                {
                    ["ClienteId"] = ClienteEditado.Id > 0
                        ? ClienteEditado.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        : "NUEVO",
                    ["NombreAnterior"] = string.IsNullOrWhiteSpace(nombreAnterior) ? null : nombreAnterior,
                    ["RazonSocial"] = ClienteEditado.RazonSocial,
                    ["Nombre"] = ClienteEditado.Nombre,
                    ["TipoDoc"] = ClienteEditado.TipoDoc,
                    ["NroDoc"] = ClienteEditado.NroDoc
                });

            // For a window opened with ShowDialog, this closes it and returns true to the caller.
            DialogResult = true;
        }
    }
}
