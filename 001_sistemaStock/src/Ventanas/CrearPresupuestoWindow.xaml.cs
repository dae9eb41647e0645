/*
 * Collects the options for saving a presupuesto (print format, copy count, printer, optional
 * email, observations and optional customer data) and, on Guardar or GuardarEImprimir, packs them
 * into a PresupuestoSolicitud exposed through Resultado with DialogResult set to true. The window
 * is its own DataContext, and each setter raises PropertyChanged for itself and for the derived
 * validation and visibility properties that the XAML binds to. The customer fields and the
 * ClienteSeleccionado combo stay in sync through two guard flags: picking a saved client fills the
 * fields, and editing any field switches the combo back to the manual placeholder. When fiscal
 * features and certificate settings are present, a DNI or CUIT can be looked up through
 * IConstanciaInscripcionService and the answer copied into the fields. The window height is fitted
 * to the screen work area when it is first shown and re-checked after size or content changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using static sistemaStock.Helpers.AppLog;

namespace sistemaStock.Ventanas
{
    public partial class CrearPresupuestoWindow : Window, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Copy count bounds, inclusive. CopiasValidas checks against them and CopiasError prints
        /// them, so changing either value updates both the validation and the message.
        /// </summary>
        private const int CopiasMinimas = 1;
        private const int CopiasMaximas = 10;
        /// <summary>
        /// Comes from the constructor argument or the service provider, and becomes a
        /// NullDatabaseHelper if resolving it throws, so the window can still open without a
        /// database.
        /// </summary>
        private readonly IDatabaseHelper _dbHelper;
        /// <summary>
        /// Entry with Id -1 that always sits first in ClientesDisponibles and stands for manual
        /// data entry. The code identifies it by Id, which saved clients (Id &gt; 0) never share.
        /// </summary>
        private readonly Cliente _clienteManualPlaceholder;
        /// <summary>
        /// Resolved once in the constructor. PuedeMostrarBusquedaAfip tests for the
        /// NullConstanciaInscripcionService fallback to hide the lookup when no real service is
        /// registered.
        /// </summary>
        private readonly IConstanciaInscripcionService _constanciaService;
        /// <summary>
        /// Canonical IVA condition strings in display order. ActualizarTiposDocumentoDisponibles
        /// and NormalizarTipoDocumento switch on these exact spellings with case-sensitive
        /// patterns, so a change here must be mirrored there. AplicarPais finds the condition combo
        /// by reference to this same instance.
        /// </summary>
        private static readonly IReadOnlyList<string> CondicionesIvaBase = new[]
        {
            "Consumidor Final",
            "IVA Responsable Inscripto",
            "Monotributo",
            "Exento"
        };
        /// <summary>
        /// Token source of the lookup in progress, or null. Each new search cancels and replaces
        /// it, and OnClosed cancels whatever is still pending.
        /// </summary>
        private CancellationTokenSource? _constanciaCts;
        // Safety margin for MaxHeight to prevent bottom buttons from being cut off.
        private const double WindowVerticalSafetyMargin = 12;
        /// <summary>
        /// True while a Background-priority ApplyWorkAreaConstraints call is queued, so repeated
        /// requests collapse into one.
        /// </summary>
        private bool _pendingWorkAreaUpdate;
        /// <summary>
        /// Re-entrancy guard while EnsureVisible runs, since resizing the window there can raise
        /// SizeChanged and request another update.
        /// </summary>
        private bool _applyingWorkArea;
        /// <summary>
        /// Set by SeleccionarClienteManual so the ClienteSeleccionado setter neither refills the
        /// fields from the placeholder nor clears the email.
        /// </summary>
        private bool _suspendiendoSyncDesdeCampos;
        /// <summary>
        /// Set while code writes the customer fields from a saved client or from a lookup. Without
        /// it, every field setter would call SeleccionarClienteManual and drop the selection in the
        /// middle of the fill.
        /// </summary>
        private bool _actualizandoDatosDesdeSeleccion;
        private bool _buscandoConstancia;
        /// <summary>
        /// Copy count typed for ticket formats. It is saved when the format switches to A4, which
        /// forces the preset count, and restored when the format leaves A4.
        /// </summary>
        private string _copiasManualBackup;
        private A4CopyPreset _selectedA4CopyPreset = A4CopyPreset.Original;
        private PresupuestoFormatoOption? _formatoSeleccionado;
        private string? _impresoraSeleccionada;
        private string _copiasText;
        private bool _enviarPorEmail;
        private string _emailDestinatario;
        private bool _guardarEmailEnCliente;
        private string _observaciones;
        private bool _identificarCliente;
        private bool _guardarCliente;
        private Cliente? _clienteSeleccionado;
        private string _clienteNombre;
        private string _clienteApellido;
        private string _clienteDocumento;
        private string _clienteDomicilio;
        private string _condicionIvaSeleccionada;
        private string _tipoDocumentoSeleccionado;

        /// <summary>
        /// Each value equals its number of copies, so casting to int gives the text written into
        /// CopiasText in A4 mode.
        /// </summary>
        public enum A4CopyPreset
        {
            Original = 1,
            OriginalDuplicado = 2,
            OriginalDuplicadoTriplicado = 3
        }

        /// <summary>
        /// Codigo identifies the option in code ("A4" drives UsaFormatoA4, and
        /// ElegirFormatoPredeterminado selects by Codigo). PaperWidthMm carries the paper width.
        /// </summary>
        public sealed record PresupuestoFormatoOption(string Codigo, string Display, PdfHelper.TicketFormato Formato, int PaperWidthMm);

        /// <summary>
        /// ClienteId is filled only when a saved client (Id &gt; 0) was selected. A manually typed
        /// customer carries null.
        /// </summary>
        public sealed record PresupuestoCliente(string Nombre, string Apellido, string Documento, string Domicilio, string CondicionIva, string TipoDocumento, int? ClienteId = null)
        {
            /// <summary>
            /// Only the four free-text fields count. Condition and document type always have a
            /// value and are ignored.
            /// </summary>
            public bool TieneDatos => !string.IsNullOrWhiteSpace(Nombre) || !string.IsNullOrWhiteSpace(Apellido) || !string.IsNullOrWhiteSpace(Documento) || !string.IsNullOrWhiteSpace(Domicilio);
            /// <summary>
            /// Used whenever IdentificarCliente is off, whatever the customer fields still contain.
            /// </summary>
            public static PresupuestoCliente SinIdentificar { get; } = new(string.Empty, string.Empty, string.Empty, string.Empty, "Consumidor Final", "Cons. Final", null);
        }

        /// <summary>
        /// Built only by TryCrearSolicitud after all validations have passed. The caller reads it
        /// through Resultado.
        /// </summary>
        public sealed record PresupuestoSolicitud(bool Imprimir, int Copias, string? Impresora, PresupuestoFormatoOption Formato, bool IdentificarCliente, bool GuardarCliente, PresupuestoCliente Cliente, string Observaciones,
            bool EnviarPorEmail = false, string EmailDestinatario = "", bool GuardarEmailEnCliente = false);

        public ObservableCollection<string> Impresoras { get; }
        public ObservableCollection<Cliente> ClientesDisponibles { get; }
        public ObservableCollection<string> TiposDocumentoDisponibles { get; }
        /// <summary>
        /// Also raises PuedeUsarBusquedaAfip, so the lookup button disables while a search runs and
        /// enables again when the finally block clears the flag.
        /// </summary>
        public bool BuscandoConstancia
        {
            get => _buscandoConstancia;
            private set
            {
                if (_buscandoConstancia == value)
                {
                    return;
                }

                _buscandoConstancia = value;
                OnPropertyChanged(nameof(BuscandoConstancia));
                OnPropertyChanged(nameof(PuedeUsarBusquedaAfip));
            }
        }

        /// <summary>
        /// All four conditions must hold. The certificate check reads the settings and hits the
        /// file system each time the binding re-evaluates.
        /// </summary>
        public bool PuedeMostrarBusquedaAfip
            => BusinessRegion.FiscalEnabled && IdentificarCliente && TieneCredencialesAfipConfiguradas() && _constanciaService is not NullConstanciaInscripcionService;

        /// <summary>
        /// Adds runtime conditions on top of visibility. Example: with Consumidor Final and type
        /// "Cons. Final" the result is false even when a document is typed, because only CUIT and
        /// DNI can be looked up.
        /// </summary>
        public bool PuedeUsarBusquedaAfip
            => PuedeMostrarBusquedaAfip && !BuscandoConstancia && !string.IsNullOrWhiteSpace(ClienteDocumento) && (TipoDocumentoSeleccionado.Equals("CUIT", StringComparison.OrdinalIgnoreCase) || TipoDocumentoSeleccionado.Equals("DNI", StringComparison.OrdinalIgnoreCase));

        public Visibility BusquedaAfipVisibility
        {
            get
            {
                // Visibility ignores the busy flag and the document text, so the button stays
                // visible but disabled during a search or while the document is empty.
                if (!PuedeMostrarBusquedaAfip || (!TipoDocumentoSeleccionado.Equals("CUIT", StringComparison.OrdinalIgnoreCase) && !TipoDocumentoSeleccionado.Equals("DNI", StringComparison.OrdinalIgnoreCase)))
                {
                    return Visibility.Collapsed;
                }
                
                return Visibility.Visible;
            }
        }

        /// <summary>
        /// Credentials count as configured only when the PFX path is non-blank, the file exists and
        /// a password is stored.
        /// </summary>
        private static bool TieneCredencialesAfipConfiguradas()
        {
            return !string.IsNullOrWhiteSpace(Properties.Settings.Default.RutaCertificadoPfx)
                && File.Exists(Properties.Settings.Default.RutaCertificadoPfx)
                && !string.IsNullOrWhiteSpace(Properties.Settings.Default.PasswordCertificado);
        }
        /// <summary>
        /// Filled once in the constructor with three fixed instances (58, 80 and A4). Reference
        /// equality in FormatoSeleccionado relies on these instances.
        /// </summary>
        public IReadOnlyList<PresupuestoFormatoOption> FormatosDisponibles { get; }

        public PresupuestoFormatoOption? FormatoSeleccionado
        {
            get => _formatoSeleccionado;
            set
            {
                // Reference comparison is used because the combo hands back the same instances
                // that FormatosDisponibles holds.
                if (ReferenceEquals(_formatoSeleccionado, value))
                {
                    return;
                }

                // Captured before the assignment so the code can tell when the format is leaving
                // A4 and the manual count must be restored.
                var wasA4 = UsaFormatoA4;
                _formatoSeleccionado = value;
                OnPropertyChanged(nameof(FormatoSeleccionado));
                OnPropertyChanged(nameof(PuedeConfirmar));
                OnPropertyChanged(nameof(UsaFormatoA4));
                OnPropertyChanged(nameof(ManualCopiasVisibility));
                OnPropertyChanged(nameof(A4CopiasVisibility));

                // Example: manual count "4", switch to A4 with preset OriginalDuplicado gives
                // CopiasText "2" and backup "4". Switching back to 80 restores "4".
                if (UsaFormatoA4)
                {
                    _copiasManualBackup = CopiasText;
                    CopiasText = ((int)SelectedA4CopyPreset).ToString(CultureInfo.InvariantCulture);
                }
                else if (wasA4)
                {
                    // A blank backup falls back to the minimum, "1".
                    var restoredCopies = string.IsNullOrWhiteSpace(_copiasManualBackup)
                        ? CopiasMinimas.ToString(CultureInfo.InvariantCulture)
                        : _copiasManualBackup;
                    CopiasText = restoredCopies;
                }
            }
        }

        public string? ImpresoraSeleccionada
        {
            get => _impresoraSeleccionada;
            set
            {
                if (_impresoraSeleccionada == value)
                {
                    return;
                }

                _impresoraSeleccionada = value;
                OnPropertyChanged(nameof(ImpresoraSeleccionada));
            }
        }

        /// <summary>
        /// Every change re-raises all copy-validation properties and PuedeConfirmar, because they
        /// are all computed from this text.
        /// </summary>
        public string CopiasText
        {
            get => _copiasText;
            set
            {
                if (_copiasText == value)
                {
                    return;
                }

                _copiasText = value ?? string.Empty;
                OnPropertyChanged(nameof(CopiasText));
                OnPropertyChanged(nameof(CopiasValidas));
                OnPropertyChanged(nameof(CopiasError));
                OnPropertyChanged(nameof(CopiasErrorVisibility));
                OnPropertyChanged(nameof(PuedeConfirmar));

                // Keeps the A4 preset in step with the text. It writes the backing field directly,
                // not the property, so SelectedA4CopyPreset does not write CopiasText back and
                // start a loop. A value outside 1 to 3, such as "5", leaves the preset unchanged.
                if (UsaFormatoA4 && int.TryParse(_copiasText, NumberStyles.None, CultureInfo.InvariantCulture, out var parsedCopies) && Enum.IsDefined(typeof(A4CopyPreset), parsedCopies))
                {
                    _selectedA4CopyPreset = (A4CopyPreset)parsedCopies;
                    OnPropertyChanged(nameof(SelectedA4CopyPreset));
                }
            }
        }

        public bool CopiasValidas
        {
            get
            {
                // NumberStyles.None rejects signs, spaces and separators, so "", " 3" and "+3" are
                // invalid. A digit string too long for int fails to parse and is also invalid.
                if (!int.TryParse(CopiasText, NumberStyles.None, CultureInfo.InvariantCulture, out var copias))
                {
                    return false;
                }

                // Example: "10" is valid and "11" or "0" is not.
                return copias >= CopiasMinimas && copias <= CopiasMaximas;
            }
        }

        /// <summary>
        /// False while no format is selected.
        /// </summary>
        public bool UsaFormatoA4 => string.Equals(FormatoSeleccionado?.Codigo, "A4", StringComparison.OrdinalIgnoreCase);

        public Visibility ManualCopiasVisibility => UsaFormatoA4 ? Visibility.Collapsed : Visibility.Visible;

        public Visibility A4CopiasVisibility => UsaFormatoA4 ? Visibility.Visible : Visibility.Collapsed;

        public A4CopyPreset SelectedA4CopyPreset
        {
            get => _selectedA4CopyPreset;
            set
            {
                if (_selectedA4CopyPreset == value)
                {
                    return;
                }

                _selectedA4CopyPreset = value;
                OnPropertyChanged(nameof(SelectedA4CopyPreset));

                // Outside A4 the preset is stored but does not touch the manual copy count.
                if (UsaFormatoA4)
                {
                    CopiasText = ((int)value).ToString(CultureInfo.InvariantCulture);
                }
            }
        }

        /// <summary>
        /// Empty when the count is valid. TryCrearSolicitud shows this text in its warning box.
        /// </summary>
        public string CopiasError
        {
            get
            {
                if (CopiasValidas)
                {
                    return string.Empty;
                }

                return $"Ingresá un número entre {CopiasMinimas} y {CopiasMaximas}.";
            }
        }

        public Visibility CopiasErrorVisibility => CopiasValidas ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// The email is checked only when sending by email is on, so an invalid leftover address
        /// does not block saving otherwise.
        /// </summary>
        public bool PuedeConfirmar => CopiasValidas && FormatoSeleccionado is not null && (!EnviarPorEmail || EsEmailValido(EmailDestinatario));

        public bool PuedeEnviarEmail => PlanGatingHelper.PuedeEnviarFacturasEmail();

        public bool EnviarPorEmail
        {
            get => _enviarPorEmail;
            set
            {
                if (_enviarPorEmail == value)
                    return;

                _enviarPorEmail = value;

                // Al activar, precargar el email del cliente seleccionado si es que hay uno
                if (value)
                {
                    var cli = ClienteSeleccionado;
                    if (cli != null && cli.Id > 0 && !string.IsNullOrWhiteSpace(cli.Email))
                    {
                        EmailDestinatario = cli.Email.Trim();
                    }
                }

                OnPropertyChanged(nameof(EnviarPorEmail));
                OnPropertyChanged(nameof(MostrarAyudaEmail));
                OnPropertyChanged(nameof(MostrarGuardarEmailCheck));
                OnPropertyChanged(nameof(PuedeConfirmar));
                OnPropertyChanged(nameof(EmailErrorVisibility));
                OnPropertyChanged(nameof(EmailErrorTexto));
            }
        }

        /// <summary>
        /// Changing the address re-evaluates PuedeConfirmar and the error text, which both depend
        /// on EsEmailValido.
        /// </summary>
        public string EmailDestinatario
        {
            get => _emailDestinatario;
            set
            {
                if (_emailDestinatario == value)
                    return;

                _emailDestinatario = value ?? string.Empty;

                OnPropertyChanged(nameof(EmailDestinatario));
                OnPropertyChanged(nameof(PuedeConfirmar));
                OnPropertyChanged(nameof(EmailErrorVisibility));
                OnPropertyChanged(nameof(EmailErrorTexto));
            }
        }

        public string EmailAyudaTexto => "El presupuesto se enviará junto con el PDF en formato A4.";

        public bool MostrarAyudaEmail => EnviarPorEmail;

        /// <summary>
        /// Shown only while email sending is on and the address fails EsEmailValido.
        /// </summary>
        public Visibility EmailErrorVisibility =>
            EnviarPorEmail && !EsEmailValido(EmailDestinatario)
                ? Visibility.Visible
                : Visibility.Collapsed;

        /// <summary>
        /// Picks the message only by whether anything was typed. Validity is decided by
        /// EmailErrorVisibility and TryCrearSolicitud.
        /// </summary>
        public string EmailErrorTexto
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(EmailDestinatario))
                    return "Ingresá un email válido.";

                return "Ingresá el email del destinatario para poder enviarlo.";
            }
        }

        public bool GuardarEmailEnCliente
        {
            get => _guardarEmailEnCliente;
            set
            {
                if (_guardarEmailEnCliente == value)
                    return;

                _guardarEmailEnCliente = value;
                OnPropertyChanged(nameof(GuardarEmailEnCliente));
            }
        }

        /// <summary>
        /// Only a saved client (Id &gt; 0) can receive the email. The placeholder's Id -1 and a
        /// null selection hide the check.
        /// </summary>
        public bool MostrarGuardarEmailCheck =>
            EnviarPorEmail && ClienteSeleccionado?.Id > 0;

        /// <summary>
        /// Falls back to the word "cliente" when nothing is selected.
        /// </summary>
        public string GuardarEmailTexto =>
            "Guardar email en " + (ClienteSeleccionado?.Descripcion ?? "cliente");

        public string Observaciones
        {
            get => _observaciones;
            set
            {
                if (_observaciones == value)
                {
                    return;
                }

                _observaciones = value ?? string.Empty;
                OnPropertyChanged(nameof(Observaciones));
            }
        }

        /// <summary>
        /// Turning identification on or off changes which panels and lookup controls apply, so
        /// every dependent property is re-raised.
        /// </summary>
        public bool IdentificarCliente
        {
            get => _identificarCliente;
            set
            {
                if (_identificarCliente == value)
                {
                    return;
                }

                _identificarCliente = value;
                OnPropertyChanged(nameof(IdentificarCliente));
                OnPropertyChanged(nameof(DatosClienteVisibility));
                OnPropertyChanged(nameof(DatosPersonaVisibility));
                OnPropertyChanged(nameof(DatosEmpresaVisibility));
                OnPropertyChanged(nameof(PuedeMostrarBusquedaAfip));
                OnPropertyChanged(nameof(BusquedaAfipVisibility));
                OnPropertyChanged(nameof(PuedeUsarBusquedaAfip));
                
                // Si se deselecciona identificar cliente, desactivar guardar cliente
                if (!value && GuardarCliente)
                {
                    GuardarCliente = false;
                }

                // The customer panel shows or hides and changes the content height, so the work
                // area fit is re-checked after layout.
                RequestWorkAreaUpdate();
            }
        }

        public Visibility DatosClienteVisibility => IdentificarCliente ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// True when at least one real client was loaded besides the placeholder.
        /// CargarClientesAsync raises it after loading.
        /// </summary>
        public bool HayClientesGuardados => ClientesDisponibles.Any(c => c.Id != _clienteManualPlaceholder.Id);

        public bool GuardarCliente
        {
            get => _guardarCliente;
            set
            {
                // Coerces the value: requesting true while IdentificarCliente is off stores false.
                var expected = value && IdentificarCliente;
                if (_guardarCliente == expected)
                {
                    return;
                }

                _guardarCliente = expected;
                OnPropertyChanged(nameof(GuardarCliente));
            }
        }

        public Cliente? ClienteSeleccionado
        {
            get => _clienteSeleccionado;
            set
            {
                if (ReferenceEquals(_clienteSeleccionado, value))
                {
                    return;
                }

                // The notifications come before the early return, so the email check and its label
                // update even when the fields are left untouched.
                _clienteSeleccionado = value;
                OnPropertyChanged(nameof(ClienteSeleccionado));
                OnPropertyChanged(nameof(MostrarGuardarEmailCheck));
                OnPropertyChanged(nameof(GuardarEmailTexto));

                if (_suspendiendoSyncDesdeCampos)
                {
                    return;
                }

                // Choosing the placeholder or clearing the selection from the combo empties the
                // email, so a previous client's address is not reused.
                if (value == null || value.Id == _clienteManualPlaceholder.Id)
                {
                    EmailDestinatario = string.Empty;
                    return;
                }

                // Fills the fields first and then the email. The fill runs under
                // _actualizandoDatosDesdeSeleccion, so the field setters do not switch the
                // selection back.
                CompletarDatosDesdeCliente(value);
                EmailDestinatario = value.Email?.Trim() ?? string.Empty;
            }
        }

        public string ClienteNombre
        {
            get => _clienteNombre;
            set
            {
                if (_clienteNombre == value)
                {
                    return;
                }

                _clienteNombre = value ?? string.Empty;
                OnPropertyChanged(nameof(ClienteNombre));

                // Any edit made by the operator detaches the form from the saved client, which
                // causes a new client to be created from the typed data rather than the selected
                // one being reused.
                if (!_actualizandoDatosDesdeSeleccion)
                {
                    SeleccionarClienteManual();
                }
            }
        }

        public string ClienteApellido
        {
            get => _clienteApellido;
            set
            {
                if (_clienteApellido == value)
                {
                    return;
                }

                _clienteApellido = value ?? string.Empty;
                OnPropertyChanged(nameof(ClienteApellido));

                if (!_actualizandoDatosDesdeSeleccion)
                {
                    SeleccionarClienteManual();
                }
            }
        }

        public string ClienteDocumento
        {
            get => _clienteDocumento;
            set
            {
                if (_clienteDocumento == value)
                {
                    return;
                }

                _clienteDocumento = value ?? string.Empty;
                OnPropertyChanged(nameof(ClienteDocumento));
                // The lookup button depends on the document being non-blank.
                OnPropertyChanged(nameof(PuedeUsarBusquedaAfip));

                if (!_actualizandoDatosDesdeSeleccion)
                {
                    SeleccionarClienteManual();
                }
            }
        }

        public string ClienteDomicilio
        {
            get => _clienteDomicilio;
            set
            {
                if (_clienteDomicilio == value)
                {
                    return;
                }

                _clienteDomicilio = value ?? string.Empty;
                OnPropertyChanged(nameof(ClienteDomicilio));

                if (!_actualizandoDatosDesdeSeleccion)
                {
                    SeleccionarClienteManual();
                }
            }
        }

        public IReadOnlyList<string> CondicionesIvaDisponibles => CondicionesIvaBase;

        public string CondicionIvaSeleccionada
        {
            get => _condicionIvaSeleccionada;
            set
            {
                // Blank input normalizes to "Consumidor Final", so the property never holds an
                // empty condition.
                var normalized = string.IsNullOrWhiteSpace(value) ? "Consumidor Final" : value;
                if (_condicionIvaSeleccionada == normalized)
                {
                    return;
                }

                _condicionIvaSeleccionada = normalized;
                OnPropertyChanged(nameof(CondicionIvaSeleccionada));
                // The type list is refreshed before the visibility notifications, because it may
                // change TipoDocumentoSeleccionado and the panels depend on both values.
                ActualizarTiposDocumentoDisponibles();
                OnPropertyChanged(nameof(DatosPersonaVisibility));
                OnPropertyChanged(nameof(DatosEmpresaVisibility));
                OnPropertyChanged(nameof(PuedeUsarBusquedaAfip));
                OnPropertyChanged(nameof(BusquedaAfipVisibility));

                if (!_actualizandoDatosDesdeSeleccion)
                {
                    SeleccionarClienteManual();
                }
            }
        }

        public string TipoDocumentoSeleccionado
        {
            get => _tipoDocumentoSeleccionado;
            set
            {
                // Blank input normalizes to "Cons. Final". Other values are stored as given.
                // ActualizarTiposDocumentoDisponibles replaces a value that is missing from the
                // current list.
                var normalized = string.IsNullOrWhiteSpace(value) ? "Cons. Final" : value;
                if (_tipoDocumentoSeleccionado == normalized)
                {
                    return;
                }

                _tipoDocumentoSeleccionado = normalized;
                OnPropertyChanged(nameof(TipoDocumentoSeleccionado));
                OnPropertyChanged(nameof(DatosPersonaVisibility));
                OnPropertyChanged(nameof(DatosEmpresaVisibility));
                OnPropertyChanged(nameof(PuedeUsarBusquedaAfip));
                OnPropertyChanged(nameof(BusquedaAfipVisibility));

                if (!_actualizandoDatosDesdeSeleccion)
                {
                    SeleccionarClienteManual();
                }
            }
        }

        /// <summary>
        /// Each condition and document-type pair decides which data panel applies. The comparisons
        /// ignore case.
        /// </summary>
        private bool EsConsumidorFinalConDni => string.Equals(CondicionIvaSeleccionada, "Consumidor Final", StringComparison.OrdinalIgnoreCase) && string.Equals(TipoDocumentoSeleccionado, "DNI", StringComparison.OrdinalIgnoreCase);
        private bool EsExentoConDni => string.Equals(CondicionIvaSeleccionada, "Exento", StringComparison.OrdinalIgnoreCase) && string.Equals(TipoDocumentoSeleccionado, "DNI", StringComparison.OrdinalIgnoreCase);
        private bool EsResponsableConCuit => string.Equals(CondicionIvaSeleccionada, "IVA Responsable Inscripto", StringComparison.OrdinalIgnoreCase) && string.Equals(TipoDocumentoSeleccionado, "CUIT", StringComparison.OrdinalIgnoreCase);
        private bool EsMonotributoConCuit => string.Equals(CondicionIvaSeleccionada, "Monotributo", StringComparison.OrdinalIgnoreCase) && string.Equals(TipoDocumentoSeleccionado, "CUIT", StringComparison.OrdinalIgnoreCase);
        private bool EsExentoConCuit => string.Equals(CondicionIvaSeleccionada, "Exento", StringComparison.OrdinalIgnoreCase) && string.Equals(TipoDocumentoSeleccionado, "CUIT", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Uruguay always uses the person panel. In Argentina, Consumidor Final or Exento with DNI
        /// use it. Consumidor Final with "Cons. Final" shows neither panel.
        /// </summary>
        private bool DebeMostrarFormularioPersona => IdentificarCliente && (BusinessRegion.IsUruguay || EsConsumidorFinalConDni || EsExentoConDni);
        /// <summary>
        /// Company panel: Argentina only, and CUIT with Responsable Inscripto, Monotributo or
        /// Exento.
        /// </summary>
        private bool DebeMostrarFormularioEmpresa => !BusinessRegion.IsUruguay && IdentificarCliente && (EsResponsableConCuit || EsMonotributoConCuit || EsExentoConCuit);

        public Visibility DatosPersonaVisibility => DebeMostrarFormularioPersona ? Visibility.Visible : Visibility.Collapsed;
        public Visibility DatosEmpresaVisibility => DebeMostrarFormularioEmpresa ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Rounded to two decimals in the constructor and displayed as split integer and decimal
        /// parts.
        /// </summary>
        public decimal Total { get; }
        public string CurrencyCode { get; }
        public string PrefixCurrency { get; }
        public string SuffixCurrency { get; }
        public string TotalIntegerPart { get; }
        public string TotalDecimalPart { get; }
        public PresupuestoSolicitud? Resultado { get; private set; }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Backing fields and collections are set before InitializeComponent because the bindings
        /// read them as soon as the XAML loads. AplicarPais needs the built tree, and the format is
        /// chosen last so the A4 copy logic starts from the count "1".
        /// </summary>
        public CrearPresupuestoWindow(decimal total, string currencyCode, string prefixCurrency, string suffixCurrency, IDatabaseHelper? database = null)
        {
            _clienteManualPlaceholder = new Cliente
            {
                Id = -1,
                RazonSocial = "Cargar datos manualmente",
                Nombre = string.Empty
            };
            // Starts at "1" so leaving an A4 default restores the minimum count.
            _copiasManualBackup = CopiasMinimas.ToString(CultureInfo.InvariantCulture);
            Impresoras = new ObservableCollection<string>();
            ClientesDisponibles = new ObservableCollection<Cliente>();
            TiposDocumentoDisponibles = new ObservableCollection<string>();
            _copiasText = CopiasMinimas.ToString(CultureInfo.InvariantCulture);
            _emailDestinatario = string.Empty;
            _observaciones = string.Empty;
            _clienteNombre = string.Empty;
            _clienteApellido = string.Empty;
            _clienteDocumento = string.Empty;
            _clienteDomicilio = string.Empty;
            _condicionIvaSeleccionada = "Consumidor Final";
            _tipoDocumentoSeleccionado = "Cons. Final";

            // AwayFromZero rounds 10.005 up to 10.01, where the default banker's rounding would
            // give 10.00.
            Total = Math.Round(total, 2, MidpointRounding.AwayFromZero);
            CurrencyCode = currencyCode;
            PrefixCurrency = prefixCurrency;
            SuffixCurrency = suffixCurrency;

            // Dividir el total en parte entera y decimal para display
            var culture = CultureInfo.GetCultureInfo("es-AR");
            // The decimal separator of es-AR is ",". For a formatted value such as "1.234,50",
            // LastIndexOf splits it into "1.234" and ",50", with the separator kept at the start
            // of the decimal part.
            var totalFormatted = CurrencyFormatter.FormatNumber(Total, culture);
            var decimalSep = culture.NumberFormat.NumberDecimalSeparator;
            var sepIndex = totalFormatted.LastIndexOf(decimalSep, StringComparison.Ordinal);
            // Without a separator the whole text becomes the integer part and the decimal part is
            // empty.
            if (sepIndex >= 0)
            {
                TotalIntegerPart = totalFormatted.Substring(0, sepIndex);
                TotalDecimalPart = totalFormatted.Substring(sepIndex);
            }
            else
            {
                TotalIntegerPart = totalFormatted;
                TotalDecimalPart = string.Empty;
            }
            try
            {
                // Any failure resolving the database, including a service provider that is not
                // ready, falls to the catch.
                _dbHelper = database ?? App.ServiceProvider.GetRequiredService<IDatabaseHelper>();
            }
            catch
            {
                _dbHelper = new NullDatabaseHelper();
            }

            try
            {
                // GetService returns null when the service is not registered, and that case takes
                // the same fallback as a throwing resolution.
                _constanciaService = App.ServiceProvider.GetService<IConstanciaInscripcionService>() ?? new NullConstanciaInscripcionService();
            }
            catch
            {
                _constanciaService = new NullConstanciaInscripcionService();
            }

            FormatosDisponibles = new[]
            {
                new PresupuestoFormatoOption("58", "58 mm", PdfHelper.TicketFormato.T58, 58),
                new PresupuestoFormatoOption("80", "80 mm", PdfHelper.TicketFormato.T80, 80),
                new PresupuestoFormatoOption("A4", "A4", PdfHelper.TicketFormato.A4, 210)
            };

            // Added before clients load so the combo has a selectable entry immediately.
            // CargarClientesAsync rebuilds the list later.
            ClientesDisponibles.Add(_clienteManualPlaceholder);
            // Fills the type list for the default condition before the bindings are created.
            ActualizarTiposDocumentoDisponibles();

            InitializeComponent();
            DataContext = this;

            AplicarPais();

            SourceInitialized += CrearPresupuesto_SourceInitialized;
            Loaded += OnWindowLoaded;

            // Starts in manual mode. The suspension flag inside keeps the empty fields and email
            // as they are.
            SeleccionarClienteManual();

            CargarImpresoras();
            // With no printers found, a single descriptive entry is added. TryCrearSolicitud
            // passes this text on as the printer name because it is not blank.
            if (Impresoras.Count == 0)
            {
                Impresoras.Add("Predeterminada del sistema");
            }

            ImpresoraSeleccionada = Impresoras.FirstOrDefault();
            // Setting the format through the property runs the A4 copy logic for the configured
            // default.
            FormatoSeleccionado = ElegirFormatoPredeterminado();
        }

        /// <summary>
        /// Oculta el selector de condición IVA cuando la ventana se abre en modo Uruguay.
        /// </summary>
        private void AplicarPais()
        {
            if (!BusinessRegion.IsUruguay)
            {
                return;
            }

            // El selector de condición IVA no aplica y se oculta; el de tipo de
            // documento se mantiene.
            foreach (var control in BuscarDescendientes<TextBlock>(this))
            {
                // Matches the label by exact ordinal text, so a change to the label wording in the
                // XAML would leave it visible in Uruguay.
                if (string.Equals(control.Text, "Condición IVA:", StringComparison.Ordinal))
                {
                    control.Visibility = Visibility.Collapsed;
                }
            }

            foreach (var control in BuscarDescendientes<ComboBox>(this))
            {
                // Works because CondicionesIvaDisponibles returns the same CondicionesIvaBase
                // instance on every read.
                if (ReferenceEquals(control.ItemsSource, CondicionesIvaDisponibles))
                {
                    control.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Lazily walks the logical tree depth-first and yields every descendant of type T.
        /// Children that are not DependencyObjects, such as plain string content, are skipped.
        /// </summary>
        private static IEnumerable<T> BuscarDescendientes<T>(DependencyObject raiz) where T : DependencyObject
        {
            foreach (var hijo in LogicalTreeHelper.GetChildren(raiz))
            {
                if (hijo is not DependencyObject child)
                {
                    continue;
                }
                if (child is T objetivo)
                {
                    yield return objetivo;
                }
                foreach (var nieto in BuscarDescendientes<T>(child))
                {
                    yield return nieto;
                }
            }
        }

        /// <summary>
        /// Runs before first display, so the window appears already sized to the screen.
        /// </summary>
        private void CrearPresupuesto_SourceInitialized(object? sender, EventArgs e)
        {
            // SourceInitialized se dispara una sola vez, antes de que la ventana se muestre.
            SourceInitialized -= CrearPresupuesto_SourceInitialized;
            AplicarAltoInicialSegunPantalla();
        }

        /// <summary>
        /// Fija el alto inicial de la ventana a partir del área de trabajo disponible,
        /// dejando un margen de seguridad.
        /// </summary>
        private void AplicarAltoInicialSegunPantalla()
        {
            // A zero or negative height means the work area could not be measured, so the XAML
            // size is kept.
            var workAreaInDips = WindowWorkAreaHelper.GetWorkAreaInDips(this);
            if (workAreaInDips.Height <= 0)
            {
                return;
            }

            var margenSeguridad = 12d;
            // Example: a work area of 1040 DIPs gives 1028. A MinHeight above that wins, even if
            // it exceeds the screen.
            var altoObjetivo = Math.Max(MinHeight, workAreaInDips.Height - margenSeguridad);
            MaxHeight = altoObjetivo;
            Height = altoObjetivo;
            WindowWorkAreaHelper.EnsureVisible(this);
        }

        /// <summary>
        /// Clients are loaded after the window shows so the database read does not delay opening.
        /// The immediate fit then accounts for the loaded content.
        /// </summary>
        private async void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            Loaded -= OnWindowLoaded;
            await CargarClientesAsync();
            RequestWorkAreaUpdate(immediate: true);
        }

        /// <summary>
        /// Uses the configured paper width: 200 mm or more chooses A4, 1 to 60 chooses 58 mm, and
        /// everything else (0, negatives and 61 to 199) chooses 80 mm. Example: 80 gives 80 mm and
        /// 0 gives 80 mm.
        /// </summary>
        private PresupuestoFormatoOption ElegirFormatoPredeterminado()
        {
            var anchoConfigurado = Properties.Settings.Default.PaperWidth;
            if (anchoConfigurado >= 200)
            {
                return FormatosDisponibles.First(o => o.Codigo == "A4");
            }

            if (anchoConfigurado <= 60 && anchoConfigurado > 0)
            {
                return FormatosDisponibles.First(o => o.Codigo == "58");
            }

            return FormatosDisponibles.First(o => o.Codigo == "80");
        }

        private async Task CargarClientesAsync()
        {
            try
            {
                // The read goes through CloudOfflineUiFallbackHelper, labelled
                // "CrearPresupuesto.Clientes". If it throws, the catch leaves the list untouched.
                var clientes = await CloudOfflineUiFallbackHelper.ExecuteReadAsync(
                    _dbHelper,
                    (db, ct) => db.GetAllClientesAsync(ct),
                    "CrearPresupuesto.Clientes");
                // The placeholder is re-added first and the clients follow, sorted by Descripcion
                // ignoring case with current-culture rules.
                ClientesDisponibles.Clear();
                ClientesDisponibles.Add(_clienteManualPlaceholder);

                foreach (var cliente in clientes.OrderBy(c => c.Descripcion, StringComparer.CurrentCultureIgnoreCase))
                {
                    ClientesDisponibles.Add(cliente);
                }

                OnPropertyChanged(nameof(HayClientesGuardados));
                // Reselects the placeholder in case clearing the collection changed the combo's
                // selection.
                SeleccionarClienteManual();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Switches the combo to the manual placeholder without altering the fields. It does
        /// nothing during a programmatic fill, when the placeholder is missing, or when the
        /// placeholder is already selected.
        /// </summary>
        private void SeleccionarClienteManual()
        {
            if (_actualizandoDatosDesdeSeleccion)
            {
                return;
            }

            var placeholder = ClientesDisponibles.FirstOrDefault(c => c.Id == _clienteManualPlaceholder.Id);
            if (placeholder == null)
            {
                return;
            }

            if (ReferenceEquals(_clienteSeleccionado, placeholder))
            {
                return;
            }

            // Evita que el setter de ClienteSeleccionado vuelva a completar los
            // datos desde el cliente placeholder y pise el texto que el operador
            // está editando manualmente en los campos del encabezado.
            _suspendiendoSyncDesdeCampos = true;
            try
            {
                ClienteSeleccionado = placeholder;
            }
            finally
            {
                _suspendiendoSyncDesdeCampos = false;
            }
        }

        /// <summary>
        /// Copies a saved client into the editable fields. The flag keeps the field setters from
        /// reverting the selection while they are written.
        /// </summary>
        private void CompletarDatosDesdeCliente(Cliente cliente)
        {
            _actualizandoDatosDesdeSeleccion = true;
            try
            {
                // Nombre is preferred and RazonSocial is the fallback. Example: "Juan Carlos
                // Pérez" splits into Nombre "Juan Carlos" and Apellido "Pérez", while a single
                // word goes entirely into Nombre.
                var nombreCompleto = !string.IsNullOrWhiteSpace(cliente.Nombre) ? cliente.Nombre : cliente.RazonSocial;

                if (!string.IsNullOrWhiteSpace(nombreCompleto))
                {
                    var partes = nombreCompleto.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (partes.Length > 1)
                    {
                        ClienteNombre = string.Join(" ", partes.Take(partes.Length - 1));
                        ClienteApellido = partes.Last();
                    }
                    else
                    {
                        ClienteNombre = nombreCompleto;
                        ClienteApellido = string.Empty;
                    }
                }
                else
                {
                    ClienteNombre = string.Empty;
                    ClienteApellido = string.Empty;
                }

                // The document is set before the type because the Uruguay branch of
                // NormalizarTipoDocumento infers the type from ClienteDocumento.
                ClienteDocumento = cliente.NroDoc ?? string.Empty;
                ClienteDomicilio = cliente.Domicilio ?? string.Empty;

                var condicionNormalizada = NormalizarCondicionIva(cliente.CondicionIVA);
                // The condition must be set before the type: its setter rebuilds
                // TiposDocumentoDisponibles, which NormalizarTipoDocumento matches against.
                CondicionIvaSeleccionada = condicionNormalizada;

                var tipoNormalizado = NormalizarTipoDocumento(cliente.TipoDoc, condicionNormalizada);
                TipoDocumentoSeleccionado = tipoNormalizado;
            }
            finally
            {
                _actualizandoDatosDesdeSeleccion = false;
            }
        }

        /// <summary>
        /// Trims and maps to the canonical spelling ignoring case. Example: " monotributo " gives
        /// "Monotributo". Blank or unknown values give "Consumidor Final".
        /// </summary>
        private static string NormalizarCondicionIva(string? condicion)
        {
            if (string.IsNullOrWhiteSpace(condicion))
            {
                return "Consumidor Final";
            }

            var normalizada = condicion.Trim();
            return CondicionesIvaBase.FirstOrDefault(c => string.Equals(c, normalizada, StringComparison.OrdinalIgnoreCase)) ?? "Consumidor Final";
        }

        /// <summary>
        /// Uruguay delegates to DocumentosUruguay, and an unrecognised type is inferred from the
        /// current document. In Argentina a blank type is inferred from the condition, and any
        /// other value is matched against the current list, falling back to its first entry.
        /// </summary>
        private string NormalizarTipoDocumento(string? tipo, string condicionIva)
        {
            if (BusinessRegion.IsUruguay)
            {
                var normalizadoUruguay = DocumentosUruguay.NormalizarTipo(tipo);
                return !string.IsNullOrEmpty(normalizadoUruguay) ? normalizadoUruguay : DocumentosUruguay.InferirTipo(ClienteDocumento);
            }
            if (string.IsNullOrWhiteSpace(tipo))
            {
                // Inferir desde condición IVA
                return condicionIva switch
                {
                    "IVA Responsable Inscripto" => "CUIT",
                    "Monotributo" => "CUIT",
                    _ => "Cons. Final"
                };
            }

            var normalizada = tipo.Trim();
            var opciones = TiposDocumentoDisponibles.ToList();
            // Example: condition "IVA Responsable Inscripto" with stored type "DNI" yields "CUIT",
            // the only option in the list.
            return opciones.FirstOrDefault(o => string.Equals(o, normalizada, StringComparison.OrdinalIgnoreCase)) ?? opciones.First();
        }

        /// <summary>
        /// Rebuilds the document-type options for the current condition and makes sure the selected
        /// type is one of them.
        /// </summary>
        private void ActualizarTiposDocumentoDisponibles()
        {
            List<string> opciones;
            if (BusinessRegion.IsUruguay)
            {
                opciones = new List<string>(DocumentosUruguay.Tipos);
            }
            else
            {
                // Determinar tipos de documento según condición IVA
                opciones = CondicionIvaSeleccionada switch
                {
                    "IVA Responsable Inscripto" => new List<string> { "CUIT" },
                    "Monotributo" => new List<string> { "CUIT" },
                    "Exento" => new List<string> { "CUIT", "DNI" },
                    "Consumidor Final" => new List<string> { "Cons. Final", "DNI" },
                    _ => new List<string> { "Cons. Final", "DNI", "CUIT", "CUIL" }
                };
            }

            // The collection is replaced only when the options differ, ignoring case, so an
            // unchanged list does not reset the bound combo.
            if (TiposDocumentoDisponibles.Count != opciones.Count || TiposDocumentoDisponibles.Where((t, i) => !string.Equals(t, opciones[i], StringComparison.OrdinalIgnoreCase)).Any())
            {
                TiposDocumentoDisponibles.Clear();
                foreach (var opcion in opciones)
                {
                    TiposDocumentoDisponibles.Add(opcion);
                }
            }

            // Contains uses ordinal comparison. Example: switching from Consumidor Final to
            // Responsable Inscripto leaves "Cons. Final" outside ["CUIT"], so the type becomes
            // "CUIT". Outside a programmatic fill, that assignment also reselects the manual
            // placeholder.
            if (!TiposDocumentoDisponibles.Contains(TipoDocumentoSeleccionado))
            {
                TipoDocumentoSeleccionado = TiposDocumentoDisponibles.First();
            }
        }

        /// <summary>
        /// Blank printer names are skipped. The log level follows the discovery outcome, and a
        /// failure that is neither an RPC issue nor an exception is not logged.
        /// </summary>
        private void CargarImpresoras()
        {
            Impresoras.Clear();
            var impresorasDisponibles = PrinterDiscoveryHelper.GetInstalledPrinters();

            foreach (var printerName in impresorasDisponibles.Printers)
            {
                if (!string.IsNullOrWhiteSpace(printerName))
                {
                    Impresoras.Add(printerName);
                }
            }
            if (impresorasDisponibles.Success)
            {
                Info("Presupuestos", nameof(CargarImpresoras), "Impresoras cargadas.", "OK",
                    extra: new Dictionary<string, string> { ["Cantidad"] = Impresoras.Count.ToString(CultureInfo.InvariantCulture), ["Impresoras"] = impresorasDisponibles.PrinterListSummary });
            }
            else
            {
                if (impresorasDisponibles.IsRpcUnavailable)
                {
                    Advertencia("Presupuestos", nameof(CargarImpresoras), impresorasDisponibles.UserMessage ?? "No se pudieron consultar las impresoras.", "WARN",
                        extra: new Dictionary<string, string> { ["Codigo"] = impresorasDisponibles.ErrorCode, ["Impresoras"] = impresorasDisponibles.PrinterListSummary });
                }
                else if (impresorasDisponibles.Exception != null)
                {
                    Error("Presupuestos", nameof(CargarImpresoras), impresorasDisponibles.UserMessage ?? "Error al cargar impresoras.", impresorasDisponibles.Exception, "FALLA",
                        extra: new Dictionary<string, string> { ["Codigo"] = impresorasDisponibles.ErrorCode, ["Impresoras"] = impresorasDisponibles.PrinterListSummary });
                }
            }
        }


        /// <summary>
        /// Blocks typed characters that are not digits. Pasted text is filtered separately in
        /// CopiasTextBox_Pasting.
        /// </summary>
        private void CopiasTextBox_PreviewTextInput(object? sender, TextCompositionEventArgs e)
        {
            e.Handled = !e.Text.All(char.IsDigit);
        }

        /// <summary>
        /// Cancels the paste when there is no text format or the text contains any non-digit. Empty
        /// text is let through.
        /// </summary>
        private void CopiasTextBox_Pasting(object? sender, DataObjectPastingEventArgs e)
        {
            if (!e.DataObject.GetDataPresent(DataFormats.Text))
            {
                e.CancelCommand();
                return;
            }

            var text = e.DataObject.GetData(DataFormats.Text)?.ToString() ?? string.Empty;
            if (text.Any(ch => !char.IsDigit(ch)))
            {
                e.CancelCommand();
            }
        }

        private void Guardar_Click(object? sender, RoutedEventArgs e)
        {
            // Resultado is set before DialogResult so the caller can read it once ShowDialog
            // returns true.
            if (TryCrearSolicitud(imprimir: false, out var solicitud))
            {
                Resultado = solicitud;
                Info("Presupuestos", "GuardarPresupuesto", "Presupuesto guardado.", "OK",
                    extra: new Dictionary<string, string> { ["Imprimir"] = "NO", ["EnviarEmail"] = solicitud!.EnviarPorEmail ? "SI" : "NO", ["Formato"] = solicitud.Formato?.Codigo, ["Copias"] = solicitud.Copias.ToString(CultureInfo.InvariantCulture) });
                DialogResult = true;
                Close();
            }
        }

        private void GuardarEImprimir_Click(object? sender, RoutedEventArgs e)
        {
            // Same flow as Guardar_Click, but with Imprimir true, and the printer is added to the
            // log.
            if (TryCrearSolicitud(imprimir: true, out var solicitud))
            {
                Resultado = solicitud;
                Info("Presupuestos", "GuardarPresupuesto", "Presupuesto guardado e imprimir.", "OK",
                    extra: new Dictionary<string, string> { ["Imprimir"] = "SI", ["EnviarEmail"] = solicitud!.EnviarPorEmail ? "SI" : "NO", ["Formato"] = solicitud.Formato?.Codigo, ["Copias"] = solicitud.Copias.ToString(CultureInfo.InvariantCulture), ["Impresora"] = solicitud.Impresora });
                DialogResult = true;
                Close();
            }
        }

        /// <summary>
        /// Validates in a fixed order (format, copies, email), showing a message and returning
        /// false at the first failure with solicitud left null. On success it snapshots the form
        /// into an immutable request.
        /// </summary>
        private bool TryCrearSolicitud(bool imprimir, out PresupuestoSolicitud? solicitud)
        {
            solicitud = null;

            if (FormatoSeleccionado == null)
            {
                CustomMessageBox.Show(this, "Seleccioná el formato de impresión.", "Formato de impresión", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }

            // The count is parsed again to get the number. CopiasValidas already guarantees it
            // lies between 1 and 10.
            if (!CopiasValidas || !int.TryParse(CopiasText, NumberStyles.None, CultureInfo.InvariantCulture, out var copias))
            {
                CustomMessageBox.Show(this, CopiasError, "Cantidad de copias", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // The address is trimmed only when sending, otherwise an empty string is sent, so the
            // request never carries an unused address.
            var emailDestinatario = EnviarPorEmail ? (EmailDestinatario ?? string.Empty).Trim() : string.Empty;
            if (EnviarPorEmail && !EsEmailValido(emailDestinatario))
            {
                CustomMessageBox.Show(
                    this,
                    EmailErrorTexto,
                    "Email del destinatario",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
            }

            PresupuestoCliente cliente;
            // With identification off the fixed SinIdentificar value is used, discarding anything
            // typed in the customer fields.
            if (!IdentificarCliente)
            {
                cliente = PresupuestoCliente.SinIdentificar;
            }
            else
            {
                var nombre = (ClienteNombre ?? string.Empty).Trim();
                var apellido = (ClienteApellido ?? string.Empty).Trim();
                var documento = (ClienteDocumento ?? string.Empty).Trim();
                var domicilio = (ClienteDomicilio ?? string.Empty).Trim();
                var condicionIva = CondicionIvaSeleccionada;
                var tipoDocumento = TipoDocumentoSeleccionado;

                // Only a saved client's Id is passed. The placeholder's -1 becomes null.
                int? clienteSeleccionadoId = ClienteSeleccionado?.Id > 0 ? ClienteSeleccionado.Id : null;

                cliente = new PresupuestoCliente(nombre, apellido, documento, domicilio, condicionIva, tipoDocumento, clienteSeleccionadoId);
            }

            // Saving the email onto the client is kept only when there is a saved client to save
            // it to.
            bool guardarEmailValido = GuardarEmailEnCliente && cliente.ClienteId is > 0;

            solicitud = new PresupuestoSolicitud(
                Imprimir: imprimir,
                Copias: copias,
                Impresora: string.IsNullOrWhiteSpace(ImpresoraSeleccionada) ? null : ImpresoraSeleccionada,
                Formato: FormatoSeleccionado,
                IdentificarCliente: IdentificarCliente,
                GuardarCliente: GuardarCliente,
                Cliente: cliente,
                Observaciones: Observaciones.Trim(),
                EnviarPorEmail: EnviarPorEmail,
                EmailDestinatario: emailDestinatario,
                GuardarEmailEnCliente: guardarEmailValido);

            return true;
        }

        /// <summary>
        /// MailAddress throws on empty or malformed input, which maps to false. Parsing must also
        /// succeed before the extra check that requires both '@' and '.'. Example: "ana@local"
        /// parses but has no '.', so it is rejected.
        /// </summary>
        private static bool EsEmailValido(string email)
        {
            try
            {
                _ = new MailAddress(email);
                return email.Contains('@') && email.Contains('.');
            }
            catch
            {
                return false;
            }
        }

        private void DocumentoTextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // The Enter shortcut only exists where fiscal lookups are enabled.
            if (!BusinessRegion.FiscalEnabled)
                return;

            if (e.Key != Key.Enter)
                return;

            // Marking Enter handled stops it from bubbling further after the search has been
            // triggered.
            e.Handled = true;
            LanzarBusquedaConstancia();
        }

        /// <summary>
        /// Routes the search through whichever lookup button is visible and enabled, person panel
        /// first. If neither is available, it calls the handler directly, which then explains to
        /// the operator why the lookup cannot run.
        /// </summary>
        private void LanzarBusquedaConstancia()
        {
            if (!BusinessRegion.FiscalEnabled)
                return;

            Button? destino = null;

            if (BtnBuscarConstanciaPersona != null && BtnBuscarConstanciaPersona.Visibility == Visibility.Visible && BtnBuscarConstanciaPersona.IsEnabled)
            {
                destino = BtnBuscarConstanciaPersona;
            }
            else if (BtnBuscarConstanciaEmpresa != null && BtnBuscarConstanciaEmpresa.Visibility == Visibility.Visible && BtnBuscarConstanciaEmpresa.IsEnabled)
            {
                destino = BtnBuscarConstanciaEmpresa;
            }

            if (destino is not null)
            {
                // Raising Click on the button runs everything attached to it, the same as a mouse
                // click.
                destino.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                return;
            }

            BuscarConstancia_Click(this, new RoutedEventArgs());
        }

        private async void BuscarConstancia_Click(object sender, RoutedEventArgs e)
        {
            // Each guard shows a message, logs a warning, and returns before any state is touched.
            if (!PuedeMostrarBusquedaAfip)
            {
                CustomMessageBox.Show(this,
                    "Configura tus credenciales en Ajustes → Datos ARCA para poder consultar ARCA.",
                    "Servicio no disponible",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                Advertencia("Presupuestos", "BuscarConstancia", "Busqueda AFIP no disponible.", "FALLA");
                return;
            }

            // Formatting is stripped first. Example: "20-12345678-9" becomes "20123456789".
            var documento = SoloDigitos(ClienteDocumento);
            if (string.IsNullOrWhiteSpace(documento))
            {
                CustomMessageBox.Show(this,
                    "Ingresá un DNI o CUIT antes de realizar la búsqueda.",
                    "Documento requerido",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                Advertencia("Presupuestos", "BuscarConstancia", "Documento vacio.", "FALLA");
                return;
            }

            // CUIT needs at least 11 digits and any other type at least 8. Example: a 7-digit DNI
            // is reported as incomplete. Longer input is not rejected here.
            var longitudEsperada = TipoDocumentoSeleccionado.Equals("CUIT", StringComparison.OrdinalIgnoreCase) ? 11 : 8;
            if (documento.Length < longitudEsperada)
            {
                CustomMessageBox.Show(this,
                    "Completá el documento para poder consultar los datos en ARCA.",
                    "Documento incompleto",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                Advertencia("Presupuestos", "BuscarConstancia", "Documento incompleto.", "FALLA");
                return;
            }

            // Cancelar búsqueda previa si existe
            _constanciaCts?.Cancel();
            _constanciaCts?.Dispose();
            _constanciaCts = new CancellationTokenSource();
            // A local copy of the source lets the finally block tell whether a newer search has
            // replaced it.
            var cts = _constanciaCts;

            try
            {
                BuscandoConstancia = true;
                Mouse.OverrideCursor = Cursors.Wait;
                Info("Presupuestos", "BuscarConstancia", "Inicio de busqueda AFIP.", "OK", extra: new Dictionary<string, string> { ["Documento"] = documento });

                // At this point the field still holds the source just created, so the token
                // matches cts.
                var resultado = await _constanciaService.BuscarPersonaAsync(documento, _constanciaCts.Token);

                // A null result means no data was found and is reported without an exception.
                if (resultado == null)
                {
                    CustomMessageBox.Show(this,
                        "No se encontraron datos para el documento ingresado.",
                        "Sin resultados",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    Advertencia("Presupuestos", "BuscarConstancia", "Sin resultados AFIP.", "FALLA",
                        extra: new Dictionary<string, string> { ["Documento"] = documento });
                    return;
                }

                AplicarDatosConstancia(resultado, documento);
                Info("Presupuestos", "BuscarConstancia", "Datos AFIP aplicados.", "OK",
                    extra: new Dictionary<string, string> { ["Documento"] = documento });
            }
            catch (OperationCanceledException)
            {
                // A cancelled search ends silently. The finally block still resets the cursor and
                // the busy flag.
                return;
            }
            catch (ConstanciaInscripcionException ex)
            {
                // The service's own message is shown as-is under a warning title.
                CustomMessageBox.Show(this,
                    ex.Message,
                    "Respuesta de ARCA",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                Advertencia("Presupuestos", "BuscarConstancia", "Respuesta AFIP con advertencia.", "FALLA",
                    extra: new Dictionary<string, string> { ["Documento"] = documento });
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show(this,
                    "No se pudo obtener la constancia: " + ex.Message,
                    "Error al consultar ARCA",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                Error("Presupuestos", "BuscarConstancia", "Error al consultar AFIP.", ex, "FALLA",
                    extra: new Dictionary<string, string> { ["Documento"] = documento });
            }
            finally
            {
                Mouse.OverrideCursor = null;
                BuscandoConstancia = false;
                // This finally also runs for a search that was cancelled. It disposes this search's
                // source and clears the field only when no newer search has replaced it.
                if (ReferenceEquals(_constanciaCts, cts))
                    _constanciaCts = null;
                cts.Dispose();
            }
        }

        /// <summary>
        /// Copies a lookup result into the form, overwriting a field only when the result supplies
        /// a value. The previous flag value is saved and restored rather than cleared, so the
        /// method is safe to call while another fill is active.
        /// </summary>
        private void AplicarDatosConstancia(AfipConstanciaPersona persona, string documentoConsultado)
        {
            var previo = _actualizandoDatosDesdeSeleccion;
            _actualizandoDatosDesdeSeleccion = true;
            try
            {
                var documentoNormalizado = persona.Documento?.TrimToNull() ?? documentoConsultado;
                // Falls back to the document that was queried when the response gives none.
                var documento = string.IsNullOrWhiteSpace(documentoNormalizado) ? documentoConsultado : documentoNormalizado;

                var condicionIvaConstancia = persona.CondicionIva?.TrimToNull();
                if (!string.IsNullOrWhiteSpace(condicionIvaConstancia))
                {
                    // The condition is applied first so the type list is rebuilt before the
                    // inferred type is checked against it.
                    CondicionIvaSeleccionada = NormalizarCondicionIva(condicionIvaConstancia);
                }

                var tipoInferido = InferirTipoDocumentoDesdeConstancia(persona, documento);
                // The inferred type is applied only when the new condition allows it. Example:
                // under Consumidor Final, whose list is "Cons. Final" and "DNI", an inferred CUIT
                // is ignored.
                if (TiposDocumentoDisponibles.Contains(tipoInferido))
                {
                    TipoDocumentoSeleccionado = tipoInferido;
                }

                if (!string.IsNullOrWhiteSpace(documento))
                {
                    ClienteDocumento = documento;
                }

                var domicilio = persona.DomicilioFiscal?.Formatear();
                if (!string.IsNullOrWhiteSpace(domicilio))
                {
                    ClienteDomicilio = domicilio;
                }

                // The panel is decided from the condition and type just applied. A company takes
                // RazonSocial, then NombreCompleto, then the existing name, and its Apellido is
                // cleared.
                if (DebeMostrarFormularioEmpresa)
                {
                    var razonSocial = persona.RazonSocial?.TrimToNull() ?? persona.NombreCompleto ?? ClienteNombre;
                    ClienteNombre = razonSocial ?? string.Empty;
                    ClienteApellido = string.Empty;
                }
                else
                {
                    // For a person, Nombre comes from the response or from splitting
                    // NombreCompleto, where the last word becomes the surname. Apellido from the
                    // response then wins. The split is used for Apellido only while it is still
                    // blank.
                    var nombre = persona.Nombre?.TrimToNull();
                    var apellido = persona.Apellido?.TrimToNull();
                    var completo = persona.NombreCompleto;

                    if (!string.IsNullOrWhiteSpace(nombre))
                    {
                        ClienteNombre = nombre;
                    }
                    else if (!string.IsNullOrWhiteSpace(completo))
                    {
                        var partes = completo.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        if (partes.Length > 1)
                        {
                            ClienteNombre = string.Join(' ', partes.Take(partes.Length - 1));
                            ClienteApellido = partes.Last();
                        }
                        else
                        {
                            ClienteNombre = completo;
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(apellido))
                    {
                        ClienteApellido = apellido;
                    }
                    else if (string.IsNullOrWhiteSpace(ClienteApellido) && !string.IsNullOrWhiteSpace(completo))
                    {
                        var partes = completo.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        if (partes.Length > 1)
                        {
                            ClienteNombre = string.Join(' ', partes.Take(partes.Length - 1));
                            ClienteApellido = partes.Last();
                        }
                    }
                }

                // Warnings are shown after the fields are filled, so the operator sees the data
                // together with the notes.
                if (persona.Advertencias.Count > 0)
                {
                    var advertencias = "La consulta devolvió las siguientes observaciones:\n• " + string.Join("\n• ", persona.Advertencias);
                    CustomMessageBox.Show(this,
                        advertencias,
                        "Advertencias de ARCA",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }
            finally
            {
                _actualizandoDatosDesdeSeleccion = previo;
            }
        }

        /// <summary>
        /// Example: a TipoClave containing "CUIT" gives CUIT. "20123456789" has more than 8 digits
        /// and gives CUIT. "12345678" gives DNI.
        /// </summary>
        private string InferirTipoDocumentoDesdeConstancia(AfipConstanciaPersona persona, string documento)
        {
            var claveNormalizada = SoloDigitos(persona.Documento);
            var documentoNormalizado = SoloDigitos(documento);

            if (!string.IsNullOrWhiteSpace(persona.TipoClave) && persona.TipoClave.Contains("CUIT", StringComparison.OrdinalIgnoreCase))
            {
                return "CUIT";
            }

            if (claveNormalizada.Length > 8 || documentoNormalizado.Length > 8)
            {
                return "CUIT";
            }

            return "DNI";
        }

        /// <summary>
        /// Null becomes an empty string. Every non-digit character is dropped.
        /// </summary>
        private static string SoloDigitos(string? valor)
        {
            return new string((valor ?? string.Empty).Where(char.IsDigit).ToArray());
        }

        private void Cancelar_Click(object? sender, RoutedEventArgs e)
        {
            // Resultado stays null on cancel.
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Maps the keyboard shortcut to the save button or the save-and-print button and clicks
        /// it. Nothing happens while a selector is open or when the target button is disabled, so
        /// the shortcut follows the same enablement as the button.
        /// </summary>
        private void Window_PreviewKeyDown(object? sender, KeyEventArgs e)
        {
            var accion = AtajosFinalizacionDocumento.Resolver(e.Key, Keyboard.Modifiers, AtajosFinalizacionDocumento.CampoMultilineaEnFoco());
            if (accion == AccionFinalizacionDocumento.Ninguna)
                return;
            if (AtajosFinalizacionDocumento.HaySelectorAbierto())
                return;

            var destino = accion == AccionFinalizacionDocumento.Guardar
                ? BtnGuardarPresupuesto
                : BtnGuardarEImprimirPresupuesto;
            if (destino == null || !destino.IsEnabled)
                return;

            e.Handled = true;
            destino.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Deferred so that a burst of size changes leads to a single fit.
            if (e.HeightChanged || e.WidthChanged)
            {
                RequestWorkAreaUpdate();
            }
        }

        /// <summary>
        /// Cancels a lookup still in flight so its result is not applied to a closed window.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            _constanciaCts?.Cancel();
            _constanciaCts?.Dispose();
            _constanciaCts = null;
        }

        /// <summary>
        /// With immediate set the fit runs now. Otherwise one Background-priority call is queued,
        /// which runs after layout and rendering, so the scroll viewer values it reads are current.
        /// Further requests are ignored until that call runs.
        /// </summary>
        private void RequestWorkAreaUpdate(bool immediate = false)
        {
            if (immediate)
            {
                _pendingWorkAreaUpdate = false;
                ApplyWorkAreaConstraints();
                return;
            }

            if (_pendingWorkAreaUpdate)
            {
                return;
            }

            _pendingWorkAreaUpdate = true;
            Dispatcher.BeginInvoke(new Action(ApplyWorkAreaConstraints), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void ApplyWorkAreaConstraints()
        {
            if (_applyingWorkArea)
            {
                return;
            }

            // The pending flag is cleared first so requests made during or after this fit can
            // queue a new one.
            _pendingWorkAreaUpdate = false;
            _applyingWorkArea = true;
            try
            {
                WindowWorkAreaHelper.EnsureVisible(this, ShouldExpandToWorkAreaHeight());
            }
            finally
            {
                _applyingWorkArea = false;
            }
        }

        /// <summary>
        /// Expansion is needed when the content overflows. A tolerance of 1 DIP avoids reacting to
        /// rounding, and the visible scrollbar is checked as a second signal. The result is false
        /// before the scroll viewer exists.
        /// </summary>
        private bool ShouldExpandToWorkAreaHeight()
        {
            if (ContentScrollViewer == null)
            {
                return false;
            }

            if (ContentScrollViewer.ScrollableHeight > 1)
            {
                return true;
            }

            return ContentScrollViewer.ComputedVerticalScrollBarVisibility == Visibility.Visible;
        }

        /// <summary>
        /// Bindings re-read any property named here. Derived properties must be raised explicitly,
        /// as the setters above do.
        /// </summary>
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
