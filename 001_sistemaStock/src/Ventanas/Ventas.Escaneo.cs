/*
 * Handles barcode-scanner and keyboard input for the sales view, and the layout of its right-hand
 * action rail. Keystrokes reach a scan along two paths. WPF preview handlers on the root fill
 * _scanBuffer, which is closed by Enter, Tab or _scanCompletionTimer. A thread-level message hook,
 * attached only while runtime bindings are active and the view is visible, feeds
 * _globalScanCaptura, which is closed by Return or _globalScanTimer. Both paths end in
 * ProcesarEntradaEscaneoAsync: a quantity shortcut such as "3*" sets a multiplier clamped to
 * 1..999, and any other entry goes to ProcessScanCodeAsync. The rail switches between expanded and
 * compact modes, collapses by itself below a width threshold, and saves its width and the
 * operator's preference to user settings.
 */
using LiveCharts;
using LiveCharts.Wpf;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.Configuration;
using Microsoft.Win32;
using Newtonsoft.Json;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Pdf;
using sistemaStock.Helpers;
using sistemaStock.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SQLite;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Media;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Path = System.IO.Path;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using Microsoft.Data.Sqlite;
using Settings = sistemaStock.Properties.Settings;
using WinFlowDirection = System.Windows.FlowDirection;
using WinFontWeights = System.Windows.FontWeights;
using WinFontFamily = System.Windows.Media.FontFamily;
using WebClient = System.Net.WebClient;

namespace sistemaStock.Ventanas
{
    public partial class Ventas : UserControl, INotifyPropertyChanged
    {
        private void VentasSetupNoMostrar_Click(object sender, RoutedEventArgs e)
        {
            // Any exception while storing or saving the hint flag is swallowed, so the panel still
            // hides and focus still returns to the scanner.
            try
            {
                Settings.Default.OcultarHintVentas = true;
                UserSettingsSaveHelper.TrySaveFromCaller();
            }
            catch (Exception)
            {
            }

            VentasSetupPanel.Visibility = Visibility.Collapsed;
            ReenfocarParaScanner();
        }

        /// <summary>
        /// Rail state is read from settings before AplicarEstadoVentasRail, so the first layout
        /// already uses the saved width and preference. The pending Point charge check and the
        /// setup panel run without being awaited.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            ActivateRuntimeBindings("loaded");
            RefreshConfig();
            ConectarChipsQr();
            // Al abrir Ventas se reconsultan los cobros por Point que quedaron pendientes.
            _ = VerificarCobrosPointPendientesAsync();
            // A missing, zero or out-of-range stored width is normalized here, so a bad setting
            // falls back to the default or to the allowed range.
            _ventasRailExpandedWidth = NormalizarAnchoVentasRail(Settings.Default.VentasRailWidth);
            _ventasRailPrefersCompact = Settings.Default.VentasRailCompacto;
            // ActualWidth can still be 0 at this point, and EsAnchoAngostoParaElRail treats 0 as
            // not narrow. The size-change handler corrects the state once a real width is known.
            _ventasRailNarrow = EsAnchoAngostoParaElRail(ActualWidth);
            // The rail is compact if the window is narrow or the operator chose compact. Automatic
            // compaction never changes the stored preference.
            _ventasRailCompact = _ventasRailNarrow || _ventasRailPrefersCompact;
            AplicarEstadoVentasRail();
            _ = IniciarPanelConfiguracionVentasAsync();
            ReenfocarParaScanner();
        }

        /// <summary>
        /// El riel derecho pierde utilidad cuando queda comprimido contra
        /// <see cref="VentasRailMinimumWidth"/>; en ese rango lo colapsamos
        /// automáticamente para que el carrito recupere el ancho completo.
        /// </summary>
        private static bool EsAnchoAngostoParaElRail(double width)
        {
            // The width > 0 test keeps an unmeasured control from being classed as narrow.
            return width > 0 && width < VentasRailAutoCompactBelow;
        }

        private void Ventas_SizeChangedForRail(object sender, SizeChangedEventArgs e)
        {
            // Only a change across the narrow threshold rebuilds the rail; ordinary resizes within
            // the same band return early. When the window becomes wide again, the operator's
            // stored preference is restored.
            if (!e.WidthChanged) return;
            bool nowNarrow = EsAnchoAngostoParaElRail(e.NewSize.Width);
            if (nowNarrow == _ventasRailNarrow) return;
            _ventasRailNarrow = nowNarrow;
            _ventasRailCompact = nowNarrow || _ventasRailPrefersCompact;
            AplicarEstadoVentasRail();
        }

        private static double NormalizarAnchoVentasRail(double width)
        {
            // NaN, infinity and non-positive values mean no usable stored width, so the default is
            // used instead.
            if (double.IsNaN(width) || double.IsInfinity(width) || width <= 0)
            {
                return VentasRailDefaultWidth;
            }

            // Any other value is clamped into [VentasRailMinimumWidth, VentasRailMaximumWidth]; a
            // stored value above the maximum becomes the maximum.
            return Math.Clamp(width, VentasRailMinimumWidth, VentasRailMaximumWidth);
        }

        private void AplicarEstadoVentasRail()
        {
            // Returns early while the named column is not available yet, so this is safe to call
            // from Loaded and SizeChanged.
            if (VentasRailColumn == null) return;

            double width = _ventasRailCompact ? VentasRailCompactWidth : _ventasRailExpandedWidth;
            // In compact mode MinWidth and MaxWidth are both the compact width, which pins the
            // column so it cannot be dragged wider.
            VentasRailColumn.MinWidth = _ventasRailCompact ? VentasRailCompactWidth : VentasRailMinimumWidth;
            VentasRailColumn.MaxWidth = _ventasRailCompact ? VentasRailCompactWidth : VentasRailMaximumWidth;
            VentasRailColumn.Width = new GridLength(width, GridUnitType.Pixel);
            VentasRailSplitter.Visibility = _ventasRailCompact ? Visibility.Collapsed : Visibility.Visible;
            VentasActionRail.Padding = _ventasRailCompact ? new Thickness(8) : new Thickness(12);

            VentasRailHeaderAgregarTexto.Visibility = _ventasRailCompact ? Visibility.Collapsed : Visibility.Visible;
            VentasRailHeaderAjustar.Visibility = _ventasRailCompact ? Visibility.Collapsed : Visibility.Visible;
            VentasRailHeaderOrganizar.Visibility = _ventasRailCompact ? Visibility.Collapsed : Visibility.Visible;
            VentasRailHeaderFinalizar.Visibility = _ventasRailCompact ? Visibility.Collapsed : Visibility.Visible;
            VentasRailTotalCard.Visibility = _ventasRailCompact ? Visibility.Collapsed : Visibility.Visible;
            VentasCartTotalCompact.Visibility = _ventasRailCompact ? Visibility.Visible : Visibility.Collapsed;
            VentasRailCompactButton.ToolTip = _ventasRailCompact ? "Expandir panel de acciones" : "Compactar panel de acciones";
            System.Windows.Automation.AutomationProperties.SetName(VentasRailCompactButton, VentasRailCompactButton.ToolTip as string);
            VentasRailCompactIcon.Kind = _ventasRailCompact ? PackIconKind.ChevronLeft : PackIconKind.ChevronRight;

            // Only buttons whose content is a three-column Grid are restyled, and the compact
            // toggle is skipped. Children 0, 1 and 2 are treated as the icon border, the label and
            // the shortcut border, and each is changed only if its type matches.
            foreach (Button actionButton in FindLogicalDescendants<Button>(VentasActionRail))
            {
                if (actionButton == VentasRailCompactButton ||
                    actionButton.Content is not Grid contentGrid ||
                    contentGrid.ColumnDefinitions.Count != 3)
                {
                    continue;
                }

                // Al compactar, los botones se achican: el icono queda visible y
                // el texto y el atajo se ocultan.
                contentGrid.HorizontalAlignment = _ventasRailCompact ? HorizontalAlignment.Center : HorizontalAlignment.Stretch;
                // The middle column becomes Auto, so the collapsed label takes no space and the
                // icon can center.
                contentGrid.ColumnDefinitions[1].Width = _ventasRailCompact ? new GridLength(1, GridUnitType.Auto) : new GridLength(1, GridUnitType.Star);
                actionButton.Padding = _ventasRailCompact ? new Thickness(0) : new Thickness(6, 4, 6, 4);

                if (contentGrid.Children[0] is Border iconBorder)
                {
                    iconBorder.Margin = _ventasRailCompact ? new Thickness(0) : new Thickness(0, 0, 8, 0);
                }

                if (contentGrid.Children[1] is TextBlock labelText)
                {
                    labelText.Visibility = _ventasRailCompact ? Visibility.Collapsed : Visibility.Visible;
                }

                if (contentGrid.Children[2] is Border shortcutBorder)
                {
                    shortcutBorder.Visibility = _ventasRailCompact ? Visibility.Collapsed : Visibility.Visible;
                }
            }
        }

        private void VentasRailCompactButton_Click(object sender, RoutedEventArgs e)
        {
            // While the window is narrow, the toggle only changes the current state. The next
            // crossing of the narrow threshold recomputes the state from the stored preference, so
            // a manual expansion there is temporary.
            _ventasRailCompact = !_ventasRailCompact;
            if (!_ventasRailNarrow)
            {
                // Solo persistimos la preferencia explícita del operador cuando el
                // ancho de la ventana lo permite; el colapso automático por ancho
                // angosto no debe pisar la preferencia guardada.
                _ventasRailPrefersCompact = _ventasRailCompact;
                Settings.Default.VentasRailCompacto = _ventasRailCompact;
                UserSettingsSaveHelper.TrySaveFromCaller();
            }
            AplicarEstadoVentasRail();
        }

        private void VentasRailSplitter_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            // A cancelled drag is not saved.
            if (!e.Canceled) GuardarAnchoVentasRail();
        }

        private void GuardarAnchoVentasRail()
        {
            // In compact mode the column holds the compact width; saving it would overwrite the
            // remembered expanded width, so the method does nothing.
            if (_ventasRailCompact) return;
            // The splitter's result is normalized and written back, so the column snaps into range
            // before the value is persisted.
            _ventasRailExpandedWidth = NormalizarAnchoVentasRail(VentasRailColumn.Width.Value);
            VentasRailColumn.Width = new GridLength(_ventasRailExpandedWidth, GridUnitType.Pixel);
            Settings.Default.VentasRailWidth = _ventasRailExpandedWidth;
            UserSettingsSaveHelper.TrySaveFromCaller();
        }

        private void VentasRailSplitter_KeyUp(object sender, KeyEventArgs e)
        {
            // Keyboard resizing of the splitter with the arrow keys is saved on key release.
            if (e.Key is Key.Left or Key.Right) GuardarAnchoVentasRail();
        }

        private void VentasRailSplitter_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-click resets the width to the default and saves it. It is ignored in compact
            // mode and for any button other than left, and Handled stops further processing of the
            // click.
            if (_ventasRailCompact || e.ChangedButton != MouseButton.Left) return;
            VentasRailColumn.Width = new GridLength(VentasRailDefaultWidth);
            GuardarAnchoVentasRail();
            e.Handled = true;
        }

        /// <summary>
        /// Lazy depth-first walk of the logical tree. A node that matches T is yielded and its
        /// children are still searched; children that are not DependencyObjects, such as plain
        /// strings, are not descended into.
        /// </summary>
        private static IEnumerable<T> FindLogicalDescendants<T>(DependencyObject parent)
            where T : DependencyObject
        {
            foreach (object child in LogicalTreeHelper.GetChildren(parent))
            {
                if (child is T typedChild) yield return typedChild;
                if (child is DependencyObject childObject)
                {
                    foreach (T descendant in FindLogicalDescendants<T>(childObject))
                        yield return descendant;
                }
            }
        }

        private void ReenfocarParaScanner()
        {
            // Partial USB input is discarded so leftover characters cannot join the next scan.
            _scanBuffer.Clear();
            _scanCompletionTimer.Stop();
            _lastKeystrokeUtc = DateTime.MinValue;
            // FocusManager actualiza el scope lógico sin secuestrar el foco ya presente
            // en un TextBox o en la grilla del usuario. Si el control quedó desenfocado,
            // se intenta recuperar keyboard focus después del layout.
            ProgramarFocoScanner(DispatcherPriority.Input);
            // Focus is scheduled twice: once at Input priority, and again at ContextIdle, after
            // layout and rendering work, in case the first attempt ran too early.
            ProgramarFocoScanner(DispatcherPriority.ContextIdle);
        }

        private void ProgramarFocoScanner(DispatcherPriority priority)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Runs deferred, so it checks again that the control is still loaded and visible.
                if (!IsLoaded || !IsVisible) return;

                FocusManager.SetFocusedElement(FocusManager.GetFocusScope(this), this);
                // Keyboard focus is taken only when no element inside this control has it, or when
                // nothing is focused at all. Otherwise only the logical focus of the scope is
                // updated.
                if (!IsKeyboardFocusWithin || Keyboard.FocusedElement == null)
                {
                    Focus();
                    Keyboard.Focus(this);
                }
            }), priority);
        }

        private void Ventas_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Showing or hiding the view attaches or detaches the global hook, and showing it also
            // restarts the setup panel.
            ActualizarCapturaGlobalEscaneo();

            if (IsVisible)
            {
                _ = IniciarPanelConfiguracionVentasAsync();
            }
        }

        private void ActualizarCapturaGlobalEscaneo()
        {
            bool shouldCapture = _runtimeBindingsActive && IsVisible;
            // The hook is attached or detached only when the desired state changes, so the handler
            // is never subscribed twice. Detaching also clears any partial capture.
            if (shouldCapture == _globalScanCaptureActive)
            {
                return;
            }

            _globalScanCaptureActive = shouldCapture;
            if (shouldCapture)
            {
                ComponentDispatcher.ThreadPreprocessMessage += GlobalScanCapture_ThreadMessage;
            }
            else
            {
                ComponentDispatcher.ThreadPreprocessMessage -= GlobalScanCapture_ThreadMessage;
                LimpiarEscaneoGlobal();
            }
        }

        /// <summary>
        /// Captura antes de que WPF entregue la tecla al elemento con foco. Así un
        /// TextBox del carrito o los botones de cantidad no quedan con control caído.
        /// </summary>
        private void GlobalScanCapture_ThreadMessage(ref MSG msg, ref bool handled)
        {
            // Messages already handled elsewhere are left alone; only character and key-down
            // messages matter here.
            if (handled) return;
            if (msg.message != WM_CHAR && msg.message != WM_KEYDOWN && msg.message != WM_SYSKEYDOWN) return;

            string codigoCapturado;
            try
            {
                codigoCapturado = ProcesarMensajeEscaneoGlobal(msg.message, ExtraerCodigoTeclado(msg.wParam), out bool consumir);
                // Setting handled stops WPF from delivering the key to the focused control.
                if (consumir) handled = true;
            }
            catch (Exception)
            {
                // Ante cualquier fallo se descarta la captura en curso; los atajos
                // locales siguen disponibles.
                LimpiarEscaneoGlobal();
                return;
            }

            if (!string.IsNullOrWhiteSpace(codigoCapturado))
            {
                // Processing is started without awaiting; ProcesarCodigoEscaneoGlobalAsync
                // swallows its exceptions.
                _ = ProcesarCodigoEscaneoGlobalAsync(codigoCapturado);
            }
        }

        /// <summary>
        /// Toma los 16 bits bajos de wParam como código de tecla o carácter.
        /// </summary>
        internal static int ExtraerCodigoTeclado(nint wParam)
        {
            // Example: a wParam of 0x10041 masks to 0x0041, which is 65.
            return unchecked((int)(wParam.ToInt64() & 0xFFFF));
        }

        /// <summary>
        /// Checks run in this order: hook inactive, window not active, an editable field focused
        /// (which also clears the capture so typed text never joins a scan), and focus inside this
        /// view. In the last case the message passes through so the local preview handlers deal
        /// with the key.
        /// </summary>
        private string ProcesarMensajeEscaneoGlobal(int mensaje, int wParam, out bool consumir)
        {
            consumir = false;
            if (!_globalScanCaptureActive) return null;

            Window ventana = Window.GetWindow(this);
            if (ventana != null && !ventana.IsActive) return null;
            if (EsEntradaTextoActiva(Keyboard.FocusedElement))
            {
                LimpiarEscaneoGlobal();
                return null;
            }
            if (EsFocoDeLaVista(Keyboard.FocusedElement as DependencyObject)) return null;

            if (mensaje == WM_CHAR)
            {
                char ch = (char)(wParam & 0xFFFF);
                // A typed asterisk is always consumed and closes the quantity shortcut.
                if (ch == '*')
                {
                    consumir = true;
                    CerrarCantidadConAsterisco();
                    return null;
                }
                // If RegistrarCaracter rejects the character, the message is not consumed.
                // Otherwise the timer is restarted so it fires after the idle interval following
                // the last accepted character.
                if (!_globalScanCaptura.RegistrarCaracter(ch, DateTime.UtcNow)) return null;

                _globalScanTimer?.Stop();
                _globalScanTimer?.Start();
                consumir = true;
                return null;
            }

            if (mensaje == WM_KEYDOWN || mensaje == WM_SYSKEYDOWN)
            {
                // The wParam values here are Windows virtual-key codes.
                switch (wParam)
                {
                    case 8:   // Backspace
                    case 27:  // Escape
                        LimpiarEscaneoGlobal();
                        return null;

                    case 106: // Multiplicar (teclado numérico)
                    case 107: // Sumar (teclado numérico)
                    case 187: // OEM plus
                        // These keys are consumed only when a quantity is pending or a capture is
                        // in progress; otherwise they reach the focused control unchanged.
                        if (HayCantidadPendiente() || !_globalScanCaptura.Vacia)
                        {
                            consumir = true;
                            CerrarCantidadConAsterisco();
                        }
                        return null;

                    case VK_RETURN:
                        return CerrarEscaneoGlobal(out consumir);
                }
            }

            return null;
        }

        private string CerrarEscaneoGlobal(out bool consumir)
        {
            consumir = false;
            // Cerrar returns a usable code, or null together with the discarded sequence.
            string codigo = _globalScanCaptura.Cerrar(out string secuenciaDescartada);
            _globalScanTimer?.Stop();

            // A discarded sequence that is a quantity prefix, such as "3" followed by Return, is
            // kept as pending so an asterisk pressed shortly after can complete "3*".
            if (codigo == null
                && !string.IsNullOrEmpty(secuenciaDescartada)
                && ScanQuantityShortcut.EsPrefijoDeCantidad(secuenciaDescartada))
            {
                RecordarCantidadPendiente(secuenciaDescartada);
            }

            if (!string.IsNullOrEmpty(secuenciaDescartada))
            {
                // Only the first 32 characters of the discarded sequence are logged, with the full
                // length logged separately.
                AppLog.Info("Ventas", "ScanSecuenciaDescartada", "Se descartó una secuencia del lector por no ser un código utilizable.", "DESCARTADA", extra: new Dictionary<string, string>
                {
                    ["Secuencia"] = secuenciaDescartada.Length > 32 ? secuenciaDescartada[..32] : secuenciaDescartada,
                    ["Largo"] = secuenciaDescartada.Length.ToString(CultureInfo.InvariantCulture)
                });
            }

            // Return is consumed only when a code came out, so the Return that ends a discarded
            // sequence still reaches the focused control.
            if (codigo == null) return null;
            consumir = true;
            return codigo;
        }

        private void LimpiarEscaneoGlobal()
        {
            _globalScanCaptura.Limpiar();
            _globalScanTimer?.Stop();
        }

        private async void GlobalScanTimer_Tick(object sender, EventArgs e)
        {
            // The timer stops itself on every tick. If the last key is more recent than
            // SCAN_COMPLETION_IDLE_MS it is restarted; otherwise the capture is closed.
            _globalScanTimer?.Stop();
            if (_globalScanCaptura.Vacia) return;
            if (_globalScanCaptura.UltimaTeclaUtc != DateTime.MinValue
                && (DateTime.UtcNow - _globalScanCaptura.UltimaTeclaUtc).TotalMilliseconds < SCAN_COMPLETION_IDLE_MS)
            {
                // La última tecla es reciente: se sigue esperando el resto del código.
                _globalScanTimer?.Start();
                return;
            }

            string codigo = CerrarEscaneoGlobal(out bool consumir);
            if (codigo != null)
            {
                await ProcesarCodigoEscaneoGlobalAsync(codigo);
            }
        }

        /// <summary>
        /// Punto de entrada del scanner global. Quien llama no espera el resultado,
        /// así que las excepciones se descartan aquí.
        /// </summary>
        private async Task ProcesarCodigoEscaneoGlobalAsync(string codigo)
        {
            try
            {
                await ProcesarEntradaEscaneoAsync(codigo);
            }
            catch (Exception)
            {
            }
        }

        private async Task ProcesarEntradaEscaneoAsync(string entrada)
        {
            // Any complete entry clears the pending quantity, so a stale digit prefix cannot
            // combine with a later asterisk.
            LimpiarCantidadPendiente();

            if (TryAplicarAtajoCantidadEscaneo(entrada))
            {
                return;
            }

            await ProcessScanCodeAsync(entrada);
        }

        /// <summary>
        /// Atajo rápido de cantidad: una entrada como "3*" fija el multiplicador
        /// de los próximos escaneos.
        /// </summary>
        private bool TryAplicarAtajoCantidadEscaneo(string entrada)
        {
            // Entries that are not quantity shortcuts return false and go on to product lookup.
            if (!ScanQuantityShortcut.TryParse(entrada, out int cantidad))
            {
                return false;
            }

            AppLog.Info("Ventas", "AtajoCantidad", "Atajo de cantidad aplicado: " + entrada + ".",
                "OK", extra: new Dictionary<string, string> { ["Entrada"] = entrada });
            FijarCantidadEscaneo(cantidad, avisar: true);
            return true;
        }

        private void FijarCantidadEscaneo(int cantidad, bool avisar)
        {
            // Example: 0 becomes 1 and 1500 becomes 999.
            _cantidadEscaneoMultiplicador = Math.Clamp(cantidad, 1, 999);
            RefrescarIndicadorCantidadEscaneo();
            if (avisar)
            {
                EnqueueSnackbar(ScanQuantityShortcut.TextoAviso(_cantidadEscaneoMultiplicador));
            }
        }

        /// <summary>
        /// Raises change notifications for the indicator, then at Background priority forces layout
        /// and scrolls the chip into view. Any failure in that deferred step is ignored.
        /// </summary>
        private void RefrescarIndicadorCantidadEscaneo()
        {
            OnPropertyChanged(nameof(MostrarIndicadorCantidadEscaneo));
            OnPropertyChanged(nameof(IndicadorCantidadEscaneoTexto));
            // Se fuerza el layout para que el chip recién aparecido quede visible.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    UpdateLayout();
                    if (MostrarIndicadorCantidadEscaneo)
                    {
                        chipCantidadEscaneo.BringIntoView();
                    }
                }
                catch (Exception)
                {
                }
            }), DispatcherPriority.Background);
        }

        private void RecordarCantidadPendiente(string digitos)
        {
            _cantidadEscaneoPendiente = digitos;
            // The timestamp lets HayCantidadPendiente expire the pending prefix.
            _cantidadEscaneoPendienteUtc = DateTime.UtcNow;
        }

        private void ConsumirCantidadEscaneo()
        {
            // Resets the multiplier to 1 without a notice, and only when it is above 1, which
            // avoids needless refreshes.
            if (_cantidadEscaneoMultiplicador > 1)
            {
                FijarCantidadEscaneo(1, avisar: false);
            }
        }

        private void LimpiarCantidadPendiente()
        {
            _cantidadEscaneoPendiente = null;
            _cantidadEscaneoPendienteUtc = DateTime.MinValue;
        }

        private bool HayCantidadPendiente()
        {
            if (string.IsNullOrEmpty(_cantidadEscaneoPendiente))
            {
                return false;
            }

            // A pending prefix older than CANTIDAD_ESCANEO_PENDIENTE_MS is cleared as a side
            // effect, and the method reports that nothing is pending.
            if ((DateTime.UtcNow - _cantidadEscaneoPendienteUtc).TotalMilliseconds > CANTIDAD_ESCANEO_PENDIENTE_MS)
            {
                LimpiarCantidadPendiente();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Cierra el atajo de cantidad al recibir el asterisco, tomando los dígitos
        /// del buffer interno o de la captura global.
        /// </summary>
        private void CerrarCantidadConAsterisco()
        {
            // An asterisk within 500 ms of an applied shortcut is ignored, so a doubled or
            // repeated asterisk does not apply it again.
            if ((DateTime.UtcNow - _ultimoAtajoCantidadUtc).TotalMilliseconds < 500)
            {
                return;
            }

            // Both sources are drained whatever happens next, and the internal buffer takes
            // precedence over the global capture.
            string enBufferInterno = _scanBuffer.Length > 0 ? _scanBuffer.ToString().Trim() : null;
            _scanBuffer.Clear();
            _scanCompletionTimer.Stop();
            _lastKeystrokeUtc = DateTime.MinValue;

            string enRespaldoGlobal = null;
            if (!_globalScanCaptura.Vacia)
            {
                enRespaldoGlobal = _globalScanCaptura.Cerrar(out _);
                _globalScanTimer?.Stop();
            }

            if (ScanQuantityShortcut.EsPrefijoDeCantidad(enBufferInterno))
            {
                RecordarCantidadPendiente(enBufferInterno);
            }
            else if (ScanQuantityShortcut.EsPrefijoDeCantidad(enRespaldoGlobal))
            {
                RecordarCantidadPendiente(enRespaldoGlobal);
            }

            AppLog.Info("Ventas", "AtajoCantidad", "Cierre del atajo de cantidad con el asterisco.",
                HayCantidadPendiente() ? "CON_NUMERO" : "SIN_NUMERO",
                extra: new Dictionary<string, string>
                {
                    ["EnBuffer"] = enBufferInterno,
                    ["EnRespaldo"] = enRespaldoGlobal,
                    ["Pendiente"] = _cantidadEscaneoPendiente
                });

            // This check applies the expiry again. The pending digits plus "*", for example "3"
            // becomes "3*", go through the normal shortcut parser, and the timestamp is set first
            // so the 500 ms guard covers this application.
            if (HayCantidadPendiente())
            {
                string ticket = _cantidadEscaneoPendiente + "*";
                LimpiarCantidadPendiente();
                _ultimoAtajoCantidadUtc = DateTime.UtcNow;
                TryAplicarAtajoCantidadEscaneo(ticket);
            }
            else if ((DateTime.UtcNow - _ultimaAyudaCantidadUtc).TotalMilliseconds >= AYUDA_CANTIDAD_MS)
            {
                _ultimaAyudaCantidadUtc = DateTime.UtcNow;
                EnqueueSnackbar("Escribí primero el número y después * · ejemplo: 3*");
            }
        }

        private bool EsFocoDeLaVista(DependencyObject elemento)
        {
            // Walks up from the focused element; reaching this control means focus is inside the
            // view. Reaching a Popup ends the walk as outside, and a null element also returns
            // false.
            for (DependencyObject nodo = elemento; nodo != null; nodo = PadreParaFoco(nodo))
            {
                if (ReferenceEquals(nodo, this)) return true;
                if (nodo is System.Windows.Controls.Primitives.Popup) return false;
            }

            return false;
        }

        private static DependencyObject PadreParaFoco(DependencyObject nodo)
        {
            // Visual parents are used for Visuals and logical parents for other elements, such as
            // text content elements, which have no visual parent.
            return nodo is Visual
                ? VisualTreeHelper.GetParent(nodo)
                : LogicalTreeHelper.GetParent(nodo);
        }

        private static bool ShouldScopeProductosBySucursal()
        {
            return SucursalContextHelper.ShouldScopeOperationalDataBySucursal();
        }

        private static int GetScopedProductosSucursalId()
        {
            return SucursalContextHelper.GetScopedOperationalSucursalId();
        }

        private static string ProductosSucursalClause(string alias = "")
        {
            if (!ShouldScopeProductosBySucursal())
            {
                return string.Empty;
            }

            string prefix = string.IsNullOrWhiteSpace(alias) ? string.Empty : alias + ".";
            return $"COALESCE({prefix}SucursalId, 1) = @SucursalId";
        }

        private async Task<bool> TryProcesarAtajoFuncionAsync(Key key)
        {
            // Only unmodified F1 to F10 are handled. While one shortcut is still awaiting, further
            // function keys return false and fall through to normal handling.
            if (_procesandoAtajoFuncion || Keyboard.Modifiers != ModifierKeys.None ||
                key < Key.F1 || key > Key.F10)
            {
                return false;
            }

            _procesandoAtajoFuncion = true;
            try
            {
                // F1 and F10 open the same add-product flow, with false and true as the argument.
                switch (key)
                {
                    case Key.F1:
                        await AbrirAgregarProductoInternalAsync(false);
                        return true;
                    case Key.F2:
                        await IngresoManualAsync();
                        return true;
                    case Key.F3:
                        await AplicarAjusteAsync();
                        return true;
                    case Key.F4:
                        await ToggleEsperaAsync(null);
                        return true;
                    case Key.F5:
                        await OnChangeCurrencyAsync();
                        return true;
                    case Key.F6:
                        await EditarPrecioAsync();
                        return true;
                    case Key.F7:
                        await CobrarVentaAsync();
                        return true;
                    case Key.F8:
                        await GestionarPresupuestoAsync();
                        return true;
                    case Key.F9:
                        await MostrarControlCajaAsync(null);
                        return true;
                    case Key.F10:
                        await AbrirAgregarProductoInternalAsync(true);
                        return true;
                    default:
                        return false;
                }
            }
            finally
            {
                // The flag is always cleared and focus returned to the scanner, even when the
                // action throws.
                _procesandoAtajoFuncion = false;
                ReenfocarParaScanner();
            }
        }

        /// <summary>
        /// Un lector USB escribe al control que tiene el foco. Cuando la caja busca
        /// un cliente o edita un precio, esos caracteres pertenecen al TextBox y no
        /// deben convertirse en una venta. En la grilla de cantidades una celda
        /// cuenta como entrada de texto solo mientras se la está editando.
        /// </summary>
        private bool EsEntradaTextoActiva(object originalSource)
        {
            // A read-only TextBox does not count as editable, and an editable ComboBox counts only
            // while it holds keyboard focus.
            if (originalSource is TextBox textBox)
            {
                return !textBox.IsReadOnly;
            }

            if (originalSource is PasswordBox)
            {
                return true;
            }

            if (originalSource is ComboBox comboBox && comboBox.IsEditable)
            {
                return comboBox.IsKeyboardFocusWithin;
            }

            // A grid cell counts while it is in edit mode, or while its editable TextBox content
            // holds keyboard focus.
            if (originalSource is DataGridCell cell)
            {
                if (cell.IsEditing)
                {
                    return true;
                }

                return cell.Content is TextBox cellTextBox &&
                    !cellTextBox.IsReadOnly &&
                    cellTextBox.IsKeyboardFocusWithin;
            }

            return false;
        }

        /// <summary>
        /// Runs in this order: Enter suppression, auto-repeat, function keys, editable fields,
        /// terminators, then the quantity and clearing keys. Returning early at any step skips the
        /// later ones.
        /// </summary>
        private async void Root_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // El Enter que cerró un escaneo ocurre algunos milisegundos después del
            // último carácter. Si ese Enter tecleado a mano llegara a un Button o al
            // DataGrid, podría duplicar una acción mientras el scanner sigue operando.
            if (e.Key == Key.Enter && DateTime.UtcNow < _suppressEnterUntilUtc)
            {
                e.Handled = true;
                return;
            }
            // Auto-repeated keys are ignored entirely, so holding a key neither repeats a function
            // key nor fills the buffer.
            if (e.IsRepeat) return;
            // WPF reports F10 as Key.System, so SystemKey is used to let F10 match.
            if (await TryProcesarAtajoFuncionAsync(e.Key == Key.System ? e.SystemKey : e.Key))
            {
                e.Handled = true;
                return;
            }
            if (EsEntradaTextoActiva(e.OriginalSource))
            {
                // El escaneo no justifica robarle keyboard focus a un control editable
                // (cliente, efectivo u observación) para procesarlo por el carril USB.
                _scanBuffer.Clear();
                return;
            }

            // Wedge USB con Enter o Tab terminal: el buffer ya trae el código completo,
            // se procesa antes de enrutar la tecla a los controles del panel.
            if (e.Key == Key.Enter || e.Key == Key.Tab)
            {
                string codigo = _scanBuffer.ToString().Trim();
                _scanBuffer.Clear();
                _scanCompletionTimer.Stop();
                _lastKeystrokeUtc = DateTime.MinValue;
                if (!string.IsNullOrWhiteSpace(codigo))
                {
                    e.Handled = true;
                    try
                    {
                        await ProcesarEntradaEscaneoAsync(codigo);
                    }
                    catch (Exception ex)
                    {
                        Msg("Error al procesar código de barras: " + ex.Message, "Ventas", MessageBoxImage.Information);
                    }
                }
                return;
            }

            // El asterisco del teclado numérico cierra el atajo de cantidad con lo
            // que haya en el buffer.
            if (e.Key == Key.Multiply)
            {
                // Example: buffer "3" gives "3*". The buffer is cleared either way, and the key is
                // marked handled only if the shortcut parsed.
                string ticket = _scanBuffer.ToString().Trim() + "*";
                _scanBuffer.Clear();
                _scanCompletionTimer.Stop();
                _lastKeystrokeUtc = DateTime.MinValue;
                if (TryAplicarAtajoCantidadEscaneo(ticket))
                {
                    e.Handled = true;
                }
                return;
            }

            // Algunos lectores entregan el asterisco como Add u OemPlus.
            if (e.Key == Key.Add || e.Key == Key.OemPlus)
            {
                // Add and OemPlus are intercepted only when a quantity is pending or the buffer
                // holds a quantity prefix; otherwise they pass through.
                if (HayCantidadPendiente() || ScanQuantityShortcut.EsPrefijoDeCantidad(_scanBuffer.ToString()))
                {
                    e.Handled = true;
                    CerrarCantidadConAsterisco();
                    return;
                }
            }

            if (e.Key == Key.Back || e.Key == Key.Escape)
            {
                _scanBuffer.Clear();
                _scanCompletionTimer.Stop();
                _lastKeystrokeUtc = DateTime.MinValue;

                // Escape también descarta un multiplicador temporal.
                if (e.Key == Key.Escape && _cantidadEscaneoMultiplicador > 1)
                {
                    FijarCantidadEscaneo(1, avisar: true);
                    e.Handled = true;
                }
            }
        }

        private void Root_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            // The key-up of a suppressed Enter is swallowed as well, so no control reacts to the
            // release.
            if (e.Key == Key.Enter && DateTime.UtcNow < _suppressEnterUntilUtc)
            {
                e.Handled = true;
            }
        }

        private void Root_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (EsEntradaTextoActiva(e.OriginalSource))
            {
                // Mientras el operador escribe en un campo, el buffer del escáner
                // se descarta.
                _scanBuffer.Clear();
                _scanCompletionTimer.Stop();
                _lastKeystrokeUtc = DateTime.MinValue;
                return;
            }

            if (string.IsNullOrEmpty(e.Text)) return;
            // Control characters, such as a carriage return delivered as text, are removed before
            // buffering.
            string chars = new string(e.Text.Where(ch => !char.IsControl(ch)).ToArray());
            if (string.IsNullOrEmpty(chars)) return;

            // El asterisco sólo se absorbe cuando el buffer está vacío o contiene
            // un prefijo de cantidad plausible.
            if (chars == "*" && (_scanBuffer.Length == 0 ||
                ScanQuantityShortcut.EsPrefijoDeCantidad(_scanBuffer.ToString())))
            {
                e.Handled = true;
                CerrarCantidadConAsterisco();
                return;
            }

            DateTime ahora = DateTime.UtcNow;
            // A buffer holding a quantity prefix survives a pause of up to
            // CANTIDAD_ESCANEO_PENDIENTE_MS before a non-digit arrives. In every other case, a gap
            // longer than SCAN_INTERCHAR_RESET_MS starts a fresh buffer.
            double pauseMs = !chars.Any(char.IsDigit) && ScanQuantityShortcut.EsPrefijoDeCantidad(_scanBuffer.ToString())
                ? CANTIDAD_ESCANEO_PENDIENTE_MS
                : SCAN_INTERCHAR_RESET_MS;
            if (_scanBuffer.Length > 0 && (ahora - _lastKeystrokeUtc).TotalMilliseconds > pauseMs)
            {
                _scanBuffer.Clear();
            }
            _lastKeystrokeUtc = ahora;
            _scanBuffer.Append(chars);

            // The completion timer restarts on every character, so it measures silence after the
            // last one.
            _scanCompletionTimer.Stop();
            _scanCompletionTimer.Start();
            e.Handled = true;
        }

        private async void ScanCompletionTimer_Tick(object sender, EventArgs e)
        {
            _scanCompletionTimer.Stop();

            // Algunos lectores USB no emiten Enter propiamente dicho; el buffer se cierra
            // cuando el bloque completo lleva un silencio acumulado mayor al inter-char.
            if (_scanBuffer.Length > 0 && _lastKeystrokeUtc != DateTime.MinValue &&
                (DateTime.UtcNow - _lastKeystrokeUtc).TotalMilliseconds < SCAN_COMPLETION_IDLE_MS)
            {
                _scanCompletionTimer.Start();
                return;
            }

            string codigo = _scanBuffer.ToString().Trim();
            _scanBuffer.Clear();
            _lastKeystrokeUtc = DateTime.MinValue;

            if (string.IsNullOrWhiteSpace(codigo))
            {
                return;
            }

            // A buffer holding only a quantity prefix is not looked up as a product. It is kept as
            // pending so an asterisk typed shortly after completes the shortcut.
            if (ScanQuantityShortcut.EsPrefijoDeCantidad(codigo))
            {
                RecordarCantidadPendiente(codigo);
                return;
            }

            try
            {
                await ProcesarEntradaEscaneoAsync(codigo);
            }
            catch (Exception ex)
            {
                Msg("Error al procesar código de barras: " + ex.Message, "Ventas", MessageBoxImage.Information);
            }
        }
    }
}
