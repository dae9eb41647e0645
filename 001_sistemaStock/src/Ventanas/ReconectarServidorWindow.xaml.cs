/*
 * Drives the startup reconnection dialog shown when the saved database cannot be reached, in one
 * of three modes: LAN client, local host, or cloud. Every test goes through one shared gate that
 * blocks overlapping attempts, resets the step indicators and turns unexpected exceptions into a
 * retry message. The LAN path resolves a reachable host, then checks the network, the TCP port and
 * the credentials in that order. The cloud path checks Internet, the database, an alternative
 * port, the HTTPS service, port reachability, account rejection and antivirus to pick a specific
 * help text. A successful test closes the dialog with true; the LAN path also saves the working
 * host first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using MySqlConnector;
using sistemaStock.Helpers;

namespace sistemaStock.Ventanas
{
    public partial class ReconectarServidorWindow : Window
    {
        /// <summary>
        /// Saved connection values, normalized once in the constructor; later tests always use
        /// these, and only the host can be swapped through `_hostActivo`.
        /// </summary>
        private readonly string _hostGuardado;
        private readonly int _puertoGuardado;
        private readonly string _dbGuardada;
        private readonly string _usuarioGuardado;
        private readonly string _passwordGuardado;
        /// <summary>
        /// Host actually used for tests. It starts as the saved host and is replaced by DNS or
        /// subnet resolution, or by a server picked from the search, before being persisted on
        /// success.
        /// </summary>
        private string _hostActivo;
        /// <summary>
        /// Case-insensitive map from host name to resolved IP, filled by resolution and selection.
        /// </summary>
        private readonly Dictionary<string, string> _hostToIp = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Server currently checked in the radio list; cleared whenever the list is rebuilt or
        /// hidden, so the "use this server" button depends on it.
        /// </summary>
        private LanServer? _servidorElegido;
        /// <summary>
        /// Reentrancy flag for `EjecutarIntentoAsync`. It is set and cleared on the UI thread, so a
        /// second click during a test returns immediately.
        /// </summary>
        private bool _pruebaEnCurso;
        private readonly ModoReconexionVentana _modo;
        private readonly bool _esHost;
        /// <summary>
        /// Ensures at most one automatic "cloud blocked" incident per window instance.
        /// </summary>
        private bool _avisoNubeEnviado;

        /// <summary>
        /// Outcome of one diagnostic step: `Ok` drives the icon and `Detalle` the text after the
        /// label. `CuentaNubeRechazada` also matches the start of `Detalle`.
        /// </summary>
        private sealed record ResultadoPaso(bool Ok, string Detalle);

        /// <summary>
        /// Default entry point: reads the effective config and detects the mode from settings.
        /// </summary>
        public ReconectarServidorWindow()
            : this(DbConfigHelper.GetEffectiveMySqlConfig(), DetectarModo())
        {
        }

        /// <summary>
        /// Maps the app-level reconnection mode; any value other than Host or Nube becomes Cliente.
        /// </summary>
        internal ReconectarServidorWindow(App.ModoReconexion modo)
            : this(DbConfigHelper.GetEffectiveMySqlConfig(), ConvertirModo(modo))
        {
        }

        /// <summary>
        /// Convenience overload where a boolean picks Host or Cliente; cloud mode is not reachable
        /// through it.
        /// </summary>
        internal ReconectarServidorWindow(MySqlConfig config, bool esHost = false)
            : this(config, esHost ? ModoReconexionVentana.Host : ModoReconexionVentana.Cliente)
        {
        }

        internal ReconectarServidorWindow(MySqlConfig config, ModoReconexionVentana modo)
        {
            // Controls must exist before the text blocks below are assigned.
            InitializeComponent();
            // Empty host falls back to loopback and a non-positive port to 3306, so every later
            // step has a concrete endpoint. Example: Port 0 gives 3306.
            _hostGuardado = string.IsNullOrWhiteSpace(config.Host) ? "127.0.0.1" : config.Host.Trim();
            _puertoGuardado = config.Port > 0 ? config.Port : 3306;
            // Database and user are trimmed, but the password is kept as-is, since spaces may be
            // part of it.
            _dbGuardada = config.Database.Trim();
            _usuarioGuardado = config.User.Trim();
            _passwordGuardado = config.Password;
            _modo = modo;
            _esHost = modo == ModoReconexionVentana.Host;
            _hostActivo = _hostGuardado;

            TxtServidor.Text = $"{_hostGuardado} (puerto {_puertoGuardado})";
            TxtBase.Text = string.IsNullOrWhiteSpace(_dbGuardada) ? "-" : _dbGuardada;

            if (modo == ModoReconexionVentana.Nube)
            {
                // Modo Nube: no hay búsqueda en la red local ni «configurar MySQL» como salida.
                // El problema es de Internet o del servicio de la nube, y no se corrige localmente.
                string alias = "";
                // A failure reading the alias setting only drops the account name from the texts;
                // it never stops the window from opening.
                try { alias = Settings.Default.CloudAlias ?? ""; } catch { alias = ""; }
                TxtTitulo.Text = "No pudimos conectar con PRIRATO Nube";
                TxtMensaje.Text = "No hay conexión con tu base en la nube" +
                    (string.IsNullOrWhiteSpace(alias) ? "." : " (" + alias.Trim() + ").") +
                    " Tus datos no se borraron: siguen guardados en la nube. Abajo ves qué parte está fallando y qué probar.";
                BtnBuscar.Visibility = Visibility.Collapsed;
                TxtServidor.Text = "PRIRATO Nube";
                LblBase.Text = "Cuenta:";
                TxtBase.Text = string.IsNullOrWhiteSpace(alias) ? "-" : alias.Trim();
                // Sin accesos a ajustes de MySQL: no aplican a un negocio en la nube.
                ExpDetalles.Visibility = Visibility.Collapsed;
                BtnAvanzado.Visibility = Visibility.Collapsed;
                BtnDiagnostico.Visibility = Visibility.Visible;
                // Steps start gray ("checking") rather than failed, because nothing has been
                // tested yet.
                MarcarPaso(IcoRed, TxtRed, "Internet de esta PC", null, "revisando…");
                MarcarPaso(IcoServidor, TxtServidorEstado, "PRIRATO Nube", null, "revisando…");
                MarcarPaso(IcoCredenciales, TxtCredenciales, "Cuenta de Nube", null, "se valida al conectar");
                // In cloud mode the test starts by itself as soon as the window loads; the other
                // modes wait for the user to press Retry.
                Loaded += async (_, _) => await ProbarAsync();
                // Si hay una copia local lista, se ofrece trabajar sin conexión.
                if (CopiaLocalLista())
                {
                    // The offline option replaces Exit, so the user can keep working with the
                    // local copy instead of closing.
                    BtnSinConexion.Visibility = Visibility.Visible;
                    BtnSalir.Visibility = Visibility.Collapsed;
                }
            }
            else if (_esHost)
            {
                TxtTitulo.Text = "No pudimos conectar con tu base local";
                TxtMensaje.Text = $"Esta PC actúa como servidor y MySQL no está respondiendo en esta misma PC ({_hostGuardado}). Tus datos no se borraron: están guardados en esta PC. Seguí los pasos de abajo para reactivar el servicio.";
                // Searching the LAN makes no sense when this same PC is the server.
                BtnBuscar.Visibility = Visibility.Collapsed;
            }
            else
            {
                TxtMensaje.Text = $"Ayer o antes conectabas con {_hostGuardado}. Hoy esa PC no responde. Tus datos no se borraron: están guardados en la PC servidor.";
            }
            // Technical details panel; `SeleccionarHost` rewrites it with the same layout when the
            // host changes.
            TxtDetalle.Text = $"Host: {_hostGuardado}{Environment.NewLine}Puerto: {_puertoGuardado}{Environment.NewLine}Base: {_dbGuardada}{Environment.NewLine}Usuario: {_usuarioGuardado}";
        }

        /// <summary>
        /// Cloud mode wins over the engine and role settings. Host mode requires both the "MySql"
        /// engine and the "Host" role, compared case-insensitively. Any exception while reading
        /// settings falls back to Cliente.
        /// </summary>
        private static ModoReconexionVentana DetectarModo()
        {
            try
            {
                if (DbConfigHelper.GetEffectiveMySqlConfig().IsCloudMode)
                    return ModoReconexionVentana.Nube;
                return string.Equals(Settings.Default.DbEngine, "MySql", StringComparison.OrdinalIgnoreCase) &&
                       string.Equals(Settings.Default.DbRole, "Host", StringComparison.OrdinalIgnoreCase)
                    ? ModoReconexionVentana.Host
                    : ModoReconexionVentana.Cliente;
            }
            catch
            {
                return ModoReconexionVentana.Cliente;
            }
        }

        /// <summary>
        /// Any unrecognized app mode maps to Cliente, the least privileged diagnostic path.
        /// </summary>
        private static ModoReconexionVentana ConvertirModo(App.ModoReconexion modo) => modo switch
        {
            App.ModoReconexion.Host => ModoReconexionVentana.Host,
            App.ModoReconexion.Nube => ModoReconexionVentana.Nube,
            _ => ModoReconexionVentana.Cliente
        };

        /// <summary>
        /// Retry goes through the shared gate, so clicks during a running test are ignored.
        /// </summary>
        private async void Reintentar_Click(object sender, RoutedEventArgs e) => await ProbarAsync();
        private async void Buscar_Click(object sender, RoutedEventArgs e)
        {
            // The whole search, including the automatic test of a single result, runs inside one
            // gated attempt, so the buttons stay disabled throughout.
            await EjecutarIntentoAsync("Buscando servidores MySQL en la red…", async () =>
            {
                AppLog.Info("Reconexion",
                    "BuscarServidores",
                    "Búsqueda de servidores MySQL desde la pantalla de reconexión.");
                // The scanner blocks on its async scan, so it is pushed to the thread pool to keep
                // the UI responsive.
                var encontrados = await Task.Run(() => BuscarServidoresEnSubred());
                await AplicarResultadoBusquedaAsync(encontrados);
            });
        }

        /// Host efectivo para la conexión tras la búsqueda.
        internal string HostActivo => _hostActivo;

        /// Aplica el resultado de la búsqueda en la red: 0 → avisa; 1 → lo selecciona y prueba con las
        /// credenciales guardadas; >1 → muestra la lista para que el usuario elija (nunca toma uno al azar).
        internal async Task AplicarResultadoBusquedaAsync(
            IReadOnlyList<LanServer> encontrados,
            Func<Task>? probar = null)
        {
            // `probar` is injectable so the selection logic can be exercised without a real
            // connection. It is invoked directly rather than through `ProbarAsync`, because the
            // caller already holds the gate and a gated call would return without testing.
            probar ??= ProbarConexionAsync;

            // The decision depends only on the count. Example: 0 gives NoneFound, 1 gives
            // SingleFound, and 3 falls to the default branch, which lists all three.
            switch (MySqlLanServerChoice.Decide(encontrados.Count))
            {
                case LanServerSearchOutcome.NoneFound:
                    TxtEstado.Text = "No encontramos servidores MySQL en la red. Revisá que la PC servidor esté prendida y conectada al mismo WiFi o cable, y volvé a intentar.";
                    AppLog.Advertencia("Reconexion",
                        "BuscarServidores",
                        "La búsqueda de servidores no encontró resultados.",
                        resultado: "FALLA");
                    break;
                case LanServerSearchOutcome.SingleFound:
                    // With exactly one result the index is safe, and the server is adopted before
                    // testing so the test and any later save use that IP.
                    var ipUnica = encontrados[0].Ip;
                    SeleccionarHost(ipUnica);
                    TxtEstado.Text = $"Encontramos un servidor ({ipUnica}). Probando conexión…";
                    AppLog.Info("Reconexion",
                        "BuscarServidores",
                        "Un solo servidor encontrado; se selecciona automáticamente.",
                        resultado: "OK",
                        extra: new Dictionary<string, string> { ["Host"] = ipUnica });
                    await probar();
                    break;
                default:
                    // With several results nothing is tested here; the user's choice arrives later
                    // through `UsarServidorSeleccionadoAsync`.
                    MostrarListaServidores(encontrados);
                    TxtEstado.Text = $"Encontramos {encontrados.Count} servidores. Elegí el de tu local y tocá «Usar este servidor»: recién ahí probamos la conexión con tu usuario y contraseña.";
                    AppLog.Info("Reconexion",
                        "BuscarServidores",
                        "Varios servidores encontrados; el usuario elige cuál probar.",
                        resultado: "OK",
                        extra: new Dictionary<string, string> { ["Cantidad"] = encontrados.Count.ToString() });
                    break;
            }
        }

        private async void UsarServidor_Click(object sender, RoutedEventArgs e) =>
            await UsarServidorSeleccionadoAsync();

        /// Aplica el host elegido de la lista y prueba con las credenciales guardadas.
        internal async Task UsarServidorSeleccionadoAsync(Func<Task>? probar = null)
        {
            // The choice is copied before entering the gate, because the gate calls
            // `OcultarListaServidores`, which clears `_servidorElegido`. Without a selection this
            // does nothing.
            var elegido = _servidorElegido;
            if (elegido == null) return;

            probar ??= ProbarConexionAsync;

            // Runs as a gated attempt; if another test is already running, the click is dropped.
            await EjecutarIntentoAsync("Probando conexión…", async () =>
            {
                SeleccionarHost(elegido.Ip);
                TxtEstado.Text = $"Probando conexión con {elegido.Ip}…";
                AppLog.Info("Reconexion",
                    "BuscarServidores",
                    "El usuario eligió un servidor de la lista.",
                    resultado: "OK",
                    extra: new Dictionary<string, string> { ["Host"] = elegido.Ip });
                await probar();
            });
        }

        /// <summary>
        /// Rebuilds the radio list from scratch. The previous selection is discarded and the use
        /// button starts disabled until a radio is checked.
        /// </summary>
        private void MostrarListaServidores(IReadOnlyList<LanServer> servidores)
        {
            _servidorElegido = null;
            ListaServidores.Children.Clear();

            foreach (var servidor in servidores)
            {
                // All options share one group name, so checking one unchecks the others. The
                // server object travels in `Tag` and is read back in the Checked handler.
                var opcion = new RadioButton
                {
                    GroupName = "ServidorLan",
                    Margin = new Thickness(0, 0, 0, 8),
                    Content = MySqlLanServerChoice.Describe(servidor),
                    Tag = servidor
                };
                // Selection during a running test is recorded, but the button stays disabled;
                // `SetBusy(false, …)` enables it afterwards because a selection now exists.
                opcion.Checked += (origen, _) =>
                {
                    _servidorElegido = (LanServer)((RadioButton)origen).Tag;
                    BtnUsarServidor.IsEnabled = !_pruebaEnCurso;
                };
                ListaServidores.Children.Add(opcion);
            }

            BtnUsarServidor.IsEnabled = false;
            PanelServidores.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Called at the start of every attempt, so stale search results never remain visible
        /// during a new test.
        /// </summary>
        private void OcultarListaServidores()
        {
            _servidorElegido = null;
            PanelServidores.Visibility = Visibility.Collapsed;
            ListaServidores.Children.Clear();
            BtnUsarServidor.IsEnabled = false;
        }

        /// <summary>
        /// Opens the full database configuration as a modal child. If it was saved (true), this
        /// window also closes with true, so the caller treats it as reconnected.
        /// </summary>
        private void Avanzado_Click(object sender, RoutedEventArgs e)
        {
            var ventana = new ConfigurarBaseDatos
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Owner = this
            };

            // `ShowDialog` blocks until the configuration window closes, so `DialogResult` is read
            // only after the user is done.
            ventana.ShowDialog();
            if (ventana.DialogResult == true)
                DialogResult = true;
        }

        /// <summary>
        /// Closing with false tells the caller that no connection was restored.
        /// </summary>
        private void Salir_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// Opens the Windows Services console through the shell. On failure, the status text gives
        /// manual steps instead of leaving the click without effect.
        /// </summary>
        private void Servicio_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                AppLog.Info("Reconexion",
                    "AbrirServicios",
                    "El usuario abrió el administrador de Servicios para revisar MySQLPRIRATO.",
                    resultado: "OK");
                // `UseShellExecute` is required to launch a .msc console by name.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("services.msc") { UseShellExecute = true });
            }
            catch (Exception error)
            {
                AppLog.Error("Reconexion",
                    "AbrirServicios",
                    "No se pudo abrir el administrador de Servicios.",
                    error);
                TxtEstado.Text = "No pudimos abrir Servicios. Presioná Ctrl+Shift+Esc, andá a la pestaña Servicios y buscá 'MySQLPRIRATO'.";
                TxtEstado.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Returns a user-facing description of the MySQL service state. An empty string means the
        /// state could not be read, and the caller then omits the status sentence entirely.
        /// </summary>
        private static string ObtenerEstadoServicioMySql()
        {
            try
            {
                // An empty name means no MySQL service was found, which gets its own explicit
                // message rather than an empty one.
                var nombre = DetectarServicioMySql();
                if (string.IsNullOrEmpty(nombre))
                    return "no se encontró un servicio MySQL instalado";
                // `Refresh` makes sure `Status` reflects the current state and not values cached
                // by the controller.
                using var sc = new System.ServiceProcess.ServiceController(nombre);
                sc.Refresh();
                return $"'{nombre}' está {EstadoServicioTexto(sc.Status)}. Buscalo así en Servicios.";
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("Reconexion",
                    "EstadoServicio",
                    "No se pudo leer el estado del servicio MySQL.",
                    resultado: "WARN",
                    extra: new Dictionary<string, string> { ["Error"] = ex.Message });
                // Read errors are logged as warnings only; the empty result keeps the help text
                // generic.
                return string.Empty;
            }
        }

        /// <summary>
        /// Searches the installed services in three passes of decreasing specificity: first the
        /// name the installer uses, then an exact "MySQL", then any name starting with "MySQL". The
        /// first match of the earliest pass wins. Returns empty when nothing matches or enumeration
        /// fails.
        /// </summary>
        private static string DetectarServicioMySql()
        {
            try
            {
                // Buscar el servicio real en la PC: el del instalador se llama MySQLPRIRATO.
                foreach (var sc in System.ServiceProcess.ServiceController.GetServices())
                    if (string.Equals(sc.ServiceName, "MySQLPRIRATO", StringComparison.OrdinalIgnoreCase))
                        return sc.ServiceName;
                // Reached only when the installer's service is absent; `GetServices` is called
                // again on each pass.
                foreach (var sc in System.ServiceProcess.ServiceController.GetServices())
                    if (string.Equals(sc.ServiceName, "MySQL", StringComparison.OrdinalIgnoreCase))
                        return sc.ServiceName;
                // The prefix match is the broadest pass, so it runs last to avoid picking some
                // other MySQL variant over an exact name.
                foreach (var sc in System.ServiceProcess.ServiceController.GetServices())
                    if (sc.ServiceName.StartsWith("MySQL", StringComparison.OrdinalIgnoreCase))
                        return sc.ServiceName;
                return string.Empty;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Turns a service status into a short phrase with the action to take. Unlisted states show
        /// their enum name.
        /// </summary>
        private static string EstadoServicioTexto(System.ServiceProcess.ServiceControllerStatus estado) => estado switch
        {
            System.ServiceProcess.ServiceControllerStatus.Running => "En ejecución",
            System.ServiceProcess.ServiceControllerStatus.Stopped => "Detenido (hacé clic derecho > Iniciar)",
            System.ServiceProcess.ServiceControllerStatus.Paused => "En pausa (hacé clic derecho > Reanudar)",
            System.ServiceProcess.ServiceControllerStatus.StartPending => "iniciando, esperá unos segundos y Reintentá",
            System.ServiceProcess.ServiceControllerStatus.StopPending => "deteniéndose, esperá unos segundos y Reintentá",
            _ => $"en estado {estado}"
        };

        /// <summary>
        /// The shared gated entry used by Retry and by the cloud window's Loaded handler.
        /// </summary>
        private Task ProbarAsync() => EjecutarIntentoAsync("Probando conexión…", ProbarConexionAsync);

        /// Compuerta común de reintentos: evita pruebas simultáneas y registra los imprevistos.
        internal async Task EjecutarIntentoAsync(string mensaje, Func<Task> intento)
        {
            // Gate: an attempt requested while another runs is silently skipped rather than
            // queued.
            if (_pruebaEnCurso) return;
            _pruebaEnCurso = true;
            try
            {
                // Every attempt resets the UI: hides the server list and help, disables the
                // buttons and puts all three steps back to gray with mode-specific labels.
                OcultarListaServidores();
                SetBusy(true, mensaje);
                PanelAyuda.Visibility = Visibility.Collapsed;
                if (_modo == ModoReconexionVentana.Nube)
                {
                    MarcarPaso(IcoRed, TxtRed, "Internet de esta PC", null, "revisando…");
                    MarcarPaso(IcoServidor, TxtServidorEstado, "PRIRATO Nube", null, "revisando…");
                    MarcarPaso(IcoCredenciales, TxtCredenciales, "Cuenta de Nube", null, "se valida al conectar");
                }
                else
                {
                    MarcarPaso(IcoRed, TxtRed, "Red de esta PC", null, "sin probar todavía");
                    MarcarPaso(IcoServidor, TxtServidorEstado, "Servidor MySQL", null, "sin probar todavía");
                    MarcarPaso(IcoCredenciales, TxtCredenciales, "Usuario y clave de MySQL", null, "sin probar todavía");
                }
                // Any exception from the attempt, including a failed save in
                // `PersistirHostSeleccionado`, ends in the catch below with a generic retry
                // message.
                await intento();
            }
            catch (Exception ex)
            {
                AppLog.Error("Reconexion",
                    "Intento",
                    "No se pudo completar el intento de reconexión.",
                    ex);
                TxtEstado.Text = "No pudimos completar la prueba. Podés volver a intentar.";
                MostrarAyuda("Revisá la conexión de esta PC y del servidor. Si el problema continúa, abrí Configuración avanzada.");
            }
            finally
            {
                // Runs even after errors or an early return, so the buttons are always re-enabled.
                // The empty message leaves the last status text in place.
                _pruebaEnCurso = false;
                SetBusy(false, string.Empty);
            }
        }

        /// <summary>
        /// LAN and host flow. Each step is shown as soon as it finishes, and the credentials are
        /// tested only after the port answered.
        /// </summary>
        private async Task ProbarConexionAsync()
        {
            // Modo Nube: el “servidor” es PRIRATO Nube en Internet — no existe servicio MySQL ni
            // búsqueda en la red local, así que el flujo del cliente LAN no aplica.
            if (_modo == ModoReconexionVentana.Nube)
            {
                await ProbarConexionNubeAsync();
                return;
            }
            // Resolution runs before the steps, so all three steps and the persisted value use the
            // same host, possibly an IP found on the subnet.
            _hostActivo = await ResolverHostConectableAsync(_hostActivo, _puertoGuardado);
            TxtServidor.Text = $"{_hostActivo} (puerto {_puertoGuardado})";

            // Las tres pruebas son secuenciales: cada una depende de la anterior, y reportar el
            // paso concreto que falla es más útil para desatascarse que un único «no conecta».
            var red = await Task.Run(ProbarRedLocal);
            MarcarPaso(IcoRed, TxtRed, "Red de esta PC", red.Ok, red.Detalle);

            // The TCP probe blocks, so it runs on the thread pool.
            var servidor = await Task.Run(() => ProbarPuertoServidor(_hostActivo, _puertoGuardado));
            MarcarPaso(IcoServidor, TxtServidorEstado, "Servidor MySQL", servidor.Ok, servidor.Detalle);

            // Telemetría de TLS: se reporta una vez por servidor, sin esperar el resultado.
            if (servidor.Ok) TlsTelemetryReporter.Default.ReportOnceAsync("Reconexion", _hostActivo, _puertoGuardado);

            // Without an open port the credentials are not tested; their step stays gray (null)
            // instead of red, with a "not tested" detail.
            var credenciales = servidor.Ok
                ? await Task.Run(() => ProbarCredenciales(_hostActivo, _puertoGuardado))
                : new ResultadoPaso(false, "sin probar: el servidor no responde todavía");
            MarcarPaso(IcoCredenciales, TxtCredenciales, "Usuario y clave de MySQL",
                servidor.Ok ? credenciales.Ok : (bool?)null, credenciales.Detalle);

            // Success requires both the port and the credentials; the network step alone never
            // decides the outcome.
            if (servidor.Ok && credenciales.Ok)
            {
                // The host is saved before the window closes. If saving fails, the exception
                // escapes to the gate and the window stays open with a generic error.
                PersistirHostSeleccionado();
                AppLog.Info("Reconexion",
                    "Probar",
                    "La reconexión simple funcionó; el arranque continúa al login.",
                    resultado: "OK",
                    extra: new Dictionary<string, string>
                    {
                        ["Host"] = _hostActivo,
                        ["Puerto"] = _puertoGuardado.ToString(),
                        ["Base"] = MaskDbName(_dbGuardada)
                    });
                TxtEstado.Text = "¡Listo! La conexión vuelve a funcionar.";
                DialogWindowHelper.CerrarConResultado(this, true);
                return;
            }

            // El diagnóstico apunta al primer paso que falla: ese es el dato con el que se
            // desbloquea. Si el servidor responde pero rechaza credenciales, no tiene sentido
            // buscar el servidor en la red; si no responde, las credenciales no se llegaron a probar.
            string ayuda;
            // Help targets the first failing step: an open port with failed credentials is a
            // password problem, so no search advice is given.
            if (servidor.Ok)
            {
                ayuda = _esHost
                    ? "El servicio responde pero rechazó el usuario o la clave. Revisá la configuración avanzada de esta misma PC."
                    : "El servidor responde, pero rechazó el usuario o la contraseña. Si la contraseña cambió, solicite la nueva al encargado y actualícela en Configuración avanzada de esta PC.";
            }
            else if (_esHost)
            {
                // In host mode the local service state is added to the help, and it also replaces
                // the server step text when it could be read.
                var estadoMySql = ObtenerEstadoServicioMySql();
                ayuda = $"MySQL no está respondiendo en esta PC.{(string.IsNullOrEmpty(estadoMySql) ? string.Empty : " Estado del servicio: " + estadoMySql + ".")}" +
                        " 1) Revisá que tengas Internet (abajo ves el estado de red). " +
                        "2) Abrí el Administrador de tareas > Servicios, buscá 'MySQLPRIRATO' y fijate que diga 'En ejecución'; si no, clic derecho > Iniciar. Podés abrirlo con el botón 'Ver servicio MySQL'. " +
                        "3) Volvé a Reintentar.";
                // The Services button appears only in host mode after a failure, since it inspects
                // this PC's services.
                BtnServicio.Visibility = Visibility.Visible;
                if (!string.IsNullOrEmpty(estadoMySql))
                    MarcarPaso(IcoServidor, TxtServidorEstado, "Servicio MySQLPRIRATO", null, estadoMySql);
            }
            else
            {
                ayuda = "La PC servidor está apagada, sin red o cambió de dirección. Verificá que esté prendida y conectada a la misma red que esta PC. Si cambió de dirección, usá buscar servidor en la red.";
            }
            MostrarAyuda(ayuda);
            TxtEstado.Text = "Todavía no pudimos conectar. Podés volver a intentar o usar las opciones de abajo.";
            AppLog.Advertencia("Reconexion",
                "Probar",
                "La prueba de reconexión no pudo completar la conexión.",
                resultado: "FALLA",
                extra: new Dictionary<string, string>
                {
                    ["Host"] = MaskHost(_hostActivo),
                    ["Puerto"] = _puertoGuardado.ToString(),
                    ["Red"] = red.Ok ? "OK" : red.Detalle,
                    ["Servidor"] = servidor.Ok ? "OK" : servidor.Detalle,
                    ["Credenciales"] = credenciales.Ok ? "OK" : credenciales.Detalle
                });
        }

        /// Prueba la conexión con la Nube con diagnóstico accionable: primero Internet de esta PC,
        /// luego la base en la nube; si falla, revisa si el servicio responde y qué bloquea la conexión.
        private async Task ProbarConexionNubeAsync()
        {
            // `IsConnected` is tri-state; null means unknown and leaves the step gray. Example:
            // false gives red with the "no Internet" text.
            var internet = await Task.Run(InternetStatusHelper.IsConnected);
            MarcarPaso(IcoRed, TxtRed, "Internet de esta PC", internet == true ? true : (internet == false ? false : (bool?)null),
                internet == false ? "sin Internet: revisá WiFi o cable y Reintentá"
                  : internet == true ? "conectada a Internet"
                  : "no se pudo verificar; si tenés navegador, probá abrir una página");
            MarcarPaso(IcoServidor, TxtServidorEstado, "PRIRATO Nube", null, "verificando conexión…");
            MarcarPaso(IcoCredenciales, TxtCredenciales, "Cuenta de Nube", null, "se valida al conectar");
            TxtServidor.Text = "PRIRATO Nube";

            // The first check is a full database login with the saved credentials, run off the UI
            // thread.
            bool nubeOk = await Task.Run(() => ProbarNubeAsync());
            // Antes de rendirse queda el puerto alternativo 8443 (firewalls que bloquean el 3306).
            // Si responde, se reinicia para usarlo.
            if (!nubeOk && internet != false && await Task.Run(OtroCaminoDisponible))
            {
                MarcarPaso(IcoServidor, TxtServidorEstado, "PRIRATO Nube", true, "encontramos otro camino para conectar");
                TxtEstado.Text = "Encontramos otro camino hacia la Nube. Reiniciando PRIRATO para usarlo…";
                AppLog.Info("Reconexion",
                    "ProbarNube",
                    "El puerto alternativo responde; se reinicia para usarlo.",
                    resultado: "PUERTO_ALTERNATIVO");
                await Task.Delay(1500);
                App.Restart("NubePuertoAlternativo");
                return;
            }

            if (nubeOk)
            {
                MarcarPaso(IcoServidor, TxtServidorEstado, "PRIRATO Nube", true, "responde correctamente");
                AppLog.Info("Reconexion",
                    "ProbarNube",
                    "La nube volvió a responder; el arranque continúa al login.",
                    resultado: "OK");
                TxtEstado.Text = "¡Listo! La conexión con la Nube vuelve a funcionar.";
                DialogWindowHelper.CerrarConResultado(this, true);
                return;
            }

            // The HTTPS health check runs only when Internet was not confirmed missing; with no
            // Internet, `servicioNube` is false without a request.
            var servicioNube = internet != false && await Task.Run(ProbarServicioNube);
            var puerto = PuertoNube.SinRespuesta;
            bool cuentaRechazada = false;
            string? antivirus = null;
            if (servicioNube)
            {
                // ¿El puerto de la base llega desde esta PC? El servicio puede responder por HTTPS
                // aunque la base siga bloqueada.
                puerto = await Task.Run(() => ProbarPuertoNube(_hostGuardado, _puertoGuardado));
                // Account rejection is checked only when the TCP port connects, because a login
                // cannot even start on a blocked port.
                cuentaRechazada = puerto == PuertoNube.Conecta && await Task.Run(CuentaNubeRechazada);
                // El antivirus solo explica el bloqueo silencioso; una cuenta rechazada no lo involucra.
                if (!cuentaRechazada)
                    antivirus = await Task.Run(DetectarAntivirus);
                MarcarPaso(IcoServidor, TxtServidorEstado, "PRIRATO Nube", true, "el servicio está funcionando");
                if (cuentaRechazada)
                    MarcarPaso(IcoCredenciales, TxtCredenciales, "Cuenta de Nube", false,
                        "la Nube no aceptó la cuenta de este negocio");
                else
                    MarcarPaso(IcoCredenciales, TxtCredenciales, "Conexión de esta PC con tu base", false,
                        puerto == PuertoNube.Conecta
                            ? "algo la interrumpe antes de terminar de conectar"
                            : "bloqueada antes de llegar a la Nube");
            }
            else
            {
                MarcarPaso(IcoServidor, TxtServidorEstado, "PRIRATO Nube", false, "no responde todavía");
            }

            // VPN detection is skipped when Internet is known to be down. A detected VPN overrides
            // the Internet step text, keeping it gray.
            var vpn = internet == false ? null : await VpnDetector.DetectAsync();
            if (vpn != null)
                MarcarPaso(IcoRed, TxtRed, "Internet de esta PC", null, $"conectada por una VPN ({vpn})");

            // The help text follows the priority order in `AyudaNubeSinRespuesta`, so a missing
            // Internet or a VPN masks the later causes.
            MostrarAyuda(AyudaNubeSinRespuesta(internet, vpn, servicioNube, puerto, cuentaRechazada, antivirus));
            TxtEstado.Text = BtnSinConexion.Visibility == Visibility.Visible
                ? "Todavía no pudimos conectar con la Nube. Podés volver a intentar o tocar «Trabajar sin conexión» para seguir con la copia guardada en esta PC."
                : "Todavía no pudimos conectar con la Nube. Podés volver a intentar o usar las opciones de abajo.";
            AppLog.Advertencia("Reconexion",
                "ProbarNube",
                "La prueba de reconexión con la Nube no pudo completar la conexión.",
                resultado: "FALLA",
                extra: new Dictionary<string, string>
                {
                    ["Internet"] = internet?.ToString() ?? "desconocido",
                    ["Vpn"] = vpn ?? "NO",
                    ["ServicioNube"] = servicioNube ? "RESPONDE" : "SIN_RESPUESTA",
                    ["PuertoBase"] = servicioNube ? puerto.ToString() : "SIN_PROBAR",
                    ["CuentaRechazada"] = cuentaRechazada ? "SI" : "NO",
                    ["Antivirus"] = antivirus ?? "NO_DETECTADO"
                });
            // El servicio responde pero esta PC no llega a su base: aviso automático con la causa
            // concreta, a lo sumo uno por ventana.
            if (servicioNube) AvisarNubeBloqueada(puerto, cuentaRechazada, antivirus, vpn);
        }

        /// Diagnóstico accionable cuando la Nube no respondió (nunca queda texto genérico).
        /// Una VPN activa se prueba aparte: suele enrutar mal las conexiones salientes.
        internal static string AyudaNubeSinRespuesta(bool? internet, string? vpn)
            => AyudaNubeSinRespuesta(internet, vpn, false);

        /// <summary>
        /// Picks one help text by priority: no Internet, then VPN, then rejected account, then
        /// service up with a blocked or interrupted database port, and finally service down.
        /// Example: internet null, no VPN, service responding and puerto Rechazado gives the
        /// "blocked before reaching the cloud" text.
        /// </summary>
        internal static string AyudaNubeSinRespuesta(bool? internet, string? vpn,
            bool servicioNubeResponde, PuertoNube puerto = PuertoNube.SinRespuesta,
            bool cuentaRechazada = false, string? antivirus = null)
        {
            // Only a confirmed false counts as "no Internet"; null (unknown) continues to the next
            // checks.
            if (internet == false)
                return "No tenés Internet en esta PC. Conectá el WiFi o el cable y volvé a Reintentar. Tus datos siguen guardados en la nube.";
            if (vpn != null)
                return $"Esta PC sale a Internet por una VPN ({vpn}) y eso puede cortar la conexión con la Nube. Desactivala y tocá Reintentar. Tus datos siguen guardados en la nube.";
            // Una cuenta rechazada va primero: no se resuelve desde esta PC.
            if (servicioNubeResponde && cuentaRechazada)
                return "Tu Internet y PRIRATO Nube funcionan, pero la Nube no aceptó la cuenta de este negocio. No es un problema de tu conexión y no hay nada que cambiar en esta PC: escribinos por WhatsApp y lo resolvemos. Tus datos siguen guardados en la nube.";
            if (servicioNubeResponde)
            {
                // Si hay antivirus detectado se nombra cuál y se priorizan sus pasos; el apagado
                // del módem 30 s sigue en ambas ramas antes de escalar.
                var hecho = puerto == PuertoNube.Conecta
                    ? "Tu Internet y PRIRATO Nube funcionan, pero algo interrumpe la conexión de esta PC con tu base antes de que termine de conectar. "
                    : "Tu Internet y PRIRATO Nube funcionan, pero la conexión de esta PC con tu base está bloqueada antes de llegar a la Nube. ";
                var pasos = antivirus != null
                    ? $"Esta PC tiene {antivirus}, que puede estar bloqueándola: abrilo, pausá la protección 10 minutos y tocá Reintentar. Si así conecta, agregá PRIRATO a los programas permitidos. Si no cambia nada, apagá el módem 30 segundos, prendelo y Reintentá. "
                    : "Apagá el módem 30 segundos, prendelo y tocá Reintentar. Si sigue igual, el bloqueo es de tu proveedor de Internet: tocá «Enviar diagnóstico» y te ayudamos. ";
                return hecho + pasos + "Tus datos siguen guardados en la nube.";
            }
            return "Tenés Internet pero la Nube no responde. Desde tu conexión no se llega a los servidores de PRIRATO: no es un problema de esta PC. Puede ser un corte nuestro o de tu proveedor de Internet. Esperá unos minutos y Reintentá; si sigue igual, avisanos por WhatsApp. Tus datos siguen guardados en la nube.";
        }

        /// ¿Responde el servicio de la nube por HTTPS?
        private static bool ProbarServicioNube()
        {
            // The call blocks with a 6 second timeout; callers run it through `Task.Run`. Any
            // exception, a timeout included, counts as "not responding".
            try
            {
                using var cliente = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
                using var respuesta = cliente.GetAsync("https://api.nube.example/health").GetAwaiter().GetResult();
                return respuesta.IsSuccessStatusCode;
            }
            catch { return false; }
        }

        /// Aviso automático (a lo sumo uno por ventana) cuando esta PC llega al servicio pero no
        /// a su base: se registra como incidente y se intenta enviar.
        private void AvisarNubeBloqueada(PuertoNube puerto, bool cuentaRechazada, string? antivirus, string? vpn)
        {
            // The flag is set before the attempt, so even a failed report is not retried in this
            // window.
            if (_avisoNubeEnviado) return;
            _avisoNubeEnviado = true;
            try
            {
                // Cause precedence: a rejected account first; otherwise Conecta means the
                // connection was interrupted, and Rechazado or SinRespuesta means the port was
                // blocked.
                var causa = cuentaRechazada ? "CuentaRechazada"
                    : puerto == PuertoNube.Conecta ? "ConexionInterrumpida" : "PuertoBloqueado";
                var error = new InvalidOperationException($"Esta PC llega a PRIRATO Nube pero no a su base: {causa}.");
                var observation = IncidentObservation.Create(error,
                    "Reconexion", "NubeBloqueadaDesdeEstaPC", "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["Causa"] = causa,
                        ["PuertoBase"] = puerto.ToString(),
                        ["Antivirus"] = antivirus ?? "NO_DETECTADO",
                        ["Vpn"] = vpn ?? "NO"
                    },
                    description: "El arranque no pudo conectar con la base de la Nube aunque el servicio responde.");
                // The exception is created only to carry the cause; it is recorded and never
                // thrown.
                IncidentReporting.CaptureObservation(error, observation);
                // Delivery is started without awaiting, so slow reporting cannot delay the dialog.
                IncidentReporting.AttemptDeliveryAsync();
            }
            catch { /* el aviso nunca rompe el arranque */ }
        }

        /// TCP directo al puerto de la base en la nube: distingue firewall activo (RST) de caída
        /// de red (timeout) de puerto abierto.
        private static PuertoNube ProbarPuertoNube(string host, int port)
        {
            // Direct TCP connect with a 5 second limit. Success gives Conecta; a refused
            // connection gives Rechazado; a timeout, DNS failure or any other error gives
            // SinRespuesta.
            try
            {
                using var tcp = new TcpClient();
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                tcp.ConnectAsync(host, port, cts.Token).GetAwaiter().GetResult();
                return PuertoNube.Conecta;
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionRefused)
            {
                return PuertoNube.Rechazado;
            }
            catch
            {
                return PuertoNube.SinRespuesta;
            }
        }

        /// ¿La Nube respondió pero NO aceptó usuario/clave? Reusa la prueba de credenciales:
        /// el error 1045 significa que la cuenta de este negocio fue rechazada.
        private bool CuentaNubeRechazada()
        {
            // Uses the saved host and port, so it depends on `ProbarCredenciales` using the same
            // connection settings as the cloud login.
            try
            {
                var c = ProbarCredenciales(_hostGuardado, _puertoGuardado);
                // Relies on the exact start of the access-denied text produced by
                // `ProbarCredenciales`; changing that wording would make every rejection read as
                // "not rejected".
                return c.Detalle.StartsWith("rechazó el usuario", StringComparison.Ordinal);
            }
            catch
            {
                return false;
            }
        }

        /// Nombra el antivirus que reporta Windows; los productos Defender no cuentan.
        private static string? DetectarAntivirus()
        {
            // Queries the Windows Security Center through WMI and returns the first product whose
            // display name does not contain the excluded word, cut to 40 characters. Example: a
            // 52-character name keeps only its first 40.
            try
            {
                using var searcher = new System.Management.ManagementObjectSearcher(
                    @"root\SecurityCenter2", "SELECT displayName FROM AntiVirusProduct");
                foreach (var producto in searcher.Get())
                {
                    var nombre = (producto["displayName"] as string)?.Trim();
                    if (string.IsNullOrEmpty(nombre)) continue;
                    // Empty names are skipped, and so is any entry containing the excluded word,
                    // so a PC with only that product reports no antivirus.
                    if (nombre.IndexOf("Defender", StringComparison.OrdinalIgnoreCase) < 0)
                        return nombre.Length <= 40 ? nombre : nombre[..40];
                }
            }
            catch { /* WMI puede faltar en algunas ediciones: la ayuda sigue siendo genérica */ }
            return null;
        }

        /// ¿Hay otro camino hacia la nube antes de rendirse? Solo aplica con el puerto 3306,
        /// y solo si credenciales + base responden en el camino alternativo.
        private bool OtroCaminoDisponible()
        {
            // Any failure, such as resolution or login, returns false, so the caller falls through
            // to the normal diagnosis.
            try
            {
                // The alternative path applies only when the saved port is exactly 3306.
                if (_puertoGuardado != 3306) return false;
                // The restart is only worth it if the fallback resolves to 8443 and a real login
                // succeeds there.
                var alternativo = CloudDbPortFallback.Resolve(_hostGuardado, _puertoGuardado);
                return alternativo == 8443
                    && ProbarCredenciales(_hostGuardado, 8443).Ok;
            }
            catch { return false; }
        }

        /// ¿Hay una copia local usable? Se lee del servicio en ejecución, no de la configuración.
        private static bool CopiaLocalLista()
        {
            // Reads the running offline service from the app's service provider. A missing
            // provider, a missing service or any exception counts as "no local copy".
            try
            {
                var runtime = App.ServiceProvider?.GetService(typeof(Services.CloudOfflineRuntimeService))
                              as Services.CloudOfflineRuntimeService;
                return runtime != null && runtime.Enabled && runtime.IsMirrorReady;
            }
            catch { return false; }
        }

        /// <summary>
        /// Closes with false, the same result as Exit; the distinct log entry records that the user
        /// chose the local copy.
        /// </summary>
        private void SinConexion_Click(object sender, RoutedEventArgs e)
        {
            AppLog.Info("Reconexion",
                "TrabajarSinConexion",
                "El usuario eligió seguir con la copia local.",
                resultado: "OK");
            // Setting `DialogResult` on a modal window also closes it.
            DialogResult = false;
        }

        /// <summary>
        /// Opens the diagnostic sender as a child of this window. If it cannot be created, the
        /// status text asks the user to send a screenshot instead.
        /// </summary>
        private void Diagnostico_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var ventana = new EnviarDiagnosticoWindow
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                ventana.ShowDialog();
            }
            catch (Exception ex)
            {
                AppLog.Error("Reconexion",
                    "EnviarDiagnostico",
                    "No se pudo abrir el envío de diagnóstico desde la reconexión.",
                    ex);
                TxtEstado.Text = "No pudimos abrir el envío de diagnóstico. Avisanos por WhatsApp con una foto de esta pantalla.";
                TxtEstado.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Synchronous despite its name: it calls `ProbarCredenciales` directly and is run through
        /// `Task.Run` by the caller.
        /// </summary>
        private bool ProbarNubeAsync()
        {
            try
            {
                // Without a host or a user, no login is attempted and the cloud counts as not
                // responding.
                if (string.IsNullOrWhiteSpace(_hostGuardado) || string.IsNullOrWhiteSpace(_usuarioGuardado))
                    return false;

                var detallado = ProbarCredenciales(_hostGuardado, _puertoGuardado);
                return detallado.Ok;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Toggles every action button together. The use-server button additionally needs a
        /// selection, so it stays off after a test if nothing was checked.
        /// </summary>
        private void SetBusy(bool ocupado, string mensaje)
        {
            BtnReintentar.IsEnabled = !ocupado;
            BtnBuscar.IsEnabled = !ocupado;
            BtnAvanzado.IsEnabled = !ocupado;
            BtnSalir.IsEnabled = !ocupado;
            ListaServidores.IsEnabled = !ocupado;
            BtnUsarServidor.IsEnabled = !ocupado && _servidorElegido != null;
            Progress.Visibility = ocupado ? Visibility.Visible : Visibility.Collapsed;
            TxtEstado.Visibility = Visibility.Visible;
            // An empty message keeps the current status text, which lets the end of an attempt
            // preserve its final result.
            if (!string.IsNullOrEmpty(mensaje)) TxtEstado.Text = mensaje;
        }

        private void MarcarPaso(MaterialDesignThemes.Wpf.PackIcon icono, TextBlock texto, string etiqueta, bool? ok, string detalle)
        {
            // Si aún no se probó, queda gris: nunca ponemos una tilde antes de verificar.
            icono.Kind = ok == true
                ? MaterialDesignThemes.Wpf.PackIconKind.CheckCircle
                : (ok == false ? MaterialDesignThemes.Wpf.PackIconKind.CloseCircle : MaterialDesignThemes.Wpf.PackIconKind.CircleOutline);
            // Colors are resource references, so they follow theme changes. true is green, false
            // red, and null muted.
            icono.SetResourceReference(Control.ForegroundProperty,
                ok == true ? "AppSuccessForegroundBrush"
                    : (ok == false ? "AppDangerForegroundBrush" : "AppMutedTextBrush"));
            // The label and detail are combined, so callers always pass a label even when only the
            // detail changes.
            texto.Text = $"{etiqueta}: {detalle}";
        }

        /// <summary>
        /// Shows the help panel; each attempt hides it again at its start.
        /// </summary>
        private void MostrarAyuda(string texto)
        {
            TxtAyuda.Text = texto;
            PanelAyuda.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The network step is treated as passed (`Ok` true) whenever any non-loopback adapter is
        /// up; only the text tells apart an adapter with a gateway from one without.
        /// </summary>
        private ResultadoPaso ProbarRedLocal()
        {
            try
            {
                // Interfaz activa y operativa con puerta de enlace: además de estar encendida,
                // esta PC tiene camino hacia su router.
                var conGateway = NetworkInterface.GetAllNetworkInterfaces()
                    .Any(ni => ni.OperationalStatus == OperationalStatus.Up
                        && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback
                        && ni.GetIPProperties().GatewayAddresses.Count > 0);
                // An adapter that is up with at least one gateway counts as fully connected.
                if (conGateway)
                    return new ResultadoPaso(true, "conectada a la red");

                // Adaptador que está arriba pero sin salida (p. ej. WiFi asociado a un router sin
                // Internet): se informa distinto de «sin red» para no confundir al encargado.
                var activaSinSalida = NetworkInterface.GetAllNetworkInterfaces()
                    .Any(ni => ni.OperationalStatus == OperationalStatus.Up
                        && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback);
                // Up but without a gateway still passes, so the server test still runs; only "no
                // active adapter" fails the step.
                return activaSinSalida
                    ? new ResultadoPaso(true, "activa, sin salida a la red (¿WiFi desconectado del router?)")
                    : new ResultadoPaso(false, "sin red: esta PC no tiene WiFi ni cable activo");
            }
            catch (Exception ex)
            {
                return new ResultadoPaso(false, "no se pudo revisar la red: " + ex.Message);
            }
        }

        /// <summary>
        /// Resolves the host if it is not an address literal, then tries a 4 second TCP connect,
        /// turning each failure kind into its own message.
        /// </summary>
        private ResultadoPaso ProbarPuertoServidor(string host, int port)
        {
            if (!IPAddress.TryParse(host, out var ip))
            {
                try
                {
                    var addresses = Dns.GetHostAddresses(host);
                    // Prefers an IPv4 address and falls back to the first of any family; an empty
                    // result is handled as "not found" below.
                    ip = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses.FirstOrDefault();
                }
                catch
                {
                    return new ResultadoPaso(false, $"no encontramos «{host}» en la red");
                }
                if (ip == null)
                    return new ResultadoPaso(false, $"no encontramos «{host}» en la red");
            }
            try
            {
                using var tcp = new TcpClient();
                // A cancelled connect raises `OperationCanceledException`, which is reported as a
                // timeout and not as a generic failure.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(4));
                tcp.ConnectAsync(ip, port, cts.Token).GetAwaiter().GetResult();
                return new ResultadoPaso(true, $"responde en {host}:{port}");
            }
            catch (OperationCanceledException)
            {
                // The messages say the password was not checked yet, since `ProbarConexionAsync`
                // skips credentials when this step fails.
                return new ResultadoPaso(false, $"se agotó el tiempo de conexión a {host}:{port}; todavía no se verificó la contraseña");
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionRefused)
            {
                return new ResultadoPaso(false, $"el puerto {port} de {host} rechazó la conexión; revise el servicio MySQL y el firewall. Todavía no se verificó la contraseña");
            }
            catch (Exception)
            {
                return new ResultadoPaso(false, $"no responde en {host}:{port}");
            }
        }

        /// <summary>
        /// Opens a real connection with the saved database, user and password against the given
        /// host and port. Each failure case is mapped to a user-facing detail.
        /// </summary>
        private ResultadoPaso ProbarCredenciales(string host, int port)
        {
            try
            {
                // The pool is kept to at most one connection with a short idle timeout, so
                // repeated diagnostic attempts do not pile up open connections.
                var builder = new MySqlConnectionStringBuilder
                {
                    Server = host,
                    Port = (uint)port,
                    Database = _dbGuardada,
                    UserID = _usuarioGuardado,
                    Password = _passwordGuardado,
                    TreatTinyAsBoolean = false,
                    AllowPublicKeyRetrieval = true,
                    ConnectionTimeout = 8,
                    MinimumPoolSize = 0,
                    MaximumPoolSize = 1,
                    ConnectionIdleTimeout = 10,
                    AutoEnlist = false
                };
                // Red local privada → SslMode=None; la nube pública exige TLS (Required, como la conexión a la Nube).
                if (!string.IsNullOrWhiteSpace(_dbGuardada) && NetworkHostHelper.IsLocalNetworkHost(host))
                    builder.SslMode = MySqlSslMode.None;
                else if (!NetworkHostHelper.IsLocalNetworkHost(host))
                    builder.SslMode = MySqlSslMode.Required;
                // Ten seconds in total for the open, beyond the 8 second connect timeout of the
                // builder; hitting it gives "did not answer in time".
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                using var connection = new MySqlConnection(builder.ConnectionString);
                // Blocking on `OpenAsync` is acceptable because every caller runs this on the
                // thread pool.
                connection.OpenAsync(cts.Token).GetAwaiter().GetResult();
                return new ResultadoPaso(true, "aceptó usuario y clave");
            }
            catch (MySqlException ex) when (ex.ErrorCode == MySqlErrorCode.AccessDenied)
            {
                // This exact text is matched by `CuentaNubeRechazada`.
                return new ResultadoPaso(false, "rechazó el usuario o la clave");
            }
            catch (MySqlException ex) when (ErrorReportHelper.IsMySqlHostBlockedConnectivityError(ex))
            {
                // Se vacían los pools para no reutilizar conexiones de un servidor que bloqueó a esta PC.
                MySqlConnection.ClearAllPools();
                // The detail asks the user to wait rather than retry at once.
                return new ResultadoPaso(false,
                    "bloqueó a esta PC por muchos intentos; esperá unos minutos");
            }
            catch (MySqlException ex) when (ex.ErrorCode == MySqlErrorCode.UnknownDatabase || ex.Number == 1049)
            {
                // Host y clave correctos pero la base no existe en ese servidor (p. ej. se reinstaló
                // la PC servidora y la base se llama distinto): mensaje accionable para el encargado.
                return new ResultadoPaso(false, $"la base «{_dbGuardada}» no existe en el servidor; se arregla desde la configuración avanzada");
            }
            catch (OperationCanceledException)
            {
                return new ResultadoPaso(false, "no contestó a tiempo");
            }
            catch (Exception ex)
            {
                return new ResultadoPaso(false, "no se pudo abrir la base: " + ex.Message);
            }
        }

        /// Búsqueda en la red delegada al escáner común (LanServerScanner) con el puerto guardado.
        private IReadOnlyList<LanServer> BuscarServidoresEnSubred()
            => LanServerScanner.ScanAsync(_puertoGuardado, CancellationToken.None, false).GetAwaiter().GetResult();

        private static string DeterminarSubredBase()
        {
            var local = LanServerScanner.LocalAddresses().FirstOrDefault();
            if (local == null) return "192.168.1.";
            var bytes = local.GetAddressBytes();
            return $"{bytes[0]}.{bytes[1]}.{bytes[2]}.";
        }

        /// <summary>
        /// Own addresses are excluded from the subnet scan, so this PC never matches itself.
        /// </summary>
        private static HashSet<string> ObtenerIpsPropias()
            => LanServerScanner.LocalAddresses()
                .Select(a => a.ToString())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Finds where a saved host name lives now. An address literal is returned as-is; otherwise
        /// it tries DNS with a 600 ms limit, then a subnet scan matched by reverse DNS. It falls
        /// back to the saved value, so the later steps always get something to test.
        /// </summary>
        private async Task<string> ResolverHostConectableAsync(string hostGuardado, int port)
        {
            // `TryParse` accepts any IP address literal, and such a host skips resolution
            // entirely.
            static bool EsIpv4(string valor) => IPAddress.TryParse(valor, out _);
            if (EsIpv4(hostGuardado)) return hostGuardado;

            // Si el host es un nombre DNS, intentar primero resolver directamente con timeout corto.
            try
            {
                // DNS runs in the background and is raced against a 600 ms delay; a slower answer
                // is ignored.
                var resolverTask = Task.Run(() => Dns.GetHostAddresses(hostGuardado));
                if (await Task.WhenAny(resolverTask, Task.Delay(600)) == resolverTask)
                {
                    var resueltas = resolverTask.Result;
                    var resuelta = resueltas.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                    if (resuelta != null)
                    {
                        var ipResuelta = resuelta.ToString();
                        // Only an IPv4 result is used; a name that resolves only to IPv6 falls
                        // through to the scan.
                        _hostToIp[hostGuardado] = ipResuelta;
                        return ipResuelta;
                    }
                }
            }
            catch
            {
                // Si falla resolución DNS, caer a búsqueda en subred.
            }

            var baseSubred = DeterminarSubredBase();
            var ipsPropias = ObtenerIpsPropias();

            // Primera que responda gana (timeout de 4 s); acá se busca el host guardado puntual,
            // no todos los servidores.
            var resultado = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
            // At most 30 probes run at once, and the whole scan is capped at 4 seconds by both the
            // token and the wait below.
            using var semaforoReconnect = new SemaphoreSlim(30);
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(4));
            var tareas = new List<Task>(254);

            for (var hostNumero = 1; hostNumero < 255; hostNumero++)
            {
                var ipCandidata = baseSubred + hostNumero;
                if (ipsPropias.Contains(ipCandidata)) continue;
                tareas.Add(ProbarCandidatoAsync(ipCandidata, hostGuardado, port, semaforoReconnect, cts.Token, resultado));
            }

            // Waits for the first match or 4 seconds, whichever comes first.
            await Task.WhenAny(resultado.Task, Task.Delay(TimeSpan.FromSeconds(4)));
            // Cancelling after the wait stops probes still connecting, so the method does not run
            // past its time budget.
            cts.Cancel();
            // Waiting for all probes before leaving keeps the `using` semaphore from being
            // disposed while probes still use it; probe exceptions are swallowed.
            try { await Task.WhenAll(tareas); } catch { }
            // If no probe matched, this completes the result with null so the await below cannot
            // hang; after a match it does nothing.
            resultado.TrySetResult(null);

            var ipEncontrada = await resultado.Task;
            if (!string.IsNullOrWhiteSpace(ipEncontrada))
            {
                _hostToIp[hostGuardado] = ipEncontrada;
                return ipEncontrada;
            }

            // Returning the original name lets the next steps report a resolution failure with the
            // name the user recognizes.
            return hostGuardado;
        }

        /// <summary>
        /// One subnet candidate: connects to the port within 400 ms, reverse-resolves the IP and
        /// reports it if the short host name equals the wanted one. Every error is swallowed,
        /// because a failed candidate is simply not the server.
        /// </summary>
        private static async Task ProbarCandidatoAsync(string ip, string nombreBuscado, int port, SemaphoreSlim semaforo, CancellationToken token, TaskCompletionSource<string?> resultado)
        {
            // Records whether the semaphore was acquired, so the finally block releases only what
            // it took.
            var entro = false;
            try
            {
                // Checked both before and after waiting on the semaphore, so queued probes stop
                // doing work once another one has found the host.
                if (resultado.Task.IsCompleted || token.IsCancellationRequested)
                    return;

                await semaforo.WaitAsync(token);
                entro = true;
                if (resultado.Task.IsCompleted || token.IsCancellationRequested)
                    return;

                using var cliente = new TcpClient();
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
                // Each connect gets 400 ms and also stops when the overall scan token is
                // cancelled.
                cts.CancelAfter(TimeSpan.FromMilliseconds(400));
                await cliente.ConnectAsync(ip, port, cts.Token);
                if (!cliente.Connected || resultado.Task.IsCompleted)
                    return;

                string? hostName;
                // A reverse lookup is needed because the open port alone does not prove this is
                // the saved machine.
                try { hostName = Dns.GetHostEntry(ip)?.HostName; } catch { hostName = null; }
                if (string.IsNullOrWhiteSpace(hostName)) return;

                var puntoIndex = hostName.IndexOf('.');
                // Drops the domain suffix before comparing. Example: "caja-pc.lan" becomes
                // "caja-pc" and matches a saved "CAJA-PC" case-insensitively.
                if (puntoIndex > 0) hostName = hostName[..puntoIndex];
                if (hostName.Trim().Equals(nombreBuscado.Trim(), StringComparison.OrdinalIgnoreCase))
                    resultado.TrySetResult(ip);
            }
            catch
            {
            }
            finally
            {
                if (entro)
                {
                    // A semaphore that is already disposed is tolerated, so the release can never
                    // throw out of the probe.
                    try { semaforo.Release(); } catch (ObjectDisposedException) { }
                }
            }
        }

        /// <summary>
        /// Makes the IP the active host and refreshes the details panel. Settings are written only
        /// by `PersistirHostSeleccionado` after a successful test.
        /// </summary>
        private void SeleccionarHost(string ip)
        {
            _hostActivo = ip;
            _hostToIp[ip] = ip;
            TxtDetalle.Text = $"Host: {ip}{Environment.NewLine}Puerto: {_puertoGuardado}{Environment.NewLine}Base: {_dbGuardada}{Environment.NewLine}Usuario: {_usuarioGuardado}";
        }

        private void PersistirHostSeleccionado()
        {
            // A change means a different host (case-insensitive) or a different port than the
            // saved ones.
            var cambiado = !string.Equals(Settings.Default.DbHost, _hostActivo, StringComparison.OrdinalIgnoreCase) ||
                           Settings.Default.DbPort != _puertoGuardado;

            Settings.Default.DbHost = _hostActivo;
            Settings.Default.DbPort = _puertoGuardado;
            // The OR keeps an earlier pending restart true even when this save changes nothing.
            Settings.Default.DbRestartPending |= cambiado;
            // A failed save throws, so a connection that works but was not saved is never reported
            // as a success.
            if (!UserSettingsSaveHelper.TrySaveFromCaller(true))
                throw new InvalidOperationException("No se pudo guardar el servidor seleccionado.");
        }

        private static string MaskHost(string host)
        {
            if (string.IsNullOrWhiteSpace(host)) return string.Empty;
            return host.Length <= 6 ? host : host[..3] + "***" + host[^3..];
        }

        /// <summary>
        /// Masks the database name for logs, keeping its first and last character. Example: "stock"
        /// becomes "s***k"; names of 2 characters or fewer are kept as they are.
        /// </summary>
        private static string MaskDbName(string db)
        {
            if (string.IsNullOrWhiteSpace(db)) return string.Empty;
            return db.Length <= 2 ? db : $"{db[0]}***{db[^1]}";
        }
    }
}
