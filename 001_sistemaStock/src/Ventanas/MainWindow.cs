/*
 * Runs the demo-license flow in the main window: a countdown bar, timed end-of-demo notices, the
 * ways to buy or enter a key, the offer to load sample products, an owner-only test mode that
 * simulates those screens, and the first-steps guided tour. ActualizarBarraDemo reads the demo
 * state from _demoApp and, when asked, calls MostrarAvisoDemoSiCorresponde, which checks the
 * policy, records the notice as seen and shows it as a modal dialog. Shared flags
 * (_demoPruebaActiva, _demoAvisoAbierto, _demoActivando, _demoPruebaOcupada, _guiaAbierta) stop
 * dialogs from overlapping and actions from running twice; while test mode is active the real bar
 * logic returns early. First-use offers run in sequence, samples before the guide, and each waits
 * for the initial visibility task. The guide walks a step list built from the visible navigation,
 * and a revision counter drops async steps that are out of date.
 */
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using LiveCharts.Wpf;
using Microsoft.Win32;
using Newtonsoft.Json;
using PdfiumViewer;
using QRCoder;
using sistemaStock.Helpers;
using sistemaStock.Models;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.ServiceProcess;
using Newtonsoft.Json.Linq;
using System.Windows.Media.Effects;

namespace sistemaStock.Ventanas
{
    public partial class MainWindow : Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {
        /// <summary>
        /// Refreshes the demo bar from the real license state; with conAvisos true it may also
        /// raise an end-of-demo notice. Any exception is only logged, so a bar failure never breaks
        /// the window.
        /// </summary>
        private void ActualizarBarraDemo(bool conAvisos)
        {
            try
            {
                // Mientras dura la prueba manda el tiempo de los mensajes probados, no el de la licencia.
                if (_demoPruebaActiva) return;

                // The demo is read into a local once, so the null check and every later use see
                // the same instance.
                var demo = _demoApp;
                var expira = demo?.DemoExpireAtUtc;
                // With no demo, or when the policy says the bar should not show, the bar is
                // collapsed and DetenerBarraDemo is called before returning.
                if (demo == null || !DemoAvisosPolicy.DebeMostrarBarra(demo.IsDemo, expira))
                {
                    DemoBarra.Visibility = Visibility.Collapsed;
                    DetenerBarraDemo();
                    return;
                }

                // Time comes from demo.DemoNowUtc, not the system clock. expira.Value below
                // assumes DebeMostrarBarra rejected a null expiry; if it had not, the exception
                // would land in the catch and only be logged.
                var ahora = demo.DemoNowUtc;
                DemoBarra.Mostrar(DemoAvisosPolicy.Barra(expira.Value, ahora));
                DemoBarra.Visibility = Visibility.Visible;
                if (conAvisos) MostrarAvisoDemoSiCorresponde(expira.Value, ahora);
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("DemoBarra", "ActualizarFallo", "No se pudo actualizar la barra de la demo.", "FALLA",
                    extra: new Dictionary<string, string> { ["Error"] = $"{ex.GetType().Name}: {ex.Message}" });
            }
        }

        /// <summary>
        /// Asks the policy which notice moment is pending, given the expiry and the moments already
        /// stored as seen; null means there is nothing to show.
        /// </summary>
        private void MostrarAvisoDemoSiCorresponde(DateTimeOffset expira, DateTimeOffset ahora)
        {
            var momento = DemoAvisosPolicy.AvisoPendiente(expira, ahora, Settings.Default.DemoAvisosVistos);
            if (momento == null) return;

            // The window counts as in the background when it is hidden, minimized or inactive,
            // when the guide is open, or while a sale-critical operation runs.
            var enSegundoPlano = !IsVisible || WindowState == WindowState.Minimized || !IsActive
                                 || _guiaAbierta || App.IsSaleCriticalOperationActive;
            // The policy gets the checkout state and _demoAvisoAbierto, so a nested call made
            // while a notice is already open is refused here.
            if (!DemoAvisosPolicy.PuedeMostrarAviso(HayCobroAbierto(), _demoAvisoAbierto, enSegundoPlano)) return;

            // Se anota antes de abrir: si el proceso se cierra mientras el aviso está abierto no vuelve a aparecer.
            Settings.Default.DemoAvisosVistos = DemoAvisosPolicy.MarcarVisto(Settings.Default.DemoAvisosVistos, expira, momento.Value);
            UserSettingsSaveHelper.TrySave("DemoAvisosVistos");

            // The flag stays set for the whole modal dialog, and the finally block clears it even
            // if building or showing the window throws.
            _demoAvisoAbierto = true;
            DemoAvisoAccion accion;
            try
            {
                AppLog.Info("DemoAviso", "Mostrado", "Se muestra el aviso de fin de demo.", "OK",
                    extra: new Dictionary<string, string> { ["Momento"] = momento.Value.ToString() });
                var ventana = new DemoAvisoWindow(DemoAvisosPolicy.TituloAviso(momento.Value, expira, ahora)) { Owner = this };
                ventana.ShowDialog();
                accion = ventana.Accion;
            }
            finally
            {
                _demoAvisoAbierto = false;
            }

            AppLog.Info("DemoAviso", "Respuesta", "El usuario respondió al aviso de fin de demo.", "OK",
                extra: new Dictionary<string, string> { ["Momento"] = momento.Value.ToString(), ["Accion"] = accion.ToString() });

            // The buy and WhatsApp choices open external pages. Key activation is fire-and-forget
            // because ActivarLicenciaDesdeDemoAsync catches its own errors. Any other action does
            // nothing.
            if (accion == DemoAvisoAccion.ComprarOnline) AbrirCompraOnline();
            else if (accion == DemoAvisoAccion.ConsultarWhatsApp) AbrirWhatsAppLicencia();
            else if (accion == DemoAvisoAccion.YaTengoClave) _ = ActivarLicenciaDesdeDemoAsync();
        }

        // Hay un cobro abierto (venta en curso o confirmación visible): el aviso no debe caer encima.
        private static bool HayCobroAbierto()
        {
            // Any exception while checking is treated as a checkout being open, so the notice is
            // held back.
            try
            {
                // True when the sales view reports an open checkout, or when any ConfirmarVenta
                // window in the application is visible.
                return Ventanas.Ventas.IsCheckoutOpen || System.Windows.Application.Current.Windows.OfType<ConfirmarVenta>().Any(w => w.IsVisible);
            }
            catch
            {
                return true; // ante la duda, no interrumpir
            }
        }

        /// <summary>
        /// Bar handler: Online opens the purchase page, and every other option goes to WhatsApp.
        /// </summary>
        private void DemoBarra_LicenciaOpcion(DemoLicenciaOpcion opcion)
        {
            AppLog.Info("DemoBarra", "QuieroLicencia", "El usuario eligió cómo obtener la licencia desde la barra.", "OK",
                extra: new Dictionary<string, string> { ["Opcion"] = opcion.ToString() });

            if (opcion == DemoLicenciaOpcion.Online) AbrirCompraOnline();
            else AbrirWhatsAppLicencia();
        }

        private void AbrirCompraOnline()
        {
            // The purchase URL depends on the clothing-store mode and on whether the business is
            // in Uruguay.
            var url = DemoBienvenidaPolicy.UrlCompra(Settings.Default.ModoIndumentaria, BusinessRegion.IsUruguay);
            try
            {
                // UseShellExecute must be true so the URL opens in the default browser; without it
                // Process.Start would try to run the string as an executable.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("DemoBarra", "CompraOnlineFallo", "No se pudo abrir la compra online.", "FALLA",
                    extra: new Dictionary<string, string> { ["Error"] = $"{ex.GetType().Name}: {ex.Message}" });
                // If the browser cannot start, the user still gets the URL in a message.
                CustomMessageBox.ShowInfo($"No pudimos abrir el navegador. Podés comprar tu licencia en {url}", "Licencia");
            }
        }

        private void DemoBarra_YaTengoClave()
        {
            AppLog.Info("DemoBarra", "YaTengoClave", "El usuario tocó «Ya tengo mi clave» en la barra.", "OK");
            // Fire-and-forget is used here because the async method catches and logs its own
            // failures.
            _ = ActivarLicenciaDesdeDemoAsync();
        }

        private void AbrirWhatsAppLicencia()
        {
            try
            {
                // Shell execution is also needed for the WhatsApp link; if it fails, the catch
                // shows a contact message instead.
                Process.Start(new ProcessStartInfo(DemoAvisosPolicy.UrlWhatsApp) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("DemoBarra", "WhatsAppFallo", "No se pudo abrir WhatsApp.", "FALLA",
                    extra: new Dictionary<string, string> { ["Error"] = $"{ex.GetType().Name}: {ex.Message}" });
                CustomMessageBox.ShowInfo("No pudimos abrir WhatsApp. Escribinos al 11-5555-0100 y te damos tu licencia.", "Licencia");
            }
        }

        /// <summary>
        /// The guards run in order: test mode only shows a message, no demo or an activation
        /// already running returns silently, and pending sales work asks the user to finish first.
        /// </summary>
        private async Task ActivarLicenciaDesdeDemoAsync()
        {
            if (_demoPruebaActiva) { AvisarModoPrueba("YaTengoClave"); return; }

            var demo = _demoApp;
            if (demo == null || _demoActivando) return;

            // No se ingresa la licencia con una venta en curso.
            if (Ventanas.Ventas.HasPendingSessionWork)
            {
                AppLog.Info("DemoActivacion", "VentaEnCurso", "Se pidió ingresar la licencia con una venta en curso; se pide terminarla antes.", "PENDIENTE");
                CustomMessageBox.ShowInfo("Terminá la venta que tenés en curso y después tocá «Ya tengo mi clave».", "Licencia");
                return;
            }

            // This flag keeps the bar button and the notice button from starting two activations
            // at once.
            _demoActivando = true;
            try
            {
                await demo.ActivarLicenciaCompletaDuranteDemoAsync();
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("DemoActivacion", "Fallo", "Falló el ingreso de la licencia completa durante la demo.", "FALLA",
                    extra: new Dictionary<string, string> { ["Error"] = $"{ex.GetType().Name}: {ex.Message}" });
            }
            finally
            {
                // The finally block clears the flag and redraws the bar without notices, so the
                // bar matches the new license state whether activation worked, failed or threw.
                _demoActivando = false;
                ActualizarBarraDemo(conAvisos: false);
            }
        }

        // Las ofertas de primer uso funcionan una por una y sin apilarse.
        private async Task OfrecerEjemplosYGuiaAsync(bool instalacionNueva)
        {
            // The sample offer is fully awaited before the guide is considered, so the two dialogs
            // never stack.
            await OfrecerEjemplosSiCorrespondeAsync(instalacionNueva);
            await OfrecerGuiaInicialSiCorrespondeAsync(instalacionNueva);
        }

        /// <summary>
        /// Sample products exist only for Argentina and Uruguay.
        /// </summary>
        private static bool PaisConEjemplos => BusinessRegion.IsArgentina || BusinessRegion.IsUruguay;

        private async Task OfrecerEjemplosSiCorrespondeAsync(bool instalacionNueva)
        {
            try
            {
                // The cheap checks come first, so no database work is done unless this is a new
                // install with an active demo license in a supported country.
                if (!instalacionNueva || !IsDemoLicenseActive() || !PaisConEjemplos) return;

                // Waits until the window has applied its initial visibility, and gives up if the
                // window ended up hidden.
                await _visibilidadInicialAplicada.Task;
                if (!IsVisible) return;

                var db = VerStock.CreateStockDatabaseHelper(_dbHelper);
                // Only the Id column is requested. The count goes to the policy together with the
                // license and country checks re-read after the await, because they could have
                // changed while it waited.
                var stockActual = (await db.GetAllProductosAsync(new[] { "Id" }, 1)).Count;
                if (!DemoEjemplosPolicy.DebeOfrecer(instalacionNueva, IsDemoLicenseActive(), PaisConEjemplos, stockActual)) return;

                await MostrarOfertaEjemplosAsync(db);
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("DemoEjemplos", "OfrecerFallo", "No se pudo ofrecer o cargar los productos de ejemplo.", "FALLA",
                    extra: new Dictionary<string, string> { ["Error"] = $"{ex.GetType().Name}: {ex.Message}" });
            }
        }

        private async Task MostrarOfertaEjemplosAsync(IDatabaseHelper db)
        {
            // The business type comes from the clothing-store setting and picks which sample set
            // is used.
            var rubro = DemoEjemplosPolicy.RubroDe(Settings.Default.ModoIndumentaria);
            AppLog.Info("DemoEjemplos", "Ofrecidos", "Se ofrecen productos de ejemplo.", "OK",
                extra: new Dictionary<string, string> { ["Rubro"] = DemoEjemplosPolicy.NombreRubro(rubro) });

            var uruguay = BusinessRegion.IsUruguay;
            var usuario = App.CurrentUser?.Username;
            // The loader is handed to the window, which runs it with its own progress reporter.
            // Region and user are captured before the dialog opens, and CancellationToken.None
            // means the load itself cannot be cancelled.
            System.Func<IProgress<int>, Task<DemoEjemplosCarga>> cargar =
                progreso => DemoEjemplosStore.CargarAsync(db, rubro, usuario, CancellationToken.None, uruguay, progreso);
            // The third argument is the number of sample products for this business type and
            // country, so the window can size its progress against it.
            var ventana = new DemoEjemplosWindow(rubro, cargar, DemoEjemplosPolicy.Productos(rubro, uruguay).Count)
            {
                Owner = this
            };
            ventana.ShowDialog();

            // A null Carga means the user declined and nothing was loaded.
            var carga = ventana.Carga;
            if (carga == null)
            {
                AppLog.Info("DemoEjemplos", "Rechazados", "El usuario eligió empezar de cero.", "OK");
                return;
            }

            // The stock view is told about the change only when at least one product was actually
            // created.
            if (carga.Creados > 0) _stockView?.NotifyExternalProductMutation();

            // The stock button is highlighted only if the user asked to see the products and
            // MostrarStockAsync returned true.
            if (ventana.VerProductos && await MostrarStockAsync(true))
                HighlightButton(btnStockBarra);
        }

        // -------- Modo prueba de la demo (para el dueño) --------

        internal Action<string, string> MensajePrueba { get; set; }
        /// <summary>
        /// When MensajePrueba is set, MostrarMensajePrueba sends messages to it instead of a
        /// message box. MenuPrueba holds the last menu returned by DemoPruebaMenu.Mostrar.
        /// </summary>
        internal ContextMenu MenuPrueba { get; private set; }

        /// <summary>
        /// Enables the owner's test mode only when DemoPruebaPolicy.Leer accepts the value, which
        /// comes from the optional reader if one is given. Failures are logged and the button stays
        /// hidden.
        /// </summary>
        internal void IniciarPruebaDemo(Func<string> lector = null)
        {
            try
            {
                if (!DemoPruebaPolicy.Leer(lector)) return;

                // The bar events are hooked here only when there is no real demo, so the bar's
                // buttons also work during a test run; with a demo present they are not hooked
                // here again.
                if (_demoApp == null)
                {
                    DemoBarra.LicenciaOpcionElegida += DemoBarra_LicenciaOpcion;
                    DemoBarra.YaTengoClaveClick += DemoBarra_YaTengoClave;
                }
                EnlazarRenovacion();

                btnProbarDemo.Content = "Probar demo";
                btnProbarDemo.Visibility = Visibility.Visible;

                AppLog.Info("DemoPrueba", "Habilitado", "El modo prueba de la demo está habilitado por la variable de entorno.", "OK");
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("DemoPrueba", "IniciarFallo", "No se pudo habilitar el modo prueba de la demo.", "FALLA",
                    extra: new Dictionary<string, string> { ["Error"] = $"{ex.GetType().Name}: {ex.Message}" });
            }
        }

        private void ProbarDemo_Click(object sender, RoutedEventArgs e)
        {
            // The callback posts the chosen option to the dispatcher at Background priority, so it
            // runs after the menu handler has returned.
            MenuPrueba = DemoPruebaMenu.Mostrar(btnProbarDemo, opcion =>
            {
                // Fuera del handler del menú: la opción se ejecuta cuando el menú ya terminó de cerrarse.
                Dispatcher.BeginInvoke(new Action(() => _ = EjecutarPruebaAsync(opcion)), DispatcherPriority.Background);
            });
        }

        /// <summary>
        /// The log entry is written before the busy check, so clicks ignored while another option
        /// runs are still recorded. _demoPruebaOcupada keeps two options from running at the same
        /// time.
        /// </summary>
        internal async Task EjecutarPruebaAsync(DemoPruebaOpcion opcion)
        {
            AppLog.Info("DemoPrueba", opcion.ToString(), "El dueño eligió una opción del modo prueba de la demo.", "OK");
            if (_demoPruebaOcupada) return;
            _demoPruebaOcupada = true;
            try
            {
                // Options that do not turn test mode on leave it and restore the real bar.
                if (!DemoPruebaPolicy.ActivaLaPrueba(opcion)) { SalirDelModoPrueba(); return; }

                var ahora = DateTimeOffset.UtcNow;

                // Las novedades se prueban en la propia línea del aviso, como las ve el cliente.
                if (DemoPruebaPolicy.EsDeActualizaciones(opcion))
                {
                    // The updates options set the test flag themselves and return before
                    // PrepararPrueba, so the demo bar is not touched for them.
                    _demoPruebaActiva = true;
                    MostrarActualizacionesPrueba(opcion, ahora);
                    return;
                }

                // Turns test mode on and returns a simulated expiry; the notice options below use
                // it for their titles.
                var expira = PrepararPrueba(opcion, ahora);

                switch (opcion)
                {
                    case DemoPruebaOpcion.VerBienvenida:
                        // Shows the welcome window with an end date from the policy and the number
                        // 7 as its second argument.
                        new DemoBienvenidaWindow(DemoPruebaPolicy.HastaBienvenida(ahora), 7) { Owner = this }.ShowDialog();
                        break;
                    case DemoPruebaOpcion.OfrecerEjemplos:
                        await OfrecerEjemplosPruebaAsync();
                        break;
                    case DemoPruebaOpcion.AvisoTresDias:
                    case DemoPruebaOpcion.AvisoUnDia:
                    case DemoPruebaOpcion.AvisoUnaHora:
                        MostrarAvisoPrueba(opcion, expira, ahora);
                        break;
                    case DemoPruebaOpcion.VerCierre:
                        // Only the closing text is shown; the application does not actually close.
                        MostrarMensajePrueba(
                            "Tu demo terminó. Tus datos quedan guardados. PRIRATO se va a cerrar y, cuando lo abras, vas a poder activar tu licencia.",
                            "Licencia Demo");
                        break;
                    case DemoPruebaOpcion.VerPantallaFinal:
                        // ModoPrueba is set on the window so it knows it is a simulation.
                        new DemoExpiredOfferWindow { ModoPrueba = true, Owner = this }.ShowDialog();
                        break;
                    case DemoPruebaOpcion.VerRecorrido:
                        // Passing false skips the entry screen and starts the tour at step 0.
                        AbrirGuiaInicial(false);
                        break;
                }
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("DemoPrueba", "Fallo", "Falló una opción del modo prueba de la demo.", "FALLA",
                    extra: new Dictionary<string, string> { ["Opcion"] = opcion.ToString(), ["Error"] = $"{ex.GetType().Name}: {ex.Message}" });
            }
            finally
            {
                // Always cleared, even after an exception, so later options can run.
                _demoPruebaOcupada = false;
            }
        }

        // Las opciones con vencimiento propio lo simulan y muestran la barra; el resto la muestra solo al entrar a la prueba.
        private DateTimeOffset PrepararPrueba(DemoPruebaOpcion opcion, DateTimeOffset ahora)
        {
            // Bar and notice options simulate their own expiry and always redraw the bar. Any
            // other option uses the five-day expiry and draws the bar only on entering test mode.
            // Example: VerBienvenida as the first option draws a five-day bar; a second non-bar
            // option leaves the bar as it was.
            bool entraEnLaPrueba;
            DateTimeOffset expira;
            bool esBarra;

            switch (opcion)
            {
                case DemoPruebaOpcion.BarraCincoDias:
                case DemoPruebaOpcion.BarraUltimoDia:
                case DemoPruebaOpcion.AvisoTresDias:
                case DemoPruebaOpcion.AvisoUnDia:
                case DemoPruebaOpcion.AvisoUnaHora:
                    esBarra = true;
                    break;
                default:
                    esBarra = false;
                    break;
            }

            // This must be read before the flag is set, or entering the test could never be
            // detected.
            entraEnLaPrueba = !_demoPruebaActiva;
            _demoPruebaActiva = true;
            expira = DemoPruebaPolicy.ExpiraSimulada(esBarra ? opcion : DemoPruebaOpcion.BarraCincoDias, ahora);

            if (esBarra || entraEnLaPrueba)
            {
                DemoBarra.Mostrar(DemoAvisosPolicy.Barra(expira, ahora));
                DemoBarra.Visibility = Visibility.Visible;
            }

            return expira;
        }

        /// <summary>
        /// Works like the real notice, but it records nothing as seen, and the key button only
        /// shows the test-mode message.
        /// </summary>
        private void MostrarAvisoPrueba(DemoPruebaOpcion opcion, DateTimeOffset expira, DateTimeOffset ahora)
        {
            var momento = DemoPruebaPolicy.MomentoDelAviso(opcion);
            if (momento == null) return;

            var ventana = new DemoAvisoWindow(DemoAvisosPolicy.TituloAviso(momento.Value, expira, ahora)) { Owner = this };
            ventana.ShowDialog();
            var accion = ventana.Accion;

            AppLog.Info("DemoPrueba", "AvisoRespuesta", "El dueño respondió al aviso simulado.", "OK",
                extra: new Dictionary<string, string> { ["Momento"] = momento.Value.ToString(), ["Accion"] = accion.ToString() });

            if (accion == DemoAvisoAccion.ComprarOnline) AbrirCompraOnline();
            else if (accion == DemoAvisoAccion.ConsultarWhatsApp) AbrirWhatsAppLicencia();
            else if (accion == DemoAvisoAccion.YaTengoClave) AvisarModoPrueba("YaTengoClave");
        }

        private async Task OfrecerEjemplosPruebaAsync()
        {
            // The checks run in order: supported country, explicit confirmation that real products
            // will be written, and no samples already present.
            if (!PaisConEjemplos)
            {
                MostrarMensajePrueba("No hay productos de ejemplo para el país de este negocio.", "Modo prueba");
                return;
            }

            // Anything other than true, including closing the dialog, counts as a no.
            if (CustomMessageBox.ShowQuestion("Esto carga productos de ejemplo de verdad en esta base. ¿Seguís?", "Modo prueba") != true)
            {
                AppLog.Info("DemoPrueba", "EjemplosCancelados", "El dueño no confirmó la carga de ejemplos.", "OK");
                return;
            }

            var db = VerStock.CreateStockDatabaseHelper(_dbHelper);
            // Reads the samples currently loaded for this user; any result blocks a second load
            // until they are deleted from Stock.
            var yaCargados = await DemoEjemplosStore.LeerVigentesAsync(db, App.CurrentUser?.Username);
            if (yaCargados.Count > 0)
            {
                AppLog.Info("DemoPrueba", "EjemplosYaCargados", "Ya hay productos de ejemplo cargados; no se cargan otros.", "OMITIDO");
                MostrarMensajePrueba("Ya hay productos de ejemplo cargados. Borralos desde Stock («Borrar ejemplos») antes de volver a cargarlos.", "Modo prueba");
                return;
            }

            // From here it uses the same offer and loading path as a real new install.
            await MostrarOfertaEjemplosAsync(db);
        }

        private void AvisarModoPrueba(string accion)
        {
            AppLog.Info("DemoPrueba", accion, "En el modo prueba no se pide la licencia: se avisa y no se hace nada más.", "OK");
            MostrarMensajePrueba("Modo prueba: acá se pediría tu licencia.", "Modo prueba");
        }

        private void MostrarMensajePrueba(string texto, string titulo)
        {
            // Uses the MensajePrueba hook when one is set, otherwise a standard info box.
            if (MensajePrueba != null) MensajePrueba(texto, titulo);
            else CustomMessageBox.ShowInfo(texto, titulo);
        }

        private void SalirDelModoPrueba()
        {
            // The flag must be cleared first, because ActualizarBarraDemo returns right away while
            // it is set.
            _demoPruebaActiva = false;
            // Con la demo real volvés a las reglas de siempre; sin demo no hay barra que mostrar.
            if (_demoApp != null) ActualizarBarraDemo(conAvisos: false);
            else DemoBarra.Visibility = Visibility.Collapsed;
            RestaurarLineaActualizaciones();
        }

        // -------- Guía inicial --------

        // Se ofrece después de las ofertas de primer uso.
        private async Task OfrecerGuiaInicialSiCorrespondeAsync(bool instalacionNueva)
        {
            try
            {
                // Runs after the window's initial visibility is applied, as the sample offer does.
                await _visibilidadInicialAplicada.Task;

                var usuario = App.CurrentUser;
                // Needs a logged-in user with a positive Id, the guide not already open, and a
                // visible window.
                if (usuario == null || usuario.Id <= 0 || _guiaAbierta || !IsVisible) return;

                // On the first run this stores the user-id threshold. A new install passes 0;
                // otherwise the highest existing Id is used, or the current user's Id if the list
                // is empty. Example: users 1, 2 and 5 give 5, which goes to PrimerUsuarioNuevo.
                if (Settings.Default.GuiaInicialPrimerUsuarioNuevo <= 0)
                {
                    int ultimoUsuario = 0;
                    if (!instalacionNueva)
                    {
                        var usuarios = await _dbHelper.GetAllUsersAsync();
                        ultimoUsuario = usuarios.Count == 0 ? usuario.Id : usuarios.Max(u => u.Id);
                    }
                    Settings.Default.GuiaInicialPrimerUsuarioNuevo = GuiaInicialPolicy.PrimerUsuarioNuevo(instalacionNueva, ultimoUsuario);
                    UserSettingsSaveHelper.TrySave("GuiaInicialUsuarios");

                    // If the home page is showing, its first-steps section is reloaded,
                    // fire-and-forget, after the setting is saved.
                    if (MainContent.Content is Inicio inicio) _ = inicio.CargarPrimerosPasosAsync();
                }

                // The policy decides from the user's Id, the stored threshold and the list of
                // users who have already seen the guide.
                if (!GuiaInicialPolicy.DebeOfrecer(usuario.Id, Settings.Default.GuiaInicialPrimerUsuarioNuevo,
                        Settings.Default.GuiaInicialVistaUsuarios)) return;
                // The awaits above let time pass, so this checks again that the same user object
                // is still logged in, the guide is still closed and the window is still visible.
                if (!ReferenceEquals(App.CurrentUser, usuario) || _guiaAbierta || !IsVisible) return;

                AppLog.Info("GuiaInicial", "Ofrecida", "Se ofrece la guía de primeros pasos.", "OK");
                AbrirGuiaInicial(ofrecida: true);
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("GuiaInicial", "OfrecerFallo", "No se pudo decidir si ofrecer la guía de primeros pasos.", "FALLA",
                    extra: new Dictionary<string, string> { ["Error"] = $"{ex.GetType().Name}: {ex.Message}" });
            }
        }

        internal void AbrirGuiaInicial(bool ofrecida)
        {
            // Opening is ignored when the guide is already open or no one is logged in.
            if (_guiaAbierta || App.CurrentUser == null) return;

            // Any open tip is closed, and the guide events are hooked at most once.
            CerrarConsejo();
            ConectarEventosGuia();

            _guiaAbierta = true;
            _guiaUsuarioId = App.CurrentUser.Id;
            // The steps depend on whether the Stock and Sales buttons are visible, whether the
            // role is Administrador in any letter case, and whether the sidebar is shown.
            _guiaPasos = GuiaInicialPolicy.BuildPasos(
                btnStockBarra.Visibility == Visibility.Visible,
                btnVentasBarra.Visibility == Visibility.Visible,
                string.Equals(App.CurrentUser.Role, "Administrador", StringComparison.OrdinalIgnoreCase),
                _sidebarVisible);

            // En la guía no debe quedar el panel de la cuenta abierto.
            CerrarPanelCuenta();

            // An index of -1 marks the entry screen; GuiaPrimario and GuiaSecundario read it to
            // start or turn down the tour.
            if (ofrecida)
            {
                // Primero se muestra la entrada; el recorrido empieza cuando el usuario la acepta.
                _guiaIndice = -1;
                GuiaInicial.MostrarEntrada();
            }
            else
            {
                AppLog.Info("GuiaInicial", "Iniciada", "Se abre la guía de primeros pasos desde la ayuda.", "OK");
                _ = IrAPasoGuiaAsync(0);
            }
        }

        /// <summary>
        /// The flag ensures each handler is added only once, so reopening the guide never makes a
        /// button fire twice.
        /// </summary>
        private void ConectarEventosGuia()
        {
            if (_guiaEventosConectados) return;
            _guiaEventosConectados = true;
            GuiaInicial.PrimarioPulsado += (_, _) => GuiaPrimario();
            GuiaInicial.SecundarioPulsado += (_, _) => GuiaSecundario();
            GuiaInicial.SalirPulsado += (_, _) => CerrarGuiaInicial("Salida");
        }

        /// <summary>
        /// An open tip always comes first, and the button just closes it. Otherwise -1 starts the
        /// tour, the last step closes it as completed, and any other step moves forward. Example:
        /// with four steps, index 3 closes the guide.
        /// </summary>
        private void GuiaPrimario()
        {
            if (_consejoAbierto != null)
            {
                CerrarConsejo();
                return;
            }
            if (!_guiaAbierta) return;

            if (_guiaIndice < 0)
            {
                AppLog.Info("GuiaInicial", "Iniciada", "El usuario aceptó la guía de primeros pasos.", "OK");
                _ = IrAPasoGuiaAsync(0);
                return;
            }
            if (_guiaIndice >= _guiaPasos.Count - 1)
            {
                CerrarGuiaInicial("Completada");
            }
            else
            {
                _ = IrAPasoGuiaAsync(_guiaIndice + 1);
            }
        }

        /// <summary>
        /// From the entry screen this turns the tour down; on later steps it goes back one. At step
        /// 0 it does nothing.
        /// </summary>
        private void GuiaSecundario()
        {
            if (_consejoAbierto != null)
            {
                CerrarConsejo();
                return;
            }
            if (!_guiaAbierta) return;

            if (_guiaIndice < 0)
            {
                CerrarGuiaInicial("Rechazada");
            }
            else if (_guiaIndice > 0)
            {
                _ = IrAPasoGuiaAsync(_guiaIndice - 1);
            }
        }

        private async Task IrAPasoGuiaAsync(int indice)
        {
            // Calls with the guide closed or an index out of range are ignored.
            if (!_guiaAbierta || indice < 0 || indice >= _guiaPasos.Count) return;

            // Nuevo intento: invalida a cualquier recorrido anterior.
            var revision = ++_guiaRevision;
            // The index is set before any await, so button presses during the wait act on the new
            // step.
            _guiaIndice = indice;
            var paso = _guiaPasos[indice];
            AppLog.Info("GuiaInicial", "Paso", $"Paso {indice + 1} de {_guiaPasos.Count}: {paso.Destino}.", "OK");

            FrameworkElement objetivo;
            // The Help step points at the sidebar profile button or the Help menu right away,
            // without waiting for a section to load.
            if (paso.Destino == GuiaPasoDestino.Ayuda)
            {
                objetivo = _sidebarVisible ? SidebarProfileButton : (FrameworkElement)mnuAyuda;
            }
            else
            {
                // Shows the opening state while waiting for the target element of the step's
                // section.
                GuiaInicial.MostrarAbriendo(paso, indice, _guiaPasos.Count);
                objetivo = await EsperarObjetivoGuiaAsync(paso.Destino, revision);
                // If another step started or the guide closed during the wait, this result is
                // dropped. Example: two quick presses start revisions 1 and 2; when 1 finishes, 1
                // does not equal 2 and it returns.
                if (revision != _guiaRevision || !_guiaAbierta) return;

                // Si el objetivo no aparece, se marca el botón de navegación de la sección.
                if (objetivo == null) objetivo = BotonNavegacionGuia(paso.Destino);
            }

            // Shows the step highlighting the target that was found, or the navigation-button
            // fallback.
            GuiaInicial.MostrarPaso(paso, indice, _guiaPasos.Count, objetivo);
        }
    }
}
