/*
 * Drives the main window's own chrome and startup. This covers the sidebar account popup and how
 * it is dismissed, the Loaded sequence, the caption buttons, theme and navigation-layout
 * switching, several Help and Configuration menu handlers, and the logging and gating around
 * navigation clicks. On load the saved theme is applied first and the window is fitted to the work
 * area. Two background dispatcher jobs then run: one warms user permissions, sets initial tab
 * visibility, reviews printer queues and then starts update checks; the other runs onboarding and
 * release notes. Theme changes go through CambiarYActualizarEstilo, which reloads the palette and
 * then reapplies caption, navigation and menu styles so controls that already exist match it.
 * Navigation helpers wrap _navigationGate and a time-limited permission check, and log clicks that
 * are ignored or that force an earlier navigation's lock to be released.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;
using System.Globalization;
using Microsoft.Extensions.DependencyInjection;
using System.Windows.Media;
using System.Linq;
using System.Threading.Tasks;
using sistemaStock.Helpers;
using sistemaStock.Services;
using sistemaStock.Models;
using Microsoft.Win32;
using System.Windows.Input;
using MaterialDesignThemes.Wpf;

namespace sistemaStock.Ventanas
{
    public partial class MainWindow : Window
    {
        // --- Lógica de Botones ---
        private void SidebarHelpButton_Click(object sender, RoutedEventArgs e)
        {
            // The account popup is closed first so it does not stay open over the help screen that
            // opens next.
            CerrarPanelCuenta();
            AbrirAyudaYSoporte();
        }

        /// <summary>Despliega o recoge el panel de cuenta.</summary>
        private void SidebarProfileButton_Click(object sender, RoutedEventArgs e)
        {
            // Acts as a toggle: clicking the profile button while the popup is open closes it
            // instead of reopening it.
            if (SidebarAccountPopup.IsOpen)
            {
                CerrarPanelCuenta();
                return;
            }

            SidebarAccountPopup.IsOpen = true;
            // El foco entra al panel para que Escape/Tab naveguen por él sin capturar el mouse.
            SidebarHelpButton.Focus();
        }

        /// <summary>Cierra el panel al pulsar fuera de él (sin capturar el mouse, para no frenar la app).</summary>
        private void CerrarPanelCuentaAlPulsarFuera(object sender, MouseButtonEventArgs e)
        {
            // There is nothing to dismiss when the popup is already closed, so the walk up the
            // element tree is skipped.
            if (!SidebarAccountPopup.IsOpen) return;

            var origen = e.OriginalSource as DependencyObject;
            // Presses on the profile button are left alone so its Click handler does the toggling;
            // closing here would make that handler see a closed popup and open it again. Presses
            // inside the popup's content are also ignored, so its own buttons keep working.
            if (OrigenDentroDe(origen, SidebarProfileButton) || OrigenDentroDe(origen, SidebarAccountPopup.Child))
                return;

            CerrarPanelCuenta();
        }

        /// <summary>
        /// Walks up from source until it meets container, returning false for a null container or
        /// once the root is passed. Visual and Visual3D nodes climb through the visual tree; other
        /// nodes, such as text elements that VisualTreeHelper cannot handle, climb through the
        /// logical tree. For example, a Run inside a TextBlock reaches the TextBlock through the
        /// logical step and then continues through visual parents.
        /// </summary>
        private static bool OrigenDentroDe(DependencyObject source, DependencyObject container)
        {
            if (container == null) return false;
            while (source != null)
            {
                if (ReferenceEquals(source, container)) return true;
                source = source is System.Windows.Media.Visual || source is System.Windows.Media.Media3D.Visual3D
                    ? System.Windows.Media.VisualTreeHelper.GetParent(source)
                    : LogicalTreeHelper.GetParent(source);
            }
            return false;
        }

        /// <summary>
        /// Shared by the help button, the outside-press handler, the profile toggle and the Escape
        /// handler; it only closes the popup and does not move focus.
        /// </summary>
        internal void CerrarPanelCuenta()
        {
            SidebarAccountPopup.IsOpen = false;
        }

        /// <summary>
        /// Reports true only while the left button is held and the pointer, measured relative to
        /// element, lies within its bounds with the edges included. For a 120×40 element, a point
        /// at (120, 40) counts as over it and (120.5, 10) does not. A null element gives false.
        /// </summary>
        private static bool CursorSobre(FrameworkElement element)
        {
            if (element == null || Mouse.LeftButton != MouseButtonState.Pressed) return false;
            var punto = Mouse.GetPosition(element);
            return punto.X >= 0d && punto.Y >= 0d && punto.X <= element.ActualWidth && punto.Y <= element.ActualHeight;
        }

        /// <summary>
        /// Escape acts only while the popup is open. Focus returns to the profile button so
        /// keyboard users land on the control that opened it, and marking the event handled stops
        /// the key from routing further.
        /// </summary>
        private void SidebarAccountPopup_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape || !SidebarAccountPopup.IsOpen) return;
            CerrarPanelCuenta();
            SidebarProfileButton.Focus();
            e.Handled = true;
        }

        // Método público para aplicar el layout de navegación desde fuera
        public void AplicarLayoutNavegacionPublico()
        {
            // Public entry point so code outside this class can reapply the navigation layout.
            AplicarLayoutNavegacion();
        }

        /// <summary>
        /// Accepts either a sidebar Button or a top-bar MenuItem whose Tag holds its paired sidebar
        /// Button, so both menus highlight the same element. A MenuItem without a Button Tag, or
        /// any other sender, leaves the highlight unchanged.
        /// </summary>
        private void HighlightButton(object sender)
        {
            if (sender is Button clickedButton)
            {
                HighlightButton(clickedButton);
            }
            // Soportar MenuItems de la barra superior: usar el Tag para encontrar el Button real en la sidebar
            else if (sender is MenuItem menuItem && menuItem.Tag is Button pairedButton)
            {
                HighlightButton(pairedButton);
            }
        }
        // --- Lógica para Mostrar Pantallas ---

        // Se ejecuta al cargar el MainWindow

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Aplicar el tema guardado al arrancar
            try
            {
                // The saved theme is applied before anything else so caption icons and styles
                // resolve from the final palette. Any failure here is swallowed and startup
                // continues with whatever theme is active.
                if (Application.Current is App app)
                {
                    string temaGuardado = app.ObtenerTemaGuardado();
                    app.CambiarTema(temaGuardado);
                    // Ya llegamos al tema real: los botones del título se ven correctos
                    // sin el salto de un arranque previo.
                    ActualizarIconosBotonesCaption();
                }
            }
            catch (Exception) { /* Errores al aplicar tema en el arranque ignorados */ }

            AjustarDimensionesAPantalla();
            // Called again outside the try so the caption icons are refreshed even when applying
            // the saved theme failed.
            ActualizarIconosBotonesCaption();
            RefreshMaximizeRestoreButton();

            // Con la sesión restaurada encendemos las pestañas de acuerdo al permiso,
            // una sola vez y en segundo plano.
            _ = Dispatcher.InvokeAsync(async () =>
            {
                // Queued at Background priority so it runs after the window has rendered. Tab
                // visibility depends on the warmed-up permissions, so the two awaits must stay in
                // this order. The print-queue review runs last and may show a Yes/No prompt for
                // each printer.
                try
                {
                    await _permissionService.WarmUpCurrentUserAsync();
                    await AplicarVisibilidadInicialAsync();
                    RevisarColaImpresionAlInicio();
                }
                catch (Exception)
                {
                    // Si la verificación falla, no se bloquea el arranque.
                }
                // Placed after the catch so the completion source is signalled whether or not the
                // warm-up threw, which releases anything awaiting initial visibility. TrySetResult
                // also tolerates the source having been set already.
                _visibilidadInicialAplicada.TrySetResult();
                // Recién con la sesión restaurada se revisan las actualizaciones.
                RefreshPreparedUpdateChip();
                RestartAutomaticUpdateCheckTimer();
                _ = RunAutomaticUpdateCheckAsync(true);
            }, System.Windows.Threading.DispatcherPriority.Background);

            // Actualización de los temas de Ayuda en segundo plano.
            HelpTopics.StartBackgroundRefresh();

            // Inicializar helper de "consejos de sección"
            InicializarConsejosDeSeccion();

            IniciarBarraDemo();
            IniciarAvisoActualizaciones();
            IniciarPruebaDemo();

            // Home is the default screen, so its sidebar button is the one highlighted.
            MostrarInicio(); // Mostrar inicio por defecto
            AplicarLayoutNavegacion();

            // Resaltar el botón de inicio por defecto
            HighlightButton(btnInicioBarra);
            Focus();

            // Uses the snapshot the window already holds when there is one, otherwise the
            // runtime's current snapshot, and passes null when neither exists.
            ApplyCloudOfflineSnapshot(_cloudOfflineSnapshot ?? _cloudOfflineRuntime?.Snapshot);
            UpdateLimitedMode(ShouldApplyConnectionLimitedMode());
            ActualizarBannerConexionLocal();
            ApplyCompatibilityRestrictionsIfNeeded();

            // Onboarding y novedades se muestran cuando la ventana ya terminó de cargar.
            _ = Dispatcher.InvokeAsync(() =>
            {
                // A second Background job runs after the first one is queued. The flag records
                // whether first-run onboarding opened, stays false if rubro setup throws, and is
                // passed on to the examples-and-guide offer.
                bool onboardingAbierto = false;
                try
                {
                    onboardingAbierto = ConfigurarRubrosPrimerArranque();
                }
                catch (Exception)
                {
                    // Un error al configurar rubros no debe bloquear el inicio.
                }
                // CheckAndNotifyUpdate can shut the application down when an older build is
                // opened; it runs only after rubro setup has finished.
                CheckAndNotifyUpdate();
                _ = OfrecerEjemplosYGuiaAsync(onboardingAbierto);
            }, System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Revisa la cola de impresión de los destinos configurados al iniciar:
        /// impresoras sin conexión, en error o con trabajos pendientes de antes.
        /// Es informativo (no bloquea el arranque) y nunca borra un trabajo sin que el
        /// operario lo pida explícitamente.
        /// </summary>
        private void RevisarColaImpresionAlInicio()
        {
            // Each configured printer is inspected once. Jobs that
            // ColaImpresionHelper.TrabajosViejos does not class as old are left alone; old ones
            // trigger a Yes/No prompt, and only Yes discards them. Any exception stops the review
            // of the remaining printers and is logged as a warning.
            try
            {
                // Joins the general and barcode printer names, drops blank ones, trims them and
                // removes case-insensitive duplicates. Settings of "Caja " and "caja" yield one
                // entry, so a printer used for both is checked and prompted for only once.
                var destinos = new[] { Settings.Default.PrinterName, Settings.Default.BarcodePrinterName }
                    .Where(nombre => !string.IsNullOrWhiteSpace(nombre))
                    .Select(nombre => nombre.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();

                foreach (var destino in destinos)
                {
                    var resumen = ColaImpresionHelper.Inspeccionar(destino);
                    // A null summary from Inspeccionar skips the printer without logging anything.
                    if (resumen == null) continue;

                    var viejos = ColaImpresionHelper.TrabajosViejos(resumen, DateTime.Now);
                    // Logged for every inspected printer. The status reads PENDIENTES_VIEJOS only
                    // when old jobs exist, MasAntiguo holds the earliest send time among the old
                    // jobs, and Trabajos lists at most the first five jobs.
                    AppLog.Info("Impresion", "ColaAlInicio", "Estado de la cola de impresion al iniciar.",
                        viejos.Count > 0 ? "PENDIENTES_VIEJOS" : "OK", null, null, null, null, new Dictionary<string, string>
                        {
                            ["Impresora"] = resumen.Impresora,
                            ["Pendientes"] = resumen.Pendientes.ToString(CultureInfo.InvariantCulture),
                            ["Viejos"] = viejos.Count.ToString(CultureInfo.InvariantCulture),
                            ["SinConexion"] = resumen.SinConexion ? "SI" : "NO",
                            ["EnError"] = resumen.EnError ? "SI" : "NO",
                            ["MasAntiguo"] = viejos.Count > 0
                                ? viejos.Min(trabajo => trabajo.Enviado).ToString("yyyy-MM-dd HH:mm:ss")
                                : null,
                            ["Trabajos"] = string.Join(" | ", resumen.Trabajos
                                .Take(5)
                                .Select(trabajo => $"{trabajo.Nombre} ({trabajo.Enviado:HH:mm}, {trabajo.Estado})"))
                        });

                    // Atascados desde hace un rato (no los de hace segundos, que por
                    // ahí son de una impresión en curso).
                    if (viejos.Count == 0) continue;
                    if (CustomMessageBox.Show(ColaImpresionHelper.DescribirParaElUsuario(resumen, viejos),
                            "Cola de impresión", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    {
                        continue;
                    }

                    // Evaluated against the time after the user answered, not the time of the
                    // inspection; its result is logged as the discarded count.
                    var descartados = ColaImpresionHelper.DescartarViejos(destino, DateTime.Now);
                    AppLog.Advertencia("Impresion", "ColaDescartada",
                        "Se descartaron trabajos de impresion pendientes de una sesion anterior.", "OK",
                        null, null, null, null, new Dictionary<string, string>
                        {
                            ["Impresora"] = destino,
                            ["Descartados"] = descartados.ToString(CultureInfo.InvariantCulture)
                        });
                }
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("Impresion", "ColaAlInicio", "No se pudo revisar la cola de impresion al iniciar.", "FALLA",
                    null, null, null, null, new Dictionary<string, string> { ["Error"] = ex.Message });
            }
        }

        /// <summary>
        /// Abre el onboarding de configuración de rubros en el primer arranque del usuario.
        /// </summary>
        /// <returns>true si el onboarding se abrió en este arranque; false si no correspondía.</returns>
        private bool ConfigurarRubrosPrimerArranque()
        {
            // Three outcomes are possible. On first setup the full onboarding opens modally.
            // Otherwise, if the welcome is still pending for the current version, a resumed
            // onboarding opens. Separately, an install that was not first-run but never chose
            // rubros is asked for them in RubrosNegocioWindow. The return value reports only the
            // first case.
            bool primerArranque = AppearanceWelcomePolicy.NeedsInitialSetup(
                Settings.Default.RubrosConfigurados,
                Settings.Default.Design155WelcomeCompleted,
                Settings.Default.LastExecutedVersion);

            if (primerArranque)
            {
                var onboarding = new OnboardingWindow
                {
                    Owner = this
                };
                onboarding.ShowDialog();
                // Read after ShowDialog returns, so the cloud assistant opens once the modal
                // onboarding has closed; the call is not awaited.
                if (onboarding.AbrirAsistenteNube)
                {
                    // Después de la ventana (modal) hay que abrir el asistente de la nube.
                    _ = AbrirAjustesEnAsync(AjustesDestino.NubeConexion);
                }
            }
            else if (AppearanceWelcomePolicy.ShouldShow(
                true,
                Settings.Default.Design155WelcomeCompleted,
                UpdateChecker.GetCurrentVersion()))
            {
                // Bienvenida pendiente: se retoma el onboarding.
                var onboarding = new OnboardingWindow(true) { Owner = this };
                onboarding.ShowDialog();
            }

            // Instalación anterior al onboarding que nunca eligió sus rubros: se piden antes de empezar.
            if (!primerArranque && !Settings.Default.RubrosConfigurados)
                new RubrosNegocioWindow { Owner = this }.ShowDialog();

            return primerArranque;
        }

        /// <summary>
        /// Ajusta altura/ancho al área útil de trabajo, evitando que la ventana sobresalga
        /// de la pantalla en resoluciones bajas. Corre sólo una vez por arranque.
        /// </summary>
        private void AjustarDimensionesAPantalla()
        {
            // The flag is set only after a successful adjustment, so an exception leaves it false.
            if (_layoutAdjustedToScreen)
            {
                return;
            }

            try
            {
                var workArea = SystemParameters.WorkArea;
                // Size is clamped first, then position. Example: a work area at 0,0 of 1366×728
                // and a 1400×800 window at Left 100, Top 50 give width 1366 and height 728. Since
                // 100+1366 exceeds 1366, left becomes max(0, 0)=0; since 50+728 exceeds 728, top
                // becomes 0.
                double width = Math.Min(Width, workArea.Width);
                double height = Math.Min(Height, workArea.Height);
                // Left and Top are NaN while the window has no explicit position; the work area's
                // corner is used in that case.
                double left = double.IsNaN(Left) ? workArea.Left : Left;
                double top = double.IsNaN(Top) ? workArea.Top : Top;

                // Recolocar dentro del área útil si la ventana sobresale por izquierda/derecha/arriba/abajo.
                if (left < workArea.Left)
                {
                    left = workArea.Left;
                }
                else if (left + width > workArea.Right)
                {
                    left = Math.Max(workArea.Left, workArea.Right - width);
                }

                if (top < workArea.Top)
                {
                    top = workArea.Top;
                }
                else if (top + height > workArea.Bottom)
                {
                    top = Math.Max(workArea.Top, workArea.Bottom - height);
                }

                Width = width;
                Height = height;
                Left = left;
                Top = top;
                _layoutAdjustedToScreen = true;
            }
            catch (Exception)
            {
                // No bloquear inicio por error de DPI o medición de pantalla.
            }
        }

        /// <summary>
        /// Post-arranque: si la versión instalada cambió desde la última ejecución (o es la
        /// primera vez), abre la ventana de Novedades.
        /// Si falla, no bloquea el inicio.
        /// </summary>
        private void CheckAndNotifyUpdate()
        {
            // Compares the running version with LastExecutedVersion. Running an older build than
            // the last one recorded shows a warning and shuts down. With nothing recorded, notes
            // are shown and the version is saved. With both parseable, notes appear only for an
            // upgrade, and the version is saved for an upgrade or the same version: last 2.3.0
            // with current 2.4.0 shows notes and saves, while 2.4.0 with 2.4.0 just saves.
            // Otherwise notes appear when the strings differ ordinally, and the version is saved.
            try
            {
                string current = UpdateChecker.GetCurrentVersion();
                string last = Settings.Default.LastExecutedVersion;

                bool showNotes = false;
                bool justUpdated = false;

                // True whenever some previous version is recorded; false only when the setting is
                // blank.
                bool firstRunForThisVersion = !string.IsNullOrWhiteSpace(last);
                bool currentParsed = Version.TryParse(current, out var vC);
                bool lastParsed = Version.TryParse(last, out var vL);

                if (lastParsed && currentParsed && vL > vC)
                {
                    CustomMessageBox.Show(this,
                        "Se detectó que abriste una versión desactualizada de la aplicación. Inicia la versión más reciente para continuar.",
                        "Versión desactualizada", MessageBoxButton.OK, MessageBoxImage.Warning);
                    // Shutdown is requested and the method returns at once, before
                    // LastExecutedVersion can be overwritten with the older version.
                    Application.Current?.Shutdown();
                    return;
                }

                if (!firstRunForThisVersion)
                {
                    // Primera ejecución con la feature de novedades: mostrar siempre.
                    showNotes = true;
                    justUpdated = true;
                }
                else if (currentParsed && lastParsed)
                {
                    if (vC > vL)
                    {
                        showNotes = true;
                    }

                    // Guardamos LastExecutedVersion siempre que la versión actual no sea
                    // anterior a la última ejecutada (current >= last).
                    if (vC >= vL)
                    {
                        justUpdated = true;
                    }
                }
                else
                {
                    // Versiones no parseables: comportamiento defensivo.
                    showNotes = string.IsNullOrWhiteSpace(last) || !string.Equals(current, last, StringComparison.Ordinal);
                    justUpdated = true;
                }

                if (showNotes)
                {
                    ShowReleaseNotes(current, true);
                }

                if (justUpdated)
                {
                    Settings.Default.LastExecutedVersion = current;
                    UserSettingsSaveHelper.TrySaveFromCaller();
                }
            }
            catch (Exception)
            {
                // No bloquear el inicio de la app por un fallo al comparar versiones.
            }
        }

        private void MinimizeButton_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Toggles between Maximized and Normal. The icon and tooltip follow through
        /// MainWindow_StateChanged rather than here.
        /// </summary>
        private void MaximizeRestoreButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.WindowState == WindowState.Maximized)
            {
                this.WindowState = WindowState.Normal;
            }
            else
            {
                this.WindowState = WindowState.Maximized;
            }
        }

        /// <summary>
        /// Closing goes through RequestMainWindowClose, with the button's name as the origin,
        /// instead of calling Close directly.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            RequestMainWindowClose(nameof(CloseButton));
        }

        private void MainWindow_StateChanged(object sender, EventArgs e)
        {
            RefreshMaximizeRestoreButton();
        }

        /// <summary>
        /// Returns early when the named elements are not available. Maximized shows the restore
        /// icon and tooltip; any other state shows the maximize ones. If the resource is missing or
        /// is not a BitmapImage, the old icon stays but the tooltip still changes.
        /// </summary>
        private void RefreshMaximizeRestoreButton()
        {
            if (MaximizeRestoreImage is null || MaximizeRestoreButton is null)
            {
                return;
            }

            string iconResourceKey = WindowState == WindowState.Maximized ? "IconoRestaurar" : "IconoMaximizar";
            string tooltip = WindowState == WindowState.Maximized ? "Restaurar" : "Maximizar";
            try
            {
                if (TryFindResource(iconResourceKey) is BitmapImage icon)
                {
                    MaximizeRestoreImage.Source = icon;
                }
                MaximizeRestoreButton.ToolTip = tooltip;
            }
            catch (Exception)
            {
                // Errores al recuperar iconos de caption ignorados.
            }
        }

        /// <summary>
        /// Applies the theme, then persists it through App.GuardarTema when the application object
        /// is an App.
        /// </summary>
        internal void AplicarTemaDesdeAjustes(string tema)
        {
            CambiarYActualizarEstilo(tema);
            if (Application.Current is App app)
            {
                app.GuardarTema(tema);
            }
        }

        // Método auxiliar para cambiar tema y actualizar estilo
        private void CambiarYActualizarEstilo(string tema)
        {
            ((App)Application.Current).CambiarTema(tema);
            // After the palette swap, an open Informes screen recolours its charts; no other
            // screen is notified here.
            if (MainContent?.Content is Informes inf) inf.ActualizarColoresGraficos();

            // Intercambiar estilos de botones de caption (paleta normal vs paleta cerrar)
            var captionStyle = TryFindResource("CustomWindowButtonStyle") as Style;
            var closeStyle = TryFindResource("CloseWindowButtonStyle") as Style;
            // The caption buttons get their styles set explicitly; when a style resource is not
            // found, the buttons keep their current style.
            if (captionStyle != null)
            {
                MinimizeButton?.SetValue(FrameworkElement.StyleProperty, captionStyle);
                MaximizeRestoreButton?.SetValue(FrameworkElement.StyleProperty, captionStyle);
            }
            if (closeStyle != null)
            {
                CloseButton?.SetValue(FrameworkElement.StyleProperty, closeStyle);
            }
            ActualizarIconosBotonesCaption();

            // Reaplicar estilo de navegación actual
            if (_currentHighlightedButton != null)
            {
                // The currently highlighted navigation button is highlighted again so its look
                // follows the new theme.
                HighlightButton(_currentHighlightedButton);
            }

            // Actualizar foregrounds de la barra de menú (Configuración / Administración)
            RefrescarEstilosMenu();
        }

        // Fuerza la reaplicación de estilos del MenuItem tras cambio de paleta
        private void RefrescarEstilosMenu()
        {
            // Restyles every Menu found in the window's visual tree: direct items get
            // TopLevelMenuItemStyle and nested items get SubMenuItemStyle. A missing resource
            // leaves that level's style untouched.
            var topLevel = TryFindResource("TopLevelMenuItemStyle") as Style;
            var subMenu = TryFindResource("SubMenuItemStyle") as Style;
            foreach (var menu in FindVisualChildren<System.Windows.Controls.Menu>(this))
            {
                foreach (var item in menu.Items.OfType<MenuItem>())
                {
                    AplicarEstiloMenuRecursivo(item, topLevel, subMenu, true);
                }
            }
        }

        /// <summary>
        /// Recurses through Items rather than the visual tree, which also reaches declared submenu
        /// items whose popups have never opened. ItemContainerStyle is set too, so containers
        /// generated for this item's children use the submenu style.
        /// </summary>
        private void AplicarEstiloMenuRecursivo(MenuItem item, Style topLevel, Style subMenu, bool esTopLevel)
        {
            if (esTopLevel && topLevel != null) item.Style = topLevel;
            else if (!esTopLevel && subMenu != null) item.Style = subMenu;
            if (subMenu != null) item.ItemContainerStyle = subMenu;
            foreach (var child in item.Items.OfType<MenuItem>())
            {
                AplicarEstiloMenuRecursivo(child, topLevel, subMenu, false);
            }
        }

        /// <summary>
        /// Lazy depth-first search in pre-order: each child is yielded before its descendants, and
        /// matches nested inside other matches are yielded as well. A null root yields nothing.
        /// Content shown in Popups is not part of this tree.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj)
            where T : DependencyObject
        {
            if (depObj == null) yield break;
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(depObj); i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(depObj, i);
                if (child is T t) yield return t;
                foreach (var desc in FindVisualChildren<T>(child))
                    yield return desc;
            }
        }

        /// <summary>
        /// The Tag is read from e.OriginalSource, the item actually clicked inside the submenu, not
        /// from sender. A Tag that is not a string is treated like a missing one. The theme is
        /// applied first and saved afterwards.
        /// </summary>
        private void TemaClaro_Click(object s, RoutedEventArgs e)
        {
            // El submenú mapea el Tag de acento a la paleta Claro-<acento>. Tags vacíos
            // o "Celeste" usan la paleta Claro base.
            string acento = (e.OriginalSource as MenuItem)?.Tag as string;
            string tema = string.IsNullOrWhiteSpace(acento) || acento == "Celeste"
                ? "Claro"
                : "Claro-" + acento;
            CambiarYActualizarEstilo(tema);
            if (Application.Current is App app) app.GuardarTema(tema);
        }
        /// <summary>
        /// Only a null result falls back to Azul, which covers a missing or non-string Tag. A
        /// string Tag such as "Rojo" gives "Oscuro-Rojo".
        /// </summary>
        private void TemaOscuro_Click(object s, RoutedEventArgs e)
        {
            // El submenú mapea el Tag de acento a la paleta Oscuro-<acento> (Azul por defecto).
            string acento = (e.OriginalSource as MenuItem)?.Tag as string ?? "Azul";
            string tema = "Oscuro-" + acento;
            CambiarYActualizarEstilo(tema);
            if (Application.Current is App app) app.GuardarTema(tema);
        }
        private void LayoutBarra_Click(object s, RoutedEventArgs e) => GuardarLayout("Barra");
        private void LayoutSidebar_Click(object s, RoutedEventArgs e) => GuardarLayout("Sidebar");

        /// <summary>
        /// The choice is persisted first and then applied to the window.
        /// </summary>
        private void GuardarLayout(string layout)
        {
            Settings.Default.LayoutNavegacion = layout;
            UserSettingsSaveHelper.TrySaveFromCaller();
            AplicarLayoutNavegacion();
        }

        // Método auxiliar para actualizar íconos al cambiar tema
        public void ActualizarIconosBotonesCaption()
        {
            // Refreshes all three caption images from the current theme's resources; the maximize
            // image is delegated so it also reflects the window state. An image whose resource is
            // missing keeps its previous source, and exceptions are swallowed.
            try
            {
                if (MinimizeImage != null)
                {
                    if (TryFindResource("IconoMinimizar") is BitmapImage iconMinimizar)
                    {
                        MinimizeImage.Source = iconMinimizar;
                    }
                }
                RefreshMaximizeRestoreButton();
                if (CloseImage != null)
                {
                    if (TryFindResource("IconoCerrar") is BitmapImage iconCerrar)
                    {
                        CloseImage.Source = iconCerrar;
                    }
                }
            }
            catch (Exception) { /* Errores al actualizar iconos de botones ignorados. */ }
        }

        private void EditarComprobante_Click(object s, RoutedEventArgs e)
        {
            try
            {
                var control = new ComprobanteConfigControl();
                // The success message appears only when the dialog returns true. Exceptions while
                // building or showing the dialog are reported in an info box.
                if (ShowUserControlDialog(control, "Datos del comprobante") == true)
                {
                    CustomMessageBox.ShowInfo("Configuración del comprobante guardada.", "Éxito");
                }
            }
            catch (Exception ex)
            {
                CustomMessageBox.ShowInfo("Error al configurar comprobante: " + ex.Message, "Error");
            }
        }

        // --- Configuración ---
        private void SelPrinter_Click(object s, RoutedEventArgs e)
        {
            var control = new SeleccionarImpresoraControl();
            if (ShowUserControlDialog(control, "Seleccionar impresora") == true)
            {
                // Only an open Ventas screen is told to reload its configuration so it picks up
                // the selected printer.
                if (MainContent.Content is Ventas v) v.RefreshConfig(); // Refrescar si es necesario
            }
        }
        /// <summary>
        /// Without the Ajustes.ClaveApiGemini permission nothing else happens. The key control
        /// replaces the main content instead of opening as a dialog. Saving resets the Gemini view
        /// and returns home, clearing only resets the view, and a quota-plan change asks the
        /// registered IGeminiService to reapply its quota, ignoring any failure.
        /// </summary>
        private async void CambiarApiKey_Click(object s, RoutedEventArgs e)
        {
            if (!await _permissionService.HasPermissionAsync("Ajustes.ClaveApiGemini"))
            {
                CustomMessageBox.ShowInfo("No tenés permiso para administrar la clave API de Gemini.", "Configuración");
                return;
            }

            ResetGeminiView();
            var control = new GeminiApiKeyControl();
            control.ApiKeySaved += (_, _) =>
            {
                ResetGeminiView(); // Resetear la vista de IA ya que cambió la clave
                CustomMessageBox.ShowInfo("Clave API guardada con éxito.", "Configuración");
                MostrarInicio(); // Volver al inicio después de guardar
            };
            control.ApiKeyCleared += (_, _) =>
            {
                ResetGeminiView();
            };
            control.QuotaPlanChanged += (_, _) =>
            {
                try
                {
                    App.ServiceProvider?.GetService<IGeminiService>()?.ReapplyQuotaFromPlan();
                }
                catch { }
            };
            MainContent.Content = control;

        }
        /// <summary>
        /// After the manual check finishes, the prepared-update chip is refreshed so it reflects
        /// whatever the check found.
        /// </summary>
        private async void BuscarActualizaciones_Click(object s, RoutedEventArgs e)
        {
            AppLog.Info("Ayuda", "BuscarActualizaciones", "El usuario inicio una busqueda manual de actualizaciones.");
            await UpdateChecker.PromptIfUpdateAvailableManualAsync(this);
            RefreshPreparedUpdateChip();
        }
        private async void ConfigurarActualizaciones_Click(object s, RoutedEventArgs e)
        {
            AppLog.Info("Ayuda", "ConfigurarActualizaciones", "El usuario abrió la configuración de actualizaciones desde Ayuda.");
            // Opens settings at the ListasPrecios destination, then selects the updates sub-tab
            // only if the main content is an AjustesControl once the await completes.
            await AbrirAjustesEnAsync(AjustesDestino.ListasPrecios);
            if (MainContent.Content is AjustesControl ajustesControl)
            {
                ajustesControl.SeleccionarSubpestanaActualizaciones();
            }
        }
        private void Novedades_Click(object s, RoutedEventArgs e)
        {
            AppLog.Info("Ayuda", "Novedades", "Se abren las novedades de la versión instalada.");
            // justUpdated is false here because the user asked for the notes, unlike the
            // post-update display in CheckAndNotifyUpdate.
            ShowReleaseNotes(UpdateChecker.GetCurrentVersion(), justUpdated: false);
        }

        /// <summary>
        /// Shown modally with this window as owner, so the caller resumes only after the notes
        /// window closes.
        /// </summary>
        private void ShowReleaseNotes(string version, bool justUpdated)
        {
            var notes = ReleaseNotesHelper.GetReleaseNotes(version);
            var window = new NovedadesWindow(version, notes, justUpdated) { Owner = this };
            window.ShowDialog();
        }

        private void EnviarDiagnostico_Click(object s, RoutedEventArgs e)
        {
            AppLog.Info("Ayuda", "EnviarDiagnostico", "Se abre la ventana de envio de diagnostico.");
            new EnviarDiagnosticoWindow { Owner = this }.ShowDialog();
        }

        // --- Navegación ---
        private bool TryEnterNavigation(string destination, out long token)
        {
            // The token is written even when entry fails, so callers always receive a value. A
            // refusal logs the destination still being held and its age. A forced release means
            // the gate dropped an older unfinished navigation; that is logged as a warning before
            // entry succeeds.
            var resultado = _navigationGate.TryEnter(destination);
            token = resultado.Token;
            if (!resultado.Entered)
            {
                LogNavigationClickIgnored(destination, resultado.HeldDestination, resultado.HeldAge, "navegación en curso");
                return false;
            }

            if (resultado.ForcedRelease)
            {
                AppLog.Advertencia("Navegacion", "NavegacionBloqueoLiberado",
                    "Una navegación anterior no terminó y se liberó el bloqueo para continuar.", "LIBERADO",
                    null, null, null, null, new Dictionary<string, string>
                    {
                        ["Destino"] = destination,
                        ["DestinoAnterior"] = resultado.HeldDestination,
                        ["EdadMs"] = ((long)resultado.HeldAge.TotalMilliseconds).ToString(CultureInfo.InvariantCulture)
                    });
            }

            return true;
        }

        /// <summary>
        /// Records an ignored click with the requested destination, the one in progress, how long
        /// it has been held in whole milliseconds, and the reason.
        /// </summary>
        private static void LogNavigationClickIgnored(string destination, string inProgress, TimeSpan age, string reason)
        {
            AppLog.Info("Navegacion", "ClickIgnorado", $"Se ignoró el click en {destination}: {reason}.", "IGNORADO",
                null, null, null, null, new Dictionary<string, string>
                {
                    ["Destino"] = destination,
                    ["DestinoEnCurso"] = inProgress,
                    ["EdadMs"] = ((long)age.TotalMilliseconds).ToString(CultureInfo.InvariantCulture),
                    ["Motivo"] = reason
                });
        }

        /// <summary>
        /// Fails closed: if the permission check does not finish within
        /// NavigationPermissionTimeout, navigation is denied and a warning carrying the timeout in
        /// milliseconds is logged. A completed check returns its own result.
        /// </summary>
        private async Task<bool> HasNavigationPermissionAsync(string permission)
        {
            var resultado = await NavigationGate.RunWithTimeoutAsync<bool>(
                _permissionService.HasPermissionAsync(permission), NavigationPermissionTimeout);
            if (resultado.Completed)
            {
                return resultado.Value;
            }

            AppLog.Advertencia("Navegacion", "PermisoTimeout",
                "La verificación del permiso " + permission + " superó el tiempo máximo; se deniega la navegación.", "TIMEOUT",
                null, null, null, (long)NavigationPermissionTimeout.TotalMilliseconds, new Dictionary<string, string>
                {
                    ["Permiso"] = permission
                });
            return false;
        }

        /// <summary>
        /// Runs on the tunnelling preview event, so the press is logged before the control handles
        /// it. The label is the element's Name, else a MenuItem's Header text, else the type name.
        /// Presses outside navigation controls log nothing, and logging errors are swallowed.
        /// </summary>
        private void NavigationButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var control = FindNavigationControl(e.OriginalSource as DependencyObject);
                if (control == null) return;

                string boton = control is FrameworkElement elemento && !string.IsNullOrEmpty(elemento.Name)
                    ? elemento.Name
                    : (control as MenuItem)?.Header?.ToString() ?? control.GetType().Name;

                AppLog.Info("Navegacion", "BotonPresionado", "Se presionó el botón " + boton + ".", "OK",
                    null, null, null, null, new Dictionary<string, string>
                    {
                        ["Boton"] = boton,
                        ["Habilitado"] = control.IsEnabled.ToString()
                    });
            }
            catch
            {
                // El registro del click no debe interrumpir la navegación.
            }
        }

        /// <summary>
        /// Climbs from the press origin and returns the nearest match: either a ButtonBase inside
        /// SidebarNavPanel or EstiloStackPanelMainWindow, or a MenuItem that has a Menu ancestor.
        /// Returns null when neither is found before the root.
        /// </summary>
        private UIElement FindNavigationControl(DependencyObject origin)
        {
            for (var nodo = origin; nodo != null; nodo = GetParentNode(nodo))
            {
                if (nodo is ButtonBase boton
                    && (IsInside(boton, SidebarNavPanel) || IsInside(boton, EstiloStackPanelMainWindow)))
                {
                    return boton;
                }

                if (nodo is MenuItem item && FindNavigationAncestor<System.Windows.Controls.Menu>(item) != null)
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// True when container is node itself or one of its ancestors reached through
        /// GetParentNode; a null container gives false.
        /// </summary>
        private static bool IsInside(DependencyObject node, DependencyObject container)
        {
            if (container == null) return false;
            for (var nodo = node; nodo != null; nodo = GetParentNode(nodo))
            {
                if (ReferenceEquals(nodo, container)) return true;
            }
            return false;
        }
    }
}
