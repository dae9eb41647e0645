/*
 * Lets the user pick a date range of log files and send them as a diagnostic report, keeping the
 * attachment under a 20 MB cap. RefreshFiles rebuilds the list for the chosen range: files whose
 * names start with "log-" become checkable LogFileItem rows, and every other file in the range is
 * kept aside and always attached. Each checkbox change raises PropertyChanged, which leads to
 * UpdateTotals, which recomputes the size and enables or disables Send. On load, a live version
 * check may show a banner suggesting an update. The _isSending flag, set only through
 * SetBusyState, blocks closing, re-sending and the banner's update action while a send is running.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;
using sistemaStock.Helpers;

namespace sistemaStock.Ventanas
{
    public partial class EnviarDiagnosticoWindow : Window
    {
        // Bloqueo preventivo: no generar un mail que rebote del lado del proveedor.
        private const long MaxSizeBytes = 20L * 1024 * 1024;

        /// <summary>
        /// Bound to the list box; holds only the "log-" files of the current range, each with
        /// Item_PropertyChanged attached so selection changes update the totals.
        /// </summary>
        private readonly ObservableCollection<LogFileItem> _items = new();
        // Extras silenciosos: archivos del rango que no son logs diarios
        // -> entran en el adjunto pero no se listan.
        private readonly List<FileInfo> _extrasSilenciosos = new();
        /// <summary>
        /// True only between the two SetBusyState calls of a send; read by the close, cancel, send
        /// and banner handlers to refuse work while busy.
        /// </summary>
        private bool _isSending;
        /// <summary>
        /// Loaded can fire more than once for a WPF window, for example when it is re-shown, so
        /// this limits the version check to the first time.
        /// </summary>
        private bool _versionBannerChecked;

        public EnviarDiagnosticoWindow()
        {
            InitializeComponent();
            lstLogs.ItemsSource = _items;
            // These dates are replaced at once by ApplyShortcut(3), which sets the same range and
            // also fills and preselects the list.
            dpDesde.SelectedDate = DateTime.Today.AddDays(-3);
            dpHasta.SelectedDate = DateTime.Today;
            // Since ApplyShortcut detaches and then reattaches Fechas_Changed, the handler ends up
            // attached exactly once to each picker.
            ApplyShortcut(3); // resalta "Ultimos 3 dias" y aplica el filtro inicial
            Loaded += EnviarDiagnosticoWindow_Loaded;
        }

        // Cartel de aviso: la misma comprobacion de version que hace el login,
        // para que quien reporta algo sepa que tal vez ya este resuelto en una
        // version nueva. La consulta es en vivo (nunca se reutiliza el resultado
        // del startup): el aviso importa justo mientras la app esta abierta.
        private async void EnviarDiagnosticoWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (_versionBannerChecked)
            {
                return;
            }
            _versionBannerChecked = true;
            await RefrescarAvisoDeVersionAsync();
        }

        private async Task RefrescarAvisoDeVersionAsync()
        {
            try
            {
                var (hayNovedad, versionDisponible, _, versionActual) = await UpdateChecker.CheckForUpdatesAsync();
                // The banner shows only when an update is flagged and a non-blank version string
                // came back, so a flag without a version keeps it hidden.
                var hayNovedadTexto = hayNovedad && !string.IsNullOrWhiteSpace(versionDisponible);
                AplicarAvisoDeVersion(hayNovedadTexto, versionActual, versionDisponible);
            }
            catch (Exception ex)
            {
                // El aviso es informativo: que falle la consulta no puede molestar
                // ni impedir armar el diagnostico.
                AppLog.Advertencia(
                    modulo: "Diagnostico",
                    accion: "AvisoVersion",
                    descripcion: "No se pudo comprobar si hay una actualización disponible al enviar un diagnóstico.",
                    resultado: "SIN_DATO",
                    extra: new Dictionary<string, string> { ["Error"] = ex.Message });
                // On any failure the banner is hidden instead of left showing a stale state from
                // an earlier check.
                AplicarAvisoDeVersion(false, null, null);
            }
        }

        private void AplicarAvisoDeVersion(bool hayNovedad, string? versionActual, string? versionDisponible)
        {
            // Returns without touching the UI if the banner element is not available.
            if (bdVersionBanner == null)
            {
                return;
            }
            if (!hayNovedad)
            {
                bdVersionBanner.Visibility = Visibility.Collapsed;
                return;
            }

            var esDemo = Application.Current is App app && app.IsDemo;
            var (titulo, cuerpo) = BuildVersionBannerText(versionActual, versionDisponible, esDemo);
            txtVersionBannerTitle.Text = titulo;
            txtVersionBannerBody.Text = cuerpo;
            bdVersionBanner.Visibility = Visibility.Visible;
            // The banner can appear while a send is running, because the check is async, so its
            // actions start disabled in that case.
            panelVersionBannerActions.IsEnabled = !_isSending;

            AppLog.Info(
                modulo: "Diagnostico",
                accion: "AvisoVersion",
                descripcion: "Se avisó que hay una actualización disponible antes de enviar el diagnóstico.",
                resultado: "AVISADO",
                extra: new Dictionary<string, string?>
                {
                    ["CurrentVersion"] = versionActual,
                    ["LatestVersion"] = versionDisponible
                });
        }

        private async void BtnVersionBannerUpdate_Click(object sender, RoutedEventArgs e)
        {
            // When the guard reports Skipped, the click is dropped before any other check.
            using var accionUnica = ButtonActionGuard.Enter(sender, "Buscar actualizaciones desde el diagnóstico");
            if (accionUnica.Skipped)
            {
                return;
            }
            // Durante un envio la ventana queda ocupada:
            // no se inicia la actualizacion encima de eso.
            if (_isSending)
            {
                return;
            }
            AppLog.Info(
                modulo: "Diagnostico",
                accion: "AvisoVersionAccion",
                descripcion: "El usuario buscó actualizaciones desde el aviso de versión del diagnóstico.");
            await UpdateChecker.PromptIfUpdateAvailableManualAsync(this);
            // Re-queries after the prompt so the banner disappears if the user has meanwhile
            // updated, or stays if they declined.
            await RefrescarAvisoDeVersionAsync();
        }

        // Textos del cartel de aviso, separados del handler.
        internal static (string titulo, string cuerpo) BuildVersionBannerText(string? versionActual, string? versionDisponible, bool esDemo)
        {
            var titulo = string.IsNullOrWhiteSpace(versionDisponible)
                ? "Hay una versión más nueva de PRIRATO disponible"
                : $"Hay una versión más nueva de PRIRATO ({versionDisponible.Trim()})";
            var cuerpo = (string.IsNullOrWhiteSpace(versionActual)
                    ? string.Empty
                    : $"Estás usando la {versionActual.Trim()}. ")
                + "Puede que lo que querés reportar ya esté resuelto ahí, así que conviene actualizar antes de enviarlo. "
                + "Podés enviar este diagnóstico igual.";
            if (esDemo)
            {
                // Appended last, so in demo mode it always ends the body text.
                cuerpo += " Con una licencia Demo la actualización no se instala; necesitás una licencia Full.";
            }
            return (titulo, cuerpo);
        }

        private void ApplyShortcut(int dias)
        {
            var hoy = DateTime.Today;
            // Detached while both dates are set, so neither assignment runs Fechas_Changed; that
            // would refresh the list twice and clear the highlight this method is about to apply.
            dpDesde.SelectedDateChanged -= Fechas_Changed;
            dpHasta.SelectedDateChanged -= Fechas_Changed;
            try
            {
                dpDesde.SelectedDate = hoy.AddDays(-dias);
                dpHasta.SelectedDate = hoy;
                // Rebuilds the list first, then checks every item; each IsSelected change runs
                // UpdateTotals through Item_PropertyChanged, and the call below makes sure the
                // totals are right even when the list is empty.
                RefreshFiles();
                // Los atajos preseleccionan todo lo del rango.
                foreach (var item in _items)
                {
                    item.IsSelected = true;
                }
                UpdateTotals();
            }
            finally
            {
                dpDesde.SelectedDateChanged += Fechas_Changed;
                dpHasta.SelectedDateChanged += Fechas_Changed;
            }
            // Only 0 and 7 have their own buttons; any other day count, including the initial 3,
            // highlights the three-day button.
            var activeBtn = dias switch { 0 => BtnHoy, 7 => BtnSemana, _ => Btn3Dias };
            HighlightActiveShortcut(activeBtn);
        }

        /// <summary>
        /// Una seleccion manual de fechas NO es un atajo: se limpia el resaltado
        /// para no mostrar un atajo que ya no corresponde.
        /// </summary>
        private void Fechas_Changed(object? sender, EventArgs e)
        {
            RefreshFiles();
            ClearShortcutHighlight();
        }

        private void ShortcutFecha_Click(object sender, RoutedEventArgs e)
        {
            // The day count comes from the button's Tag; a missing or non-numeric Tag makes the
            // click do nothing.
            if (sender is Button btn
                && btn.Tag is string tag
                && int.TryParse(tag, out var dias))
            {
                ApplyShortcut(dias);
            }
        }

        /// <summary>
        /// Resalta el boton del atajo activo con los pinceles del boton primario
        /// del tema; los demas atajos vuelven a sus valores por defecto.
        /// </summary>
        private void HighlightActiveShortcut(Button activeBtn)
        {
            foreach (var btn in new[] { BtnHoy, Btn3Dias, BtnSemana })
            {
                // ClearValue drops the local value, so each button falls back to its style's
                // brushes.
                btn.ClearValue(Control.BackgroundProperty);
                btn.ClearValue(Control.ForegroundProperty);
            }
            if (activeBtn != null)
            {
                // SetResourceReference keeps following the brush resource, so a theme change also
                // recolours the active button.
                activeBtn.SetResourceReference(Control.BackgroundProperty, "AppPrimaryButtonBackgroundBrush");
                activeBtn.SetResourceReference(Control.ForegroundProperty, "AppPrimaryButtonForegroundBrush");
            }
        }

        private void ClearShortcutHighlight()
        {
            BtnHoy.ClearValue(Control.BackgroundProperty);
            Btn3Dias.ClearValue(Control.BackgroundProperty);
            BtnSemana.ClearValue(Control.BackgroundProperty);
            BtnHoy.ClearValue(Control.ForegroundProperty);
            Btn3Dias.ClearValue(Control.ForegroundProperty);
            BtnSemana.ClearValue(Control.ForegroundProperty);
        }

        private void RefreshFiles()
        {
            // Handlers of the old items are removed before clearing so that discarded items no
            // longer call UpdateTotals.
            foreach (var item in _items)
            {
                item.PropertyChanged -= Item_PropertyChanged;
            }
            _items.Clear();
            _extrasSilenciosos.Clear();
            // A cleared picker falls back to the default range of the last three days up to today.
            var desde = dpDesde.SelectedDate?.Date ?? DateTime.Today.AddDays(-3);
            var hasta = dpHasta.SelectedDate?.Date ?? DateTime.Today;
            if (desde > hasta)
            {
                (desde, hasta) = (hasta, desde); // orden invertido -> se corrige
            }
            var files = AppLog.ListLogFiles(desde, hasta);

            // Dos pasos: primero construir los items con su fecha real (del
            // nombre del archivo o, si no tiene fecha, de su LastWriteTime),
            // y recien despues numerar por duplicado.
            var dated = new List<(LogFileItem item, DateTime date)>();
            foreach (var f in files)
            {
                // The prefix test ignores case, so "LOG-..." is also listed; any other file in the
                // range is attached but never shown or selectable.
                if (!f.Name.StartsWith("log-", StringComparison.OrdinalIgnoreCase))
                {
                    // Archivo que no es log diario: va al adjunto sin listarse.
                    _extrasSilenciosos.Add(f);
                    continue;
                }
                var item = new LogFileItem(f);
                item.PropertyChanged += Item_PropertyChanged;
                _items.Add(item);
                var parsed = AppLog.ParseLogDate(f.Name);
                // When no date can be read from the name, the file's last write date is used, so
                // such files still group by day.
                var date = parsed.HasValue ? parsed.Value : f.LastWriteTime.Date;
                dated.Add((item, date));
            }
            // Items with the same day are numbered in listing order, for example three files of
            // 12/03 become "Diagnóstico del 12/03/2025 (1)", "(2)" and "(3)", while a file alone
            // on its day gets no suffix.
            foreach (var grupo in dated.GroupBy(p => p.date.Date).ToList())
            {
                var n = 1;
                foreach (var pair in grupo)
                {
                    var sufijo = grupo.Count() > 1 ? $" ({n})" : string.Empty;
                    pair.item.DisplayName = $"Diagnóstico del {pair.date:dd/MM/yyyy}{sufijo}";
                    n++;
                }
            }

            // The empty-state label depends only on listed items; hidden extras alone still show
            // it.
            lblSinLogs.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            UpdateTotals();
        }

        private void Item_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(LogFileItem.IsSelected))
            {
                UpdateTotals();
            }
        }

        /// <summary>
        /// Total y limite: los items tildados MAS los extras silenciosos
        /// (archivos que no son logs diarios), porque esos siempre viajan en
        /// el adjunto aunque no se listen.
        /// </summary>
        private void UpdateTotals()
        {
            // Extras count even when nothing is checked. For example, 15 MB of checked logs plus 6
            // MB of extras makes 21 MB, which is above MaxSizeBytes, so the limit warning shows
            // and Send is disabled.
            var totalBytes = _items.Where(i => i.IsSelected).Sum(i => i.SizeBytes)
                           + _extrasSilenciosos.Sum(f => f.Length);
            // The "20 MB" in the text is written out by hand and matches MaxSizeBytes.
            lblTotal.Text = $"Total a enviar: {FormatBytes(totalBytes)} / 20 MB";

            var excede = totalBytes > MaxSizeBytes;
            lblLimite.Visibility = excede ? Visibility.Visible : Visibility.Collapsed;

            // At least one listed item must be checked; the extras alone never enable sending.
            btnEnviar.IsEnabled = !_isSending
                && _items.Any(i => i.IsSelected)
                && !excede;
        }

        private async void Enviar_Click(object sender, RoutedEventArgs e)
        {
            if (_isSending)
            {
                return;
            }
            var files = _items.Where(i => i.IsSelected).Select(i => i.FileInfo).ToList();
            if (files.Count == 0)
            {
                CustomMessageBox.Show("Selecciona al menos un diagnóstico para enviar.",
                    "Diagnostico", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Seleccion + extras silenciosos (archivos que no son logs diarios):
            // el adjunto viaja completo.
            var attachments = files.Concat(_extrasSilenciosos).ToList();

            // Progress<T> captures the UI synchronization context when it is built here, so status
            // reports from the send run SetBusyStatus on the UI thread.
            var progress = new Progress<string>(SetBusyStatus);
            SetBusyState(true, "Preparando envio...", "Validando conexion y preparando archivos adjuntos...");
            try
            {
                // If this call throws, the finally block still clears the busy state and the
                // exception leaves the async void handler.
                var result = await DiagnosticReportHelper.SendDiagnosticReportAsync(attachments, txtDescripcion.Text, progress);
                var icon = result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning;
                CustomMessageBox.Show(result.Message, "Diagnostico", MessageBoxButton.OK, icon);
                if (result.Success)
                {
                    AppLog.Info(
                        modulo: "Diagnostico",
                        accion: "EnvioDiagnostico",
                        descripcion: "Envio manual finalizado.",
                        resultado: "OK");
                    // Busy state must be cleared before Close, because OnClosing cancels the close
                    // while _isSending is true.
                    SetBusyState(false);
                    Close();
                }
            }
            finally
            {
                // After a failed send the window stays open with the selection intact, so the user
                // can retry.
                SetBusyState(false);
            }
        }

        private void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            if (_isSending)
            {
                return; // no se puede cerrar mientras envia
            }
            Close();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            if (_isSending)
            {
                // Blocks every close path, including the title bar button, for as long as a send
                // runs.
                e.Cancel = true; // no se puede cerrar mientras envia
                return;
            }
            base.OnClosing(e);
        }

        private void SetBusyState(bool isBusy, string? title = null, string? status = null)
        {
            _isSending = isBusy;
            BusyOverlay.Visibility = isBusy ? Visibility.Visible : Visibility.Collapsed;
            BusyOverlay.IsHitTestVisible = isBusy;
            // Title and status change only when given; going idle without them restores the
            // default texts, so the next busy period starts from those.
            if (!string.IsNullOrWhiteSpace(title))
            {
                txtBusyTitle.Text = title;
            }
            else if (!isBusy)
            {
                txtBusyTitle.Text = "Enviando diagnostico...";
            }
            if (!string.IsNullOrWhiteSpace(status))
            {
                txtBusyStatus.Text = status;
            }
            else if (!isBusy)
            {
                txtBusyStatus.Text = "Preparando archivos adjuntos...";
            }
            dpDesde.IsEnabled = !isBusy;
            dpHasta.IsEnabled = !isBusy;
            lstLogs.IsEnabled = !isBusy;
            txtDescripcion.IsEnabled = !isBusy;
            // Uses the same rule as UpdateTotals: not busy, something checked, and the total,
            // extras included, at or under the cap.
            btnEnviar.IsEnabled = !isBusy && _items.Any(i => i.IsSelected)
                && (_items.Where(i => i.IsSelected).Sum(i => i.SizeBytes)
                    + _extrasSilenciosos.Sum(f => f.Length) <= MaxSizeBytes);
        }

        private void SetBusyStatus(string message)
        {
            // Blank progress messages are ignored and the previous status stays.
            if (!string.IsNullOrWhiteSpace(message))
            {
                txtBusyStatus.Text = message;
            }
        }

        /// <summary>
        /// Binary units, two decimals in the current culture: 1536 gives "1.50 KB" or "1,50 KB",
        /// and 1023 gives "1023 B".
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes >= 1024 * 1024)
            {
                return $"{bytes / (1024.0 * 1024.0):F2} MB";
            }
            if (bytes >= 1024)
            {
                return $"{bytes / 1024.0:F2} KB";
            }
            return $"{bytes} B";
        }
    }

    /// <summary>
    /// Item de la lista de diagnosticos: un log por dia + CheckBox de seleccion.
    /// El rango ya filtro por fecha, asi que no hay indicador de relevancia.
    /// </summary>
    public sealed class LogFileItem : INotifyPropertyChanged
    {
        private bool _isSelected;

        /// <summary>
        /// Written by RefreshFiles after the item is added; the property raises no change
        /// notification.
        /// </summary>
        public string DisplayName { get; set; } = string.Empty;

        public LogFileItem(FileInfo fileInfo)
        {
            FileInfo = fileInfo;
            // The size is read once here; later growth of the file does not change the totals
            // until the list is rebuilt.
            SizeBytes = fileInfo.Length;
        }

        public FileInfo FileInfo { get; }

        public long SizeBytes { get; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Raises the event only on a real change, so re-checking an item that is already
                // checked does not recompute the totals.
                if (value == _isSelected) return;
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Same thresholds and format as the window's FormatBytes.
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes >= 1024 * 1024)
            {
                return $"{bytes / (1024.0 * 1024.0):F2} MB";
            }
            if (bytes >= 1024)
            {
                return $"{bytes / 1024.0:F2} KB";
            }
            return $"{bytes} B";
        }
    }
}
