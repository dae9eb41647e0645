/*
 * Small modal window that asks for a cash amount either to open a cash session or to close one,
 * built only through its two factory methods over a private constructor. The closing variant can
 * show the expected amount, a live difference and an observation box that becomes required when
 * the count does not match. In blind-count mode it hides the expected amount and the box stays
 * empty. UpdateDifferenceState recomputes the difference on construction and on every text change,
 * and the confirm button repeats the same rounding and tolerance check before accepting. The
 * caller reads SelectedAction, MontoIngresado and ObservacionIngresada after the dialog closes.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using sistemaStock.Helpers;

namespace sistemaStock.Ventanas
{
    public partial class CajaSesionRapidaWindow : Window
    {
        /// <summary>
        /// The difference is rounded to two decimals before this test, so any nonzero result is at
        /// least 0.01 and exceeds 0.009; a count of 100.004 against 100 rounds to 0.00 and is
        /// accepted, while 100.005 rounds away from zero to 0.01 and needs an observation.
        /// </summary>
        private static readonly decimal DifferenceTolerance = 0.009m;

        private readonly decimal? _montoEsperado;
        private readonly bool _requiereObservacionSiDifiere;
        private readonly bool _arqueoCiego;

        /// <summary>
        /// Defaults to Cancel so closing through the title bar, without any button, still reports
        /// Cancel.
        /// </summary>
        public CajaSesionRapidaAction SelectedAction { get; private set; } = CajaSesionRapidaAction.Cancel;
        public decimal MontoIngresado { get; private set; }
        public string? ObservacionIngresada { get; private set; }

        private CajaSesionRapidaWindow(
            string title,
            string descripcion,
            string montoLabel,
            string confirmText,
            decimal montoInicial,
            string montoHint,
            decimal? montoEsperado = null,
            string? secondaryActionText = null,
            bool requiereObservacionSiDifiere = false,
            bool arqueoCiego = false)
        {
            InitializeComponent();
            _montoEsperado = montoEsperado;
            _requiereObservacionSiDifiere = requiereObservacionSiDifiere;
            _arqueoCiego = arqueoCiego;

            Title = title;
            TxtTitulo.Text = title;
            TxtDescripcion.Text = descripcion;
            TxtMontoLabel.Text = montoLabel;
            TxtMontoHint.Text = montoHint;
            BtnConfirmar.Content = confirmText;
            // In blind mode the box starts empty so the expected amount is not given away;
            // otherwise the amount is shown with the es-AR decimal comma and no group separators,
            // so 1500.5 appears as "1500,5".
            TxtMonto.Text = arqueoCiego ? string.Empty : montoInicial.ToString("0.##", CultureInfo.GetCultureInfo("es-AR"));
            if (arqueoCiego)
            {
                TxtObservacionLabel.Text = "Observación (opcional)";
            }
            TxtObservacionHint.Visibility = _requiereObservacionSiDifiere ? Visibility.Visible : Visibility.Collapsed;

            if (!string.IsNullOrWhiteSpace(secondaryActionText))
            {
                BtnSecondary.Content = secondaryActionText;
                BtnSecondary.Visibility = Visibility.Visible;
            }

            // Only when an expected amount is supplied, which excludes opening and blind closing,
            // does the expected amount panel appear.
            if (_montoEsperado.HasValue)
            {
                ExpectedAmountPanel.Visibility = Visibility.Visible;
                TxtMontoEsperado.Text = _montoEsperado.Value.ToCurrencyClean(CultureInfo.GetCultureInfo("es-AR"));
            }

            Loaded += CajaSesionRapidaWindow_Loaded;
            ContentRendered += (_, _) => WindowWorkAreaHelper.EnsureVisible(this);
            // Run once here so the observation and difference panels start in the right state
            // before any text change.
            UpdateDifferenceState();
        }

        public static CajaSesionRapidaWindow CreateForOpening()
        {
            return new CajaSesionRapidaWindow(
                "Abrir caja",
                "Necesitás abrir una sesión de caja antes de cobrar ventas.",
                "Monto de apertura",
                "Abrir caja",
                0,
                "Podés ingresar 0 si empezás sin efectivo.");
        }

        /// <summary>
        /// Pre-fills the box with the expected amount, but in blind mode passes null as the
        /// expected amount, so no difference is shown and the observation is never required. The
        /// secondary button always appears and lets the caller continue while leaving the session
        /// open.
        /// </summary>
        public static CajaSesionRapidaWindow CreateForClosing(string accion, string sucursal, string terminal, decimal montoEsperado, bool arqueoCiego = false)
        {
            var sucursalTerminal = SucursalContextHelper.GetSucursalTerminalParaMostrar(sucursal, terminal);
            var title = "Cerrar caja";
            var descripcion = $"Tenés una caja abierta en {sucursalTerminal}. Si querés {accion}, podés cerrarla ahora desde esta ventana. " +
                              "Contá solo el efectivo del cajón. Transferencias, tarjetas y Mercado Pago no se cuentan acá.";
            var montoLabel = "Efectivo contado";
            return new CajaSesionRapidaWindow(
                title,
                descripcion,
                montoLabel,
                "Cerrar caja",
                montoEsperado,
                "Si preferís, también podés dejar la caja abierta y continuar.",
                arqueoCiego ? null : montoEsperado,
                $"Dejar abierta y {accion}",
                requiereObservacionSiDifiere: !arqueoCiego,
                arqueoCiego: arqueoCiego);
        }

        private void CajaSesionRapidaWindow_Loaded(object sender, RoutedEventArgs e)
        {
            TxtMonto.Focus();
            TxtMonto.SelectAll();
            WindowWorkAreaHelper.EnsureVisible(this);
        }

        /// <summary>
        /// Accepts digits, '.' and ',' and a single '-' typed at caret position 0; one disallowed
        /// character rejects the whole text input.
        /// </summary>
        private void TxtMonto_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            var tb = sender as System.Windows.Controls.TextBox;
            foreach (char ch in e.Text)
            {
                if (ch == '-')
                {
                    bool alreadyHasMinus = tb?.Text.Contains('-') == true;
                    bool atStart = tb?.SelectionStart == 0;
                    if (alreadyHasMinus || !atStart) { e.Handled = true; return; }
                }
                else if (!char.IsDigit(ch) && ch != '.' && ch != ',')
                {
                    e.Handled = true;
                    return;
                }
            }
        }

        private void TxtMonto_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateDifferenceState();
        }

        private void UpdateDifferenceState()
        {
            // Without an expected amount there is nothing to compare, so the observation panel is
            // shown only in blind mode, where it is labelled optional, and hidden when opening.
            if (!_montoEsperado.HasValue)
            {
                ObservacionPanel.Visibility = _arqueoCiego ? Visibility.Visible : Visibility.Collapsed;
                return;
            }

            decimal montoActual;
            if (!NumberParsingHelper.TryParseDecimalFlexible(TxtMonto.Text, out montoActual))
            {
                // Text that does not parse shows "-" and hides the observation panel until the
                // amount becomes readable.
                TxtDiferencia.Text = "-";
                ObservacionPanel.Visibility = Visibility.Collapsed;
                return;
            }

            var diferencia = decimal.Round(montoActual - _montoEsperado.Value, 2, MidpointRounding.AwayFromZero);
            TxtDiferencia.Text = diferencia.ToCurrencyClean(CultureInfo.GetCultureInfo("es-AR"));
            ObservacionPanel.Visibility = diferencia != 0m && Math.Abs(diferencia) > DifferenceTolerance
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private void BtnConfirmar_Click(object sender, RoutedEventArgs e)
        {
            if (!NumberParsingHelper.TryParseDecimalFlexible(TxtMonto.Text, out var monto))
            {
                CustomMessageBox.Show("Ingresá un monto válido.", "Caja", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtMonto.Focus();
                TxtMonto.SelectAll();
                return;
            }

            // This is the same rounded comparison used for the panel, enforced here so a mismatch
            // cannot be confirmed with an empty observation.
            if (_requiereObservacionSiDifiere && _montoEsperado.HasValue)
            {
                var diferencia = decimal.Round(monto - _montoEsperado.Value, 2, MidpointRounding.AwayFromZero);
                if (diferencia != 0m && Math.Abs(diferencia) > DifferenceTolerance && string.IsNullOrWhiteSpace(TxtObservacion.Text))
                {
                    CustomMessageBox.Show("La observación es obligatoria cuando hay diferencia de caja.", "Caja", MessageBoxButton.OK, MessageBoxImage.Warning);
                    TxtObservacion.Focus();
                    return;
                }
            }

            MontoIngresado = monto;
            ObservacionIngresada = string.IsNullOrWhiteSpace(TxtObservacion.Text) ? null : TxtObservacion.Text.Trim();
            SelectedAction = CajaSesionRapidaAction.Confirm;
            // Setting DialogResult on a window opened with ShowDialog closes it, so no Close call
            // is needed here or in the other two buttons.
            DialogResult = true;
        }

        private void BtnSecondary_Click(object sender, RoutedEventArgs e)
        {
            SelectedAction = CajaSesionRapidaAction.Secondary;
            // Both the secondary and cancel buttons return false, so callers must tell them apart
            // through SelectedAction.
            DialogResult = false;
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            SelectedAction = CajaSesionRapidaAction.Cancel;
            DialogResult = false;
        }
    }
}
