/*
 * A WPF window that shows a QR charge for a fixed amount and keeps it current by calling a
 * supplied poll callback every three seconds. Every snapshot, whether polled, returned by cancel
 * or regenerate, or re-applied locally, goes through ApplySnapshot, which derives the window state
 * and toggles the QR card, printed-QR panel, result panel, buttons and notices from it. A
 * one-second timer refreshes the expiry countdown and a two-second timer closes the window after
 * approval. A shared _busy flag keeps polling, cancel and regenerate from overlapping, and Outcome
 * is set once, by CloseWith or by OnClosing, to report how the charge ended.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using sistemaStock.Helpers;
using sistemaStock.Models;
using QRCoder;
using MaterialDesignThemes.Wpf;

namespace sistemaStock.Ventanas;

/// <summary>
/// Presents a cashier-opened Mercado Pago Point QR charge.
///
/// The point of the screen is avoiding a blind wait: the cashier can cancel,
/// nudge the payer, regenerate an expired QR, or leave the checkout running in the
/// background while ordinary sales continue. This type only renders and
/// collects those decisions; the checkout engine owns the charge.
/// </summary>
public partial class MpQrCobroWindow : Window
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan ApprovedCloseDelay = TimeSpan.FromSeconds(2);

    private readonly MpQrCobroWindowOptions _options;
    private readonly DispatcherTimer _pollTimer = new() { Interval = PollInterval };
    private readonly DispatcherTimer _tickTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Started only on approval; its first tick calls CloseWith, which stops all timers, so it
    /// effectively fires once.
    /// </summary>
    private readonly DispatcherTimer _approvedTimer = new() { Interval = ApprovedCloseDelay };

    /// <summary>
    /// Last applied snapshot; the constructor applies one, so it is non-null from then on and
    /// BtnMostrarQr_Click can re-apply it.
    /// </summary>
    private MpQrCobroSnapshot? _snapshot;
    private QrWindowState _state = QrWindowState.Waiting;
    /// <summary>
    /// Payload currently drawn in ImgQr, kept so repeated polls carrying the same QR do not
    /// re-render the bitmap.
    /// </summary>
    private string? _renderedQr;
    /// <summary>
    /// Shared by polling and both button handlers, so only one remote call runs at a time; a poll
    /// tick during a cancel is simply skipped.
    /// </summary>
    private bool _busy;
    private bool _fullScreen;
    /// <summary>
    /// Set when the cashier asks to see a printed QR on screen, and reset by regenerate so a new
    /// printed code returns to the counter prompt.
    /// </summary>
    private bool _revealedOnScreen;
    /// <summary>
    /// Window style and state saved on entering full screen and restored on leaving it.
    /// </summary>
    private WindowStyle _previousStyle;
    private WindowState _previousState;

    public MpQrCobroWindow(MpQrCobroWindowOptions options)
    {
        InitializeComponent();
        _options = options ?? throw new ArgumentNullException(nameof(options));

        TxtImporte.Text = MpQrCheckoutRules.FormatAmount(options.Amount);

        BtnSegundoPlano.Visibility = options.AllowBackground
            ? Visibility.Visible : Visibility.Collapsed;
        // With the background button collapsed, the cancel button's margin is cleared.
        if (!options.AllowBackground)
            BtnCancelar.Margin = new Thickness(0);

        // Before Mercado Pago answers, the window is still counting down to the
        // creation deadline, so it must read as in progress rather than as a
        // QR that can already be paid.
        ApplySnapshot(new MpQrCobroSnapshot(PointCheckoutPhase.OrderCreated, options.Amount, null,
            null, null, null, null, null));

        // Failures are caught inside PollOnceAsync, apart from OutOfMemoryException, so this async
        // handler does not surface ordinary poll errors.
        _pollTimer.Tick += async (_, _) => await PollOnceAsync();
        _tickTimer.Tick += (_, _) => Tick(DateTimeOffset.UtcNow);
        _approvedTimer.Tick += (_, _) => CloseWith(MpQrCobroOutcome.Approved);
        Loaded += (_, _) =>
        {
            _pollTimer.Start();
            _tickTimer.Start();
            // Polls at once on load instead of waiting for the first three-second tick.
            _ = PollOnceAsync();
        };
        Closing += OnClosing;
        Closed += (_, _) => StopTimers();
    }

    /// <summary>
    /// How the charge ended while this window is open.
    /// </summary>
    public MpQrCobroOutcome Outcome { get; private set; } = MpQrCobroOutcome.Closed;

    /// <summary>
    /// Current visual state. Exposed for tests.
    /// </summary>
    public QrWindowState State => _state;

    /// <summary>
    /// Applies a snapshot as if the poll loop had produced it. Handlers and
    /// tests both use it, so their behaviour stays identical.
    /// </summary>
    public void ApplySnapshot(MpQrCobroSnapshot snapshot)
    {
        _snapshot = snapshot;
        _state = snapshot.WindowState;
        // Falls back to the requested amount when the snapshot reports zero or less.
        TxtImporte.Text = MpQrCheckoutRules.FormatAmount(snapshot.Amount > 0 ? snapshot.Amount : _options.Amount);
        TxtEstado.Text = MpQrCheckoutRules.StatusLine(_state, snapshot.PaymentNumber);

        var presentation = MpQrCheckoutRules.ResolveQrPresentation(
            _options.PreferPrinted, snapshot.QrMode, _state, _revealedOnScreen);
        var printed = presentation == MpQrPresentation.PrintedCounter;
        // Waiting and Unknown both keep the QR in view; any other state shows the result panel
        // instead.
        var pending = _state is QrWindowState.Waiting or QrWindowState.Unknown;

        // The on-screen code gives way to the "mostrar QR" prompt whenever it
        // is already printed on the counter, so the two never show together.
        QrCard.Visibility = pending && presentation != MpQrPresentation.PrintedCounter
            ? Visibility.Visible : Visibility.Collapsed;
        PanelImpreso.Visibility = printed ? Visibility.Visible : Visibility.Collapsed;
        BtnMostrarQr.Visibility = printed ? Visibility.Visible : Visibility.Collapsed;
        TxtImpresoOcupado.Visibility = presentation == MpQrPresentation.OnScreenCounterBusy
            ? Visibility.Visible : Visibility.Collapsed;

        PanelResultado.Visibility = pending ? Visibility.Collapsed : Visibility.Visible;
        if (pending)
            ShowQr(snapshot.QrData);
        else
            ShowResult(_state);

        var active = _state is QrWindowState.Waiting or QrWindowState.Unknown;
        var error = _state is QrWindowState.Rejected or QrWindowState.Expired or QrWindowState.Canceled;

        BtnSegundoPlano.Visibility = active && _options.AllowBackground ? Visibility.Visible : Visibility.Collapsed;
        BtnCancelar.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        BtnQrNuevo.Visibility = error ? Visibility.Visible : Visibility.Collapsed;
        BtnOtroMedio.Visibility = error ? Visibility.Visible : Visibility.Collapsed;

        // Nothing to enlarge once the payment is settled.
        BtnPantallaCompleta.Visibility = _state == QrWindowState.Approved
            ? Visibility.Collapsed : Visibility.Visible;

        TxtHibrido.Visibility = active && !printed && MpQrCheckoutRules.IsHybrid(snapshot.QrMode)
            ? Visibility.Visible : Visibility.Collapsed;

        // Unknown shows its own warning, Waiting leaves any existing notice (such as a poll
        // failure) in place, and every other state clears it.
        if (_state == QrWindowState.Unknown)
            ShowNotice("No pudimos confirmar el estado con Mercado Pago. Seguimos intentando; no cobres de otra forma todavía.");
        else if (_state != QrWindowState.Waiting)
            HideNotice();

        // Refreshes the countdown immediately so it matches the new state without waiting for the
        // next tick.
        Tick(DateTimeOffset.UtcNow);

        // The IsEnabled check stops repeated approved snapshots from restarting the two-second
        // delay.
        if (_state == QrWindowState.Approved && !_approvedTimer.IsEnabled)
            _approvedTimer.Start();
    }

    internal void Tick(DateTimeOffset now)
    {
        // A countdown appears only while Waiting and the snapshot carries an expiry; for example,
        // expiry 90 seconds away passes a 90-second span to FormatCountdown, and once it has
        // passed the text reads "Venciendo…" until a poll changes the state.
        if (_state == QrWindowState.Waiting && _snapshot?.ExpiresAt is { } expires)
        {
            var left = expires - now;
            TxtCuentaRegresiva.Text = left > TimeSpan.Zero
                ? "Vence en " + MpQrCheckoutRules.FormatCountdown(left)
                : "Venciendo…";
            TxtCuentaRegresiva.Visibility = Visibility.Visible;
        }
        else
        {
            TxtCuentaRegresiva.Visibility = Visibility.Collapsed;
        }
    }

    private void ShowQr(string? qrData)
    {
        // With no payload yet, the image is cleared and the generating label shown; _renderedQr is
        // cleared so the next real payload is drawn.
        if (string.IsNullOrWhiteSpace(qrData))
        {
            ImgQr.Source = null;
            _renderedQr = null;
            TxtGenerando.Visibility = Visibility.Visible;
            return;
        }

        TxtGenerando.Visibility = Visibility.Collapsed;
        if (string.Equals(_renderedQr, qrData, StringComparison.Ordinal))
            return;

        ImgQr.Source = RenderQr(qrData);
        _renderedQr = qrData;
    }

    private void ShowResult(QrWindowState state)
    {
        // The default arm covers Canceled and any other non-pending state.
        var (icon, brushKey, text) = state switch
        {
            QrWindowState.Approved => (PackIconKind.CheckCircle, "AppSuccessForegroundBrush", "Pago aprobado"),
            QrWindowState.Rejected => (PackIconKind.CloseCircle, "AppDangerForegroundBrush", "Pago rechazado"),
            QrWindowState.Expired => (PackIconKind.ClockAlertOutline, "AppWarningForegroundBrush", "El QR venció"),
            _ => (PackIconKind.CloseCircleOutline, "AppMutedTextBrush", "Cobro cancelado")
        };
        IconoResultado.Kind = icon;
        // A resource reference, not a fixed brush, so the colour follows later changes to that
        // resource.
        IconoResultado.SetResourceReference(Control.ForegroundProperty, brushKey);
        TxtResultado.Text = text;
    }

    private void ShowNotice(string text)
    {
        TxtAviso.Text = text;
        TxtAviso.Visibility = Visibility.Visible;
    }

    private void HideNotice()
    {
        TxtAviso.Text = string.Empty;
        TxtAviso.Visibility = Visibility.Collapsed;
    }

    internal static BitmapSource RenderQr(string content)
    {
        using var generator = new QRCodeGenerator();
        // Error-correction level M.
        using var data = generator.CreateQrCode(content, QRCodeGenerator.ECCLevel.M);

        var modules = data.ModuleMatrix;
        // Each module becomes an 8×8 pixel block; a 29-module matrix gives a 232-pixel square and
        // 232×232×4 bytes.
        var scale = 8;
        var size = modules.Count * scale;

        var pixels = new byte[size * size * 4];
        for (var y = 0; y < size; y++)
        {
            var row = modules[y / scale];
            for (var x = 0; x < size; x++)
            {
                var dark = row[x / scale];
                // Bgra32 order: blue, green and red get the same value (0 for dark, 255 for light)
                // and alpha is always opaque.
                var value = dark ? (byte)0 : (byte)255;
                var offset = (y * size + x) * 4;
                pixels[offset] = value;
                pixels[offset + 1] = value;
                pixels[offset + 2] = value;
                pixels[offset + 3] = 255;
            }
        }

        var bitmap = BitmapSource.Create(size, size, 96, 96,
            System.Windows.Media.PixelFormats.Bgra32, null, pixels, size * 4);
        // Freezing makes the bitmap immutable so it can be assigned to ImgQr without further
        // change tracking.
        bitmap.Freeze();
        return bitmap;
    }

    private async Task PollOnceAsync()
    {
        // Skips when another call is in flight, no poll callback was given, or an outcome has
        // already been chosen.
        if (_busy || _options.Poll == null || Outcome != MpQrCobroOutcome.Closed)
            return;
        // Terminal states end polling; the timer keeps ticking but each tick returns here.
        if (_state is QrWindowState.Approved or QrWindowState.Rejected
            or QrWindowState.Expired or QrWindowState.Canceled)
        {
            return;
        }

        _busy = true;
        try
        {
            var snapshot = await _options.Poll();
            // Re-checked after the await because the window may have been closed while the call
            // was pending.
            if (Outcome == MpQrCobroOutcome.Closed)
                ApplySnapshot(snapshot);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Only Waiting gets this notice; Unknown already shows its own warning.
            if (_state == QrWindowState.Waiting)
                ShowNotice("No pudimos consultar el estado. Seguimos intentando.");
            AppLog.Advertencia("MercadoPagoQr", "VentanaSondeo",
                "No se pudo consultar el estado del cobro con QR.",
                resultado: "FALLA",
                extra: new Dictionary<string, string?> { ["Error"] = ex.GetBaseException().Message });
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Async void as an event handler, so every ordinary exception is caught here rather than
    /// escaping to the dispatcher.
    /// </summary>
    private async void BtnCancelar_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _options.Cancel == null)
            return;

        _busy = true;
        BtnCancelar.IsEnabled = false;
        try
        {
            var result = await _options.Cancel();
            // The returned snapshot is applied even when the cancel did not succeed, since it
            // carries the current charge state.
            ApplySnapshot(result.Snapshot);
            // Only these outcomes need a notice; a successful cancel is already shown by the
            // result panel.
            if (result.Feedback is QrCancelFeedback.Failed or QrCancelFeedback.StillPending or QrCancelFeedback.NotAllowedKeepPending)
                ShowNotice(MpQrCheckoutRules.DescribeCancelResult(result.Feedback, result.Snapshot.ExpiresAt));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Uses the last known expiry because no new snapshot arrived.
            ShowNotice(MpQrCheckoutRules.DescribeCancelResult(QrCancelFeedback.Failed, _snapshot?.ExpiresAt));
            AppLog.Advertencia("MercadoPagoQr", "VentanaCancelar",
                "No se pudo cancelar el cobro con QR.",
                resultado: "FALLA",
                extra: new Dictionary<string, string?> { ["Error"] = ex.GetBaseException().Message });
        }
        finally
        {
            // Re-enabled in finally so the cashier can retry after a failure.
            BtnCancelar.IsEnabled = true;
            _busy = false;
        }
    }

    private async void BtnQrNuevo_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _options.Regenerate == null)
            return;

        _busy = true;
        BtnQrNuevo.IsEnabled = false;
        try
        {
            HideNotice();
            // Reset before the call so a new printed QR shows the counter prompt again.
            _revealedOnScreen = false;
            var snapshot = await _options.Regenerate();
            ApplySnapshot(snapshot);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            ShowNotice("No se pudo generar un QR nuevo. Revisá la conexión e intentá de nuevo.");
            AppLog.Advertencia("MercadoPagoQr", "VentanaQrNuevo",
                "No se pudo generar un QR nuevo.",
                resultado: "FALLA",
                extra: new Dictionary<string, string?> { ["Error"] = ex.GetBaseException().Message });
        }
        finally
        {
            BtnQrNuevo.IsEnabled = true;
            _busy = false;
        }
    }

    private void BtnMostrarQr_Click(object sender, RoutedEventArgs e)
    {
        _revealedOnScreen = true;
        // Re-applying the current snapshot recomputes the presentation with the reveal flag set.
        if (_snapshot != null)
            ApplySnapshot(_snapshot);
    }

    private void BtnSegundoPlano_Click(object sender, RoutedEventArgs e) =>
        CloseWith(MpQrCobroOutcome.Background);

    private void BtnOtroMedio_Click(object sender, RoutedEventArgs e) =>
        CloseWith(MpQrCobroOutcome.OtherMethod);

    private void BtnPantallaCompleta_Click(object sender, RoutedEventArgs e) =>
        SetFullScreen(!_fullScreen);

    private void SetFullScreen(bool fullScreen)
    {
        // No-op when already in the requested mode, so the saved style and state are not
        // overwritten by the full-screen values.
        if (fullScreen == _fullScreen)
            return;

        _fullScreen = fullScreen;
        if (fullScreen)
        {
            _previousStyle = WindowStyle;
            _previousState = WindowState;
            WindowStyle = WindowStyle.None;
            WindowState = WindowState.Maximized;
            BtnPantallaCompleta.Content = "Salir de pantalla completa";
        }
        else
        {
            WindowStyle = _previousStyle;
            WindowState = _previousState;
            BtnPantallaCompleta.Content = "Ver en pantalla completa";
        }
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // Escape only leaves full screen; in any other case the key passes to the base handler.
        if (e.Key == Key.Escape && _fullScreen)
        {
            SetFullScreen(false);
            e.Handled = true;
            return;
        }

        base.OnPreviewKeyDown(e);
    }

    private void CloseWith(MpQrCobroOutcome outcome)
    {
        // The first chosen outcome wins; later calls (for example the approved timer after a
        // manual choice) do nothing.
        if (Outcome != MpQrCobroOutcome.Closed)
            return;

        Outcome = outcome;
        // Timers stop before Close so no tick runs while the window is closing.
        StopTimers();
        try
        {
            // Close raises Closing, where OnClosing sees the outcome already set and leaves it
            // unchanged.
            Close();
        }
        catch (InvalidOperationException)
        {
            // Closing before the window is shown has no owner to return to.
        }
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Whatever closed the window (the close button included), an approved
        // payment is still the result it was told the cashier would reach.
        if (Outcome != MpQrCobroOutcome.Closed)
            return;

        // Maps the state when closed without a chosen outcome: Approved stays approved, failed
        // states send the cashier to another method, and a pending charge goes to the background
        // only when that is allowed; e.g. the close button while Waiting with AllowBackground
        // yields Background.
        Outcome = _state switch
        {
            QrWindowState.Approved => MpQrCobroOutcome.Approved,
            QrWindowState.Rejected or QrWindowState.Expired or QrWindowState.Canceled => MpQrCobroOutcome.OtherMethod,
            _ => _options.AllowBackground ? MpQrCobroOutcome.Background : MpQrCobroOutcome.OtherMethod
        };
    }

    private void StopTimers()
    {
        // Also runs from Closed after CloseWith already called it; stopping a stopped
        // DispatcherTimer has no effect.
        _pollTimer.Stop();
        _tickTimer.Stop();
        _approvedTimer.Stop();
    }
}
