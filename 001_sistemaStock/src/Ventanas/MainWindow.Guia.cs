/*
 * This part of the main window runs the first-steps guided tour and the one-time section tips. It
 * also opens the Notes and Reports views from other screens and builds the notification center.
 * The tour navigates through the sidebar handlers and polls until a target control in the shown
 * view is visible. `_guiaRevision`, which `CerrarGuiaInicial` increments, makes any pending wait
 * give up. Tips are driven by changes to `MainContent.Content` and recorded as seen in user
 * settings when closed. `InitializeNotificationCenter` builds the providers and timers,
 * `ConfigureNotificationsAsync` picks which providers are active from the user's permissions and
 * starts or stops the timers, and `DisposeNotificationCenter` detaches the timers and the static
 * event handler.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using sistemaStock.Services.Notifications;

namespace sistemaStock.Ventanas
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Navigates to the destination, then checks every 150 ms for a target that is loaded,
        /// visible and laid out, giving up after GuiaEsperaMaxima. It returns null when the guide
        /// was closed or restarted while waiting, or on timeout, and only the timeout is logged.
        /// </summary>
        private async Task<FrameworkElement?> EsperarObjetivoGuiaAsync(GuiaPasoDestino destino, int revision)
        {
            NavegarGuia(destino);
            DateTime inicio = DateTime.UtcNow;
            bool reintentado = false;
            while (DateTime.UtcNow - inicio < GuiaEsperaMaxima)
            {
                // The delay comes first so the navigation started above can render before the
                // first check.
                await Task.Delay(150);
                // Closing the guide increments _guiaRevision, so a wait started before a close or
                // restart sees a mismatch and stops without touching the UI.
                if (revision != _guiaRevision || !_guiaAbierta)
                {
                    return null;
                }
                FrameworkElement? objetivo = ObjetivoGuia(destino);
                // An element that exists but has not been laid out has zero ActualWidth or
                // ActualHeight and would give an empty highlight.
                if (objetivo != null && objetivo.IsLoaded && objetivo.IsVisible
                    && objetivo.ActualWidth > 0.0 && objetivo.ActualHeight > 0.0)
                {
                    return objetivo;
                }
                // The navigation is repeated once, and only when no target element was found at
                // all (not merely hidden) after GuiaReintentoNavegacion has elapsed.
                if (!reintentado && objetivo == null && DateTime.UtcNow - inicio > GuiaReintentoNavegacion)
                {
                    reintentado = true;
                    NavegarGuia(destino);
                }
            }
            Helpers.AppLog.Advertencia("GuiaInicial", "ObjetivoNoVisible", $"La guía no encontró el control de {destino}; se señala el botón del menú.", "PARCIAL");
            return null;
        }

        /// <summary>
        /// This simulates the sidebar click only when the requested view type is not already shown,
        /// so a section already on screen is not navigated to again. Other destination values do
        /// nothing.
        /// </summary>
        private void NavegarGuia(GuiaPasoDestino destino)
        {
            RoutedEventArgs routed = new RoutedEventArgs();
            switch (destino)
            {
                case GuiaPasoDestino.Inicio:
                    if (!(MainContent.Content is Inicio))
                    {
                        IrAInicio_Click(btnInicioBarra, routed);
                    }
                    break;
                case GuiaPasoDestino.Stock:
                    if (!(MainContent.Content is VerStock))
                    {
                        VerStock_Click(btnStockBarra, routed);
                    }
                    break;
                case GuiaPasoDestino.Ventas:
                    if (!(MainContent.Content is Ventas))
                    {
                        Ventas_Click(btnVentasBarra, routed);
                    }
                    break;
            }
        }

        /// <summary>
        /// Looks up a named control in the current content. The result is null when the content is
        /// another view type, the name is not found, or the found object is not a FrameworkElement.
        /// </summary>
        private FrameworkElement? ObjetivoGuia(GuiaPasoDestino destino)
        {
            object content = MainContent.Content;
            return destino switch
            {
                GuiaPasoDestino.Stock => (content as VerStock)?.FindName("btnNuevo") as FrameworkElement,
                GuiaPasoDestino.Ventas => (content as Ventas)?.FindName("btnIngresoMultiple") as FrameworkElement,
                GuiaPasoDestino.Inicio => (content as Inicio)?.FindName("KpiStrip") as FrameworkElement,
                _ => null,
            };
        }

        /// <summary>
        /// Any destination other than Stock or Ventas falls back to the Inicio bar button. With the
        /// sidebar visible, ResolveSidebarButton may map the bar button to another element, and a
        /// null result keeps the bar button.
        /// </summary>
        private FrameworkElement? BotonNavegacionGuia(GuiaPasoDestino destino)
        {
            Button fallback = destino switch
            {
                GuiaPasoDestino.Stock => btnStockBarra,
                GuiaPasoDestino.Ventas => btnVentasBarra,
                _ => btnInicioBarra,
            };
            return !_sidebarVisible ? fallback : ResolveSidebarButton(fallback) ?? fallback;
        }

        private void CerrarGuiaInicial(string motivo)
        {
            // Any open tip is dismissed even when the guide is not open, so this also works as a
            // tip-closing call.
            CerrarConsejo();
            if (!_guiaAbierta)
            {
                // A second close returns here, so the log entry and the seen mark are written once
                // per opening.
                return;
            }
            _guiaAbierta = false;
            // Incrementing the revision makes pending EsperarObjetivoGuiaAsync loops return null.
            _guiaRevision++;
            // An in-range index means a step was on screen; for example index 1 of 3 steps logs
            // "en el paso 2 de 3" followed by that step's destination. A value of -1 means the
            // welcome screen was showing.
            string posicion = _guiaIndice >= 0 && _guiaIndice < _guiaPasos.Count
                ? $"en el paso {_guiaIndice + 1} de {_guiaPasos.Count} ({_guiaPasos[_guiaIndice].Destino})"
                : "en la bienvenida";
            Helpers.AppLog.Info("GuiaInicial", motivo, $"La guía de primeros pasos terminó: {motivo} {posicion}.", "OK");
            // The reset happens after the log because the position text above reads _guiaIndice.
            _guiaIndice = -1;
            GuiaInicial.Ocultar();
            // The guide is marked as seen for the user stored in _guiaUsuarioId, not necessarily
            // App.CurrentUser.
            MarcarGuiaVista(_guiaUsuarioId);
            Focus();
        }

        /// <summary>
        /// Non-positive user IDs are ignored. Settings are written and saved only when MarcarVisto
        /// returns a string that differs ordinally from the stored one, so an already-recorded user
        /// causes no save.
        /// </summary>
        private static void MarcarGuiaVista(int usuarioId)
        {
            if (usuarioId <= 0) return;
            string actualizado = GuiaInicialPolicy.MarcarVisto(Settings.Default.GuiaInicialVistaUsuarios, usuarioId);
            if (string.Equals(actualizado, Settings.Default.GuiaInicialVistaUsuarios, StringComparison.Ordinal)) return;
            Settings.Default.GuiaInicialVistaUsuarios = actualizado;
            Helpers.UserSettingsSaveHelper.TrySave("GuiaInicialVista");
        }

        private void AyudaYSoporte_Click(object sender, RoutedEventArgs e)
        {
            Helpers.AppLog.Info("Ayuda", "AyudaYSoporte", "Se abre Ayuda y soporte desde el menú.");
            AbrirAyudaYSoporte();
        }

        private void AbrirAyudaYSoporte()
        {
            // The help window is modal; only after it closes is VerRecorridoSolicitado read to
            // decide whether to reopen the tour.
            InicioAyudaWindow ayuda = new InicioAyudaWindow
            {
                Owner = this
            };
            ayuda.ShowDialog();
            if (ayuda.VerRecorridoSolicitado)
            {
                AbrirGuiaInicial(false);
            }
        }

        /// <summary>
        /// Producto opens Stock and Venta opens Ventas through their click handlers. Ticket starts
        /// opening settings at DatosNoFiscales without awaiting, and other values do nothing.
        /// </summary>
        internal void IrDesdePrimerosPasos(PrimerPasoTipo tipo)
        {
            RoutedEventArgs routed = new RoutedEventArgs();

            switch (tipo)
            {
                case PrimerPasoTipo.Producto:
                    VerStock_Click(btnStockBarra, routed);
                    break;

                case PrimerPasoTipo.Venta:
                    Ventas_Click(btnVentasBarra, routed);
                    break;

                case PrimerPasoTipo.Ticket:
                    _ = AbrirAjustesEnAsync(Helpers.AjustesDestino.DatosNoFiscales);
                    break;
            }
        }

        private void InicializarConsejosDeSeccion()
        {
            // The flag keeps the handlers from being attached twice, which would run each content
            // change handler twice.
            if (_consejosConectados)
            {
                return;
            }
            _consejosConectados = true;
            ConectarEventosGuia();
            // The descriptor lets code outside the ContentControl observe its Content property.
            // The handler stays attached for the life of MainContent.
            DependencyPropertyDescriptor
                .FromProperty(ContentControl.ContentProperty, typeof(ContentControl))
                .AddValueChanged(MainContent, (sender, e) =>
                {
                    // While the guide is open, the guide drives navigation itself, so tips are
                    // neither closed nor offered.
                    if (_guiaAbierta)
                    {
                        return;
                    }
                    // Leaving a section first dismisses its tip and marks it seen through
                    // CerrarConsejo; only then is the new view considered.
                    CerrarConsejo();
                    if (MainContent.Content is FrameworkElement)
                    {
                        Guia_ContenidoMostrado(this, EventArgs.Empty);
                    }
                });
        }

        /// <summary>
        /// Shows a section's tip once per policy. It needs a logged-in user, the guide closed, no
        /// tip already open, and DebeMostrarConsejo agreeing. Exceptions are logged as warnings and
        /// not rethrown.
        /// </summary>
        private async Task MostrarConsejoSiCorrespondeAsync(GuiaSeccion seccion, FrameworkElement vista)
        {
            try
            {
                User? usuario = App.CurrentUser;
                if (usuario == null || _guiaAbierta || _consejoAbierto != null
                    || !GuiaInicialPolicy.DebeMostrarConsejo(
                        usuario.Id, Settings.Default.GuiaInicialPrimerUsuarioNuevo,
                        Settings.Default.GuiaInicialConsejosVistos, seccion))
                {
                    return;
                }
                // Se espera a que la vista se vea antes de señalar un control.
                DateTime espera = DateTime.UtcNow;
                // The loop ends at the timeout even if the view never appears; the recheck below
                // then returns.
                while ((!vista.IsLoaded || !vista.IsVisible) && DateTime.UtcNow - espera < GuiaEsperaMaxima)
                {
                    await Task.Delay(150);
                }
                // An extra 300 ms lets the view finish settling before a control is measured for
                // the tip.
                await Task.Delay(300);
                // Everything is checked again after the waits. The user may have navigated away,
                // opened the guide, opened another tip, or logged in as a different user object in
                // the meantime.
                if (!ReferenceEquals(MainContent.Content, vista) || !vista.IsVisible || _guiaAbierta
                    || _consejoAbierto != null || !ReferenceEquals(App.CurrentUser, usuario))
                {
                    return;
                }
                // Precios points at TxtEan and Notas at BtnCrearNota; any other section shows the
                // tip without a target.
                FrameworkElement? objetivo = seccion switch
                {
                    GuiaSeccion.Precios => vista.FindName("TxtEan") as FrameworkElement,
                    GuiaSeccion.Notas => vista.FindName("BtnCrearNota") as FrameworkElement,
                    _ => null
                };
                // A hidden target is treated as absent so the tip is not anchored to a control
                // that cannot be seen.
                if (objetivo != null && !objetivo.IsVisible)
                {
                    objetivo = null;
                }
                // The example variant of the text is used only for Notas, and only when its button
                // was found and visible.
                bool conEjemplo = seccion == GuiaSeccion.Notas && objetivo != null;
                // Section and user are recorded before showing, so CerrarConsejo later marks the
                // tip for the user who saw it, even if App.CurrentUser changes.
                _consejoAbierto = seccion;
                _consejoUsuarioId = usuario.Id;
                GuiaInicial.MostrarConsejo(GuiaInicialPolicy.Consejo(seccion, conEjemplo), objetivo);
                Helpers.AppLog.Info("GuiaInicial", "Consejo", $"Se muestra el aviso de {seccion}.", "OK");
            }
            catch (Exception ex)
            {
                Helpers.AppLog.Advertencia("GuiaInicial", "ConsejoFallo", $"No se pudo mostrar el aviso de {seccion}.", "FALLA", null, null, null, null, new Dictionary<string, string> { ["Error"] = ex.GetType().Name + ": " + ex.Message });
            }
        }

        private void CerrarConsejo()
        {
            // Returns with no effect when no tip is open; otherwise the field is cleared before
            // hiding so a re-entrant close does nothing.
            if (_consejoAbierto is not { } seccion)
            {
                return;
            }
            _consejoAbierto = null;
            // The tips share the GuiaInicial overlay with the tour, so hiding it here also hides
            // whatever the overlay shows.
            GuiaInicial.Ocultar();
            Settings.Default.GuiaInicialConsejosVistos = GuiaInicialPolicy.MarcarConsejo(
                Settings.Default.GuiaInicialConsejosVistos, _consejoUsuarioId, seccion);
            Helpers.UserSettingsSaveHelper.TrySave("GuiaInicialConsejo");
        }

        /// <summary>
        /// The "Notas" permission is checked first and a denial only shows a message. A null sale
        /// opens Notes without starting the new-note wizard.
        /// </summary>
        public async Task MostrarNotasDesdeHistorialAsync(Informes.VentaHistorialItem? venta = null)
        {
            if (!await _permissionService.HasPermissionAsync("Notas"))
            {
                CustomMessageBox.Show(
                    "No tenés permiso para acceder a esta sección.",
                    "Acceso Denegado",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // When the caller is off the UI thread, the view change is queued to the dispatcher
            // and awaited.
            if (!Dispatcher.CheckAccess())
            {
                await Dispatcher.InvokeAsync(() => MostrarNotasDesdeHistorialInterno(venta));
                return;
            }

            MostrarNotasDesdeHistorialInterno(venta);
        }

        public async Task MostrarNotasAsociadasAVentaAsync(VentaNotasFiltro filtro)
        {
            // A null filter throws, unlike MostrarRemitosAsociadosAVentaAsync, which returns false
            // for bad input.
            if (filtro == null)
            {
                throw new ArgumentNullException(nameof(filtro));
            }

            if (!await _permissionService.HasPermissionAsync("Notas"))
            {
                CustomMessageBox.Show(
                    "No tenés permiso para acceder a esta sección.",
                    "Acceso Denegado",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            if (!Dispatcher.CheckAccess())
            {
                await Dispatcher.InvokeAsync(() => MostrarNotasAsociadasAVentaInterno(filtro));
                return;
            }

            MostrarNotasAsociadasAVentaInterno(filtro);
        }

        public async Task<bool> MostrarRemitosAsociadosAVentaAsync(VentaRemitosFiltro filtro)
        {
            // The result is false for a null filter, a non-positive VentaId, a missing permission,
            // or a false result from the Reports view.
            if (filtro == null || filtro.VentaId <= 0)
            {
                return false;
            }

            if (!await _permissionService.HasPermissionAsync("Informes.VerRemitos")
                || !await _permissionService.HasPermissionAsync("Informes.Historial"))
            {
                CustomMessageBox.Show(
                    "No tenés permiso para consultar los remitos asociados.",
                    "Acceso Denegado",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
            }

            if (!Dispatcher.CheckAccess())
            {
                // Off the UI thread, the whole method runs again on the dispatcher, permission
                // checks included. InvokeAsync yields a task of a task, so the double await
                // unwraps the bool.
                return await await Dispatcher.InvokeAsync(() => MostrarRemitosAsociadosAVentaAsync(filtro));
            }

            Informes? informesControl = null;
            // The existing Informes view is reused when shown; otherwise a new one becomes the
            // content. The sidebar highlight moves to Informes either way.
            await Dispatcher.InvokeAsync(() =>
            {
                HighlightButton(btnInformesBarra);
                if (MainContent.Content is Informes existente)
                {
                    informesControl = existente;
                }
                else
                {
                    informesControl = new Informes();
                    MainContent.Content = informesControl;
                }
            });

            // The lambda always assigns informesControl, so the null check only satisfies the
            // nullable declaration.
            return informesControl is not null
                && await informesControl.MostrarRemitosAsociadosAsync(filtro);
        }

        public async Task MostrarHistorialVentaAsync(long ventaId, string? numeroInterno = null, bool abrirDetalle = true)
        {
            // Non-positive IDs return silently, before any permission check or message.
            if (ventaId <= 0)
            {
                return;
            }

            if (!await _permissionService.HasPermissionAsync("Informes.Historial"))
            {
                CustomMessageBox.Show(
                    "No tenés permiso para acceder al historial de ventas.",
                    "Acceso Denegado",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            Informes? informesControl = null;
            // Same reuse-or-create step as the other Informes entry points; the sale is then
            // located by ID, with numeroInterno and abrirDetalle passed through.
            await Dispatcher.InvokeAsync(() =>
            {
                HighlightButton(btnInformesBarra);

                if (MainContent.Content is Informes existente)
                {
                    informesControl = existente;
                    return;
                }

                informesControl = new Informes();
                MainContent.Content = informesControl;
            });

            if (informesControl is not null)
            {
                await informesControl.MostrarVentaDesdeCodigoAsync(ventaId, numeroInterno, abrirDetalle);
            }
        }

        /// <summary>
        /// Abre el historial de comprobantes filtrado a los que tuvieron un problema con la AFIP.
        /// </summary>
        public async Task MostrarComprobantesConProblemaFiscalAsync()
        {
            // Same permission and reuse-or-create pattern as MostrarHistorialVentaAsync, ending in
            // the Reports view's AFIP-problem filter.
            if (!await _permissionService.HasPermissionAsync("Informes.Historial"))
            {
                CustomMessageBox.Show(
                    "No tenés permiso para acceder al historial de ventas.",
                    "Acceso Denegado",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            Informes? informesControl = null;
            await Dispatcher.InvokeAsync(() =>
            {
                HighlightButton(btnInformesBarra);

                if (MainContent.Content is Informes existente)
                {
                    informesControl = existente;
                    return;
                }

                informesControl = new Informes();
                MainContent.Content = informesControl;
            });

            if (informesControl is not null)
            {
                await informesControl.OpenHistorialConProblemasAfipAsync();
            }
        }

        /// <summary>
        /// A new NotasControl always replaces the current content. The new-note wizard opens
        /// immediately if the control is already loaded, otherwise on its Loaded event, and only
        /// when a prefilter could be built.
        /// </summary>
        private void MostrarNotasDesdeHistorialInterno(Informes.VentaHistorialItem? venta)
        {
            // The origin scope stays active until the method ends, so the Stamp call inside
            // CrearPrefiltroDesdeVenta runs while it applies.
            using var origin = Helpers.DocumentOriginScope.Use(venta);
            HighlightButton(btnNotasBarra);

            NotasControl notasControl = new NotasControl();
            MainContent.Content = notasControl;

            if (venta == null)
            {
                return;
            }

            SeleccionarFacturaNotaPrefiltro? prefiltro = CrearPrefiltroDesdeVenta(venta);
            if (prefiltro == null)
            {
                return;
            }

            if (notasControl.IsLoaded)
            {
                _ = notasControl.AbrirAsistenteNuevaNotaDesdeHistorialAsync(prefiltro);
                return;
            }

            // The wizard task is discarded, so its result and exceptions are not observed here.
            notasControl.Loaded += (_, _) => _ = notasControl.AbrirAsistenteNuevaNotaDesdeHistorialAsync(prefiltro);
        }

        private void MostrarNotasAsociadasAVentaInterno(VentaNotasFiltro filtro)
        {
            HighlightButton(btnNotasBarra);

            // Same load-or-wait pattern as the history entry point, but it shows the notes linked
            // to the filter instead of opening the wizard.
            NotasControl notasControl = new NotasControl();
            MainContent.Content = notasControl;

            if (notasControl.IsLoaded)
            {
                _ = notasControl.MostrarNotasAsociadasAsync(filtro);
                return;
            }

            notasControl.Loaded += (_, _) => _ = notasControl.MostrarNotasAsociadasAsync(filtro);
        }

        /// <summary>
        /// A null sale gives null. A blank fiscal number is stored as null rather than as an empty
        /// string, and the prefilter is stamped with the active document origin.
        /// </summary>
        private static SeleccionarFacturaNotaPrefiltro? CrearPrefiltroDesdeVenta(Informes.VentaHistorialItem? venta)
        {
            if (venta == null)
            {
                return null;
            }

            DateTime? fechaReferencia = ObtenerFechaDesdeVenta(venta);

            SeleccionarFacturaNotaPrefiltro prefiltro = new()
            {
                VentaIdObjetivo = venta.VentaId,
                NumeroInterno = venta.NumeroInterno,
                NumeroComprobante = string.IsNullOrWhiteSpace(venta.NumeroFiscal) ? null : venta.NumeroFiscal,
                FechaReferencia = fechaReferencia,
                Cliente = venta.RazonSocialReceptor,
                EsFiscal = venta.EsComprobanteFiscal
            };

            Helpers.DocumentOriginScope.Stamp(prefiltro);
            return prefiltro;
        }

        /// <summary>
        /// FechaOrden wins when present. Otherwise FechaHora is parsed first with the invariant
        /// culture, then with the current culture, both treating zone-less text as local time. A
        /// string the invariant rules reject, such as a day-first format, can still succeed on the
        /// second try. Blank or unparseable text gives null.
        /// </summary>
        private static DateTime? ObtenerFechaDesdeVenta(Informes.VentaHistorialItem venta)
        {
            if (venta.FechaOrden.HasValue)
            {
                return venta.FechaOrden.Value;
            }

            if (!string.IsNullOrWhiteSpace(venta.FechaHora)
                && DateTime.TryParse(
                    venta.FechaHora,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeLocal,
                    out DateTime fechaParsed))
            {
                return fechaParsed;
            }

            if (!string.IsNullOrWhiteSpace(venta.FechaHora)
                && DateTime.TryParse(
                    venta.FechaHora,
                    CultureInfo.CurrentCulture,
                    DateTimeStyles.AssumeLocal,
                    out DateTime fechaCulture))
            {
                return fechaCulture;
            }

            return null;
        }

        internal NotificationCenter? CentroDeAvisos => _notificationCenter;

        internal void ActualizarAvisosUi()
        {
            UpdateNotificationCenterUi();
        }

        /// <summary>
        /// The threshold is normalized once and read through Volatile.Read on each fetch, so later
        /// writes to _lowStockProviderThreshold reach the provider without rebuilding it. Low-stock
        /// snapshots are sorted by smallest quantity. The shared-barcode read goes through the
        /// cloud-offline fallback helper. Seen keys persist as JSON through the read and write
        /// callbacks below. Both timers run at background priority.
        /// </summary>
        private void InitializeNotificationCenter()
        {
            _lowStockProviderThreshold = NormalizeLowStockThreshold(Settings.Default.UmbralBajoStock);
            _lowStockProvider = new LowStockNotificationProvider(
                () => Volatile.Read(ref _lowStockProviderThreshold),
                (threshold, ct) => _lowStockSnapshotService.GetSnapshotAsync(
                    threshold,
                    ct,
                    LowStockSortOrder.MenorCantidad));
            var arcaReader = new ArcaPendientesAvisoReader(_dbHelper);
            _arcaProvider = new ArcaNotificationProvider(
                token => arcaReader.ReadAsync(token),
                null,
                Helpers.AfipCredencialesLocales.EstanConfiguradas);
            _cierresProvider = new CierresDiferenciaNotificationProvider(
                new CajaDifferenceSettings(_dbHelper),
                GetNotificationSucursalScope,
                CanSeeAmountsInNotificationsAsync,
                null);
            _sharedBarcodeProvider = new SharedBarcodeNotificationProvider(
                async ct => await Helpers.CloudOfflineUiFallbackHelper.ExecuteReadAsync(
                    _dbHelper,
                    (db, token) => db.GetSharedBarcodeRowsAsync(token),
                    "SharedBarcodeNotification.Read",
                    ct).ConfigureAwait(false));
            _notificationCenter = new NotificationCenter(
                new JsonNotificationSeenStore(ReadNotificationSeenSetting, WriteNotificationSeenSetting));
            _otherNotificationsTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = OtherNotificationsPeriod
            };
            _otherNotificationsTimer.Tick += OtherNotificationsTimer_Tick;
            _otherNotificationsDebounceTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = OtherNotificationsDebounce
            };
            _otherNotificationsDebounceTimer.Tick += OtherNotificationsDebounceTimer_Tick;
            // The static event holds a reference to this window until DisposeNotificationCenter
            // removes the handler.
            ControlCajaWindow.SesionCerrada += ControlCajaWindow_SesionCerrada;
        }

        /// <summary>
        /// This reverses InitializeNotificationCenter: it unsubscribes the static event, stops both
        /// timers and detaches their Tick handlers.
        /// </summary>
        private void DisposeNotificationCenter()
        {
            ControlCajaWindow.SesionCerrada -= ControlCajaWindow_SesionCerrada;
            _otherNotificationsTimer.Stop();
            _otherNotificationsTimer.Tick -= OtherNotificationsTimer_Tick;
            _otherNotificationsDebounceTimer.Stop();
            _otherNotificationsDebounceTimer.Tick -= OtherNotificationsDebounceTimer_Tick;
        }

        /// <summary>
        /// Null means notifications are not limited to a branch; otherwise the current branch ID is
        /// the scope.
        /// </summary>
        private static int? GetNotificationSucursalScope()
        {
            if (!Helpers.SucursalContextHelper.ShouldScopeOperationalDataBySucursal())
            {
                return null;
            }

            return Helpers.SucursalContextHelper.GetCurrentSucursalId();
        }

        private async Task<bool> CanSeeAmountsInNotificationsAsync(CancellationToken cancellationToken)
        {
            return await _permissionService.HasPermissionAsync("Inicio.VerImportes");
        }

        /// <summary>
        /// The four section IDs map to their own settings keys, and an unknown ID reads as null.
        /// </summary>
        private static string? ReadNotificationSeenSetting(string sectionId)
        {
            return sectionId switch
            {
                "bajo-stock" => Settings.Default.LowStockNotificationLastSeenKeysJson,
                "arca" => Settings.Default.ArcaNotificationLastSeenKeysJson,
                "cierres-diferencia" => Settings.Default.CierresNotificationLastSeenKeysJson,
                "mismo-codigo" => Settings.Default.SharedBarcodeNotificationLastSeenKeysJson,
                _ => null,
            };
        }

        /// <summary>
        /// Unknown section IDs return before saving, so only the four known keys ever trigger a
        /// settings save.
        /// </summary>
        private static void WriteNotificationSeenSetting(string sectionId, string json)
        {
            switch (sectionId)
            {
                case "bajo-stock":
                    Settings.Default.LowStockNotificationLastSeenKeysJson = json;
                    break;
                case "arca":
                    Settings.Default.ArcaNotificationLastSeenKeysJson = json;
                    break;
                case "cierres-diferencia":
                    Settings.Default.CierresNotificationLastSeenKeysJson = json;
                    break;
                case "mismo-codigo":
                    Settings.Default.SharedBarcodeNotificationLastSeenKeysJson = json;
                    break;
                default:
                    return;
            }

            Helpers.UserSettingsSaveHelper.TrySaveFromCaller(true);
        }

        private async Task ConfigureNotificationsAsync(bool hasInformes, bool hasBajoStock)
        {
            // Historial and Caja are only queried when hasInformes is true; otherwise they are
            // false without a permission call.
            bool hasHistorial = hasInformes
                && await _permissionService.HasPermissionAsync("Informes.Historial");
            bool hasCaja = hasInformes
                && await _permissionService.HasPermissionAsync("Informes.Caja");
            bool hasStock = await _permissionService.HasPermissionAsync("Stock");
            // Each provider is added only when its NotificationAudience check passes for the
            // current role, region and permissions.
            var providers = new List<INotificationProvider>(4);

            if (NotificationAudience.ArcaAvailable(
                BusinessRegion.FiscalEnabled,
                hasInformes,
                hasHistorial))
                providers.Add(_arcaProvider);
            if (NotificationAudience.CierresAvailable(App.CurrentUser?.Role, hasInformes, hasCaja))
                providers.Add(_cierresProvider);
            if (NotificationAudience.SharedBarcodeAvailable(App.CurrentUser?.Role, hasStock))
                providers.Add(_sharedBarcodeProvider);

            bool hasLowStock = NotificationAudience.LowStockAvailable(hasBajoStock);
            if (hasLowStock)
                providers.Add(_lowStockProvider);

            _notificationCenter.SetProviders(providers);
            // Section IDs other than low stock are what the periodic "other notifications" timer
            // refreshes.
            _otherNotificationSectionIds = providers
                .Where(p => p != _lowStockProvider)
                .Select(p => p.SectionId)
                .ToList();
            // The bell is shown if at least one provider applies, even when low stock is disabled.
            _notificationBellAvailable = providers.Count > 0;
            _lowStockNotificationsEnabled = hasLowStock;
            gridLowStockNotifications.Visibility = _notificationBellAvailable
                ? Visibility.Visible
                : Visibility.Collapsed;

            // With no providers, the popup closes, all five timers stop, pending low-stock flags
            // clear and the low-stock UI is emptied before returning.
            if (!_notificationBellAvailable)
            {
                popupLowStockNotifications.IsOpen = false;
                _lowStockNotificationTimer.Stop();
                _lowStockThresholdDebounceTimer.Stop();
                _lowStockDeferredRefreshTimer.Stop();
                _otherNotificationsTimer.Stop();
                _otherNotificationsDebounceTimer.Stop();
                _lowStockRefreshPending = false;
                _lowStockRefreshPendingFromUser = false;
                UpdateLowStockNotificationUi(null, null, false);
                return;
            }

            // Low stock gets its own timers and a deferred first refresh; when it is not allowed,
            // only the low-stock state is stopped and cleared.
            if (hasLowStock)
            {
                SyncLowStockNotificationControlsFromSettings();
                RestartLowStockNotificationTimer();
                ScheduleDeferredLowStockRefresh();
            }
            else
            {
                _lowStockNotificationTimer.Stop();
                _lowStockThresholdDebounceTimer.Stop();
                _lowStockDeferredRefreshTimer.Stop();
                _lowStockRefreshPending = false;
                _lowStockRefreshPendingFromUser = false;
                UpdateLowStockNotificationUi(null, null, false);
            }

            // The other-sections timer runs only while at least one non-low-stock provider is
            // active, and starting it also requests an immediate refresh.
            if (_otherNotificationSectionIds.Count > 0)
            {
                _otherNotificationsTimer.Start();
                RequestNotificationRefresh();
            }
            else
            {
                _otherNotificationsTimer.Stop();
                _otherNotificationsDebounceTimer.Stop();
            }

            // The bell UI is refreshed last so it reflects the provider set and timers chosen
            // above.
            UpdateNotificationCenterUi();
        }
    }
}
