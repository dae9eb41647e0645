using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using sistemaStock.Models;

namespace sistemaStock.Helpers;

/// <summary>
/// Rules for the Mercado Pago QR payment method: availability, amount checks,
/// state mapping and the copy shown to the cashier.
/// </summary>
public static class MpQrCheckoutRules
{
    /// <summary>
    /// Compared trimmed and case-insensitively by EsMetodoPagoQr, so payment lines typed with other
    /// spacing or casing still count as QR.
    /// </summary>
    public const string MetodoPagoQr = "QR Mercado Pago";
    public const string ArgentineCurrency = "ARS";
    /// <summary>
    /// Uruguay's business currency. The pesos floor applies to ARS only.
    /// </summary>
    public const string UruguayanCurrency = "UYU";

    /// <summary>
    /// Floor in pesos, enforced only when the currency is ARS; UYU charges have no minimum here.
    /// </summary>
    public const decimal MinimumAmount = 15m;
    /// <summary>
    /// Marks a terminal id as a QR point of sale rather than a Point device; see EncodeTarget and
    /// TryDecodeTarget.
    /// </summary>
    public const string TargetPrefix = "qr:";
    /// <summary>
    /// Operation ids with this prefix are account payments, not sales; IsPagoCuentaOperation tells
    /// them apart by an ordinal, case-sensitive prefix match.
    /// </summary>
    public const string PagoCuentaPrefix = "ccpago-";
    /// <summary>
    /// Compared ordinally against LastError in MapCancelResult, so the stored error must match this
    /// text exactly.
    /// </summary>
    public const string CancelNotAllowedMarker = "qr_cancel_not_allowed";

    private const string NotActivatedNotice =
        "El cobro con QR de Mercado Pago todavía no está activado en esta PC.\n\n" +
        "Para activarlo, andá a Ajustes → Integraciones → Mercado Pago y encendé «Cobro con QR». Mientras tanto, elegí otro medio de pago.";
    private const string UnverifiedNotice =
        "No pudimos comprobar el QR de Mercado Pago. Revisá la conexión a Internet y volvé a intentar, o elegí otro medio de pago.";

    public static bool EsMetodoPagoQr(string? metodo) =>
        string.Equals((metodo ?? string.Empty).Trim(), MetodoPagoQr, StringComparison.OrdinalIgnoreCase);

    /// <summary>The currency a business charges with: pesos in Argentina, pesos uruguayos in Uruguay.</summary>
    public static string CurrencyFor(bool isUruguay) => isUruguay ? UruguayanCurrency : ArgentineCurrency;

    /// <summary>Human name for a currency code, for copy that speaks to the cashier.</summary>
    public static string DescribeCurrency(string? currency) =>
        (currency ?? string.Empty).Trim().ToUpperInvariant() switch
        {
            ArgentineCurrency => "pesos argentinos",
            UruguayanCurrency => "pesos uruguayos",
            var other => other
        };

    /// <summary>
    /// True when the linked account charges in another country's currency. An empty
    /// currency is never treated as a mismatch, so this check can only ever declare
    /// a cross-country account.
    /// </summary>
    public static bool IsAccountCurrencyMismatch(string? accountCurrency, string businessCurrency) =>
        (accountCurrency ?? string.Empty).Trim() is { Length: > 0 } account
        && !string.Equals(account, businessCurrency, StringComparison.OrdinalIgnoreCase);

    public static string DescribeAccountCurrencyMismatch(string? accountCurrency, string businessCurrency) =>
        $"La cuenta de Mercado Pago vinculada es de otro país y cobra en {DescribeCurrency(accountCurrency)}, " +
        $"pero tu negocio cobra en {DescribeCurrency(businessCurrency)}. " +
        $"Vinculá una cuenta de Mercado Pago de {CountryNameFor(businessCurrency)} para cobrar con QR o con Point.";

    private static string CountryNameFor(string currency) =>
        string.Equals(currency, UruguayanCurrency, StringComparison.OrdinalIgnoreCase) ? "Uruguay" : "Argentina";

    /// <summary>
    /// Tells the cashier which currency the QR charges in.
    /// </summary>
    public static string DescribeLocalCurrencyOnly(string currency) =>
        $"El QR de Mercado Pago cobra en {DescribeCurrency(currency)}.";

    /// <summary>
    /// Hint shown on the payment button: only the Argentine wording names the
    /// minimum charge.
    /// </summary>
    public static string DescribePaymentHint(string currency) =>
        string.Equals(currency, ArgentineCurrency, StringComparison.OrdinalIgnoreCase)
            ? $"Se muestra un QR de Mercado Pago por el importe (mínimo $ {MinimumAmount:0}); el pago se registra cuando el cliente lo abona."
            : "Se muestra un QR de Mercado Pago por el importe; el pago se registra cuando el cliente lo abona.";

    /// <summary>
    /// Point is offered when it is configured and the linked account charges in the
    /// business's own currency.
    /// </summary>
    public static bool IsPointOffered(bool configured, bool isUruguay, string? accountCurrency) =>
        configured && !IsAccountCurrencyMismatch(accountCurrency, CurrencyFor(isUruguay));

    /// <summary>
    /// True for the currencies the QR can charge in.
    /// </summary>
    public static bool IsSupportedQrCurrency(string? currency) =>
        (currency ?? string.Empty).Trim() is var normalized
        && (normalized == ArgentineCurrency || normalized == UruguayanCurrency);

    /// <summary>
    /// An empty or missing account currency never blocks availability; only a known, different
    /// currency does.
    /// </summary>
    public static bool IsAvailable(bool localReady, bool serverQrEnabled, bool isUruguay, string? accountCurrency = null) =>
        localReady && serverQrEnabled && !IsAccountCurrencyMismatch(accountCurrency, CurrencyFor(isUruguay));

    /// <summary>
    /// Hidden wins over everything: a confirmed disabled flag or a currency mismatch hides the
    /// method even when the PC is not ready.
    /// </summary>
    public static MpQrCheckoutOffer DescribeOffer(bool localReady, bool? serverQrEnabled, bool isUruguay, string? accountCurrency = null)
    {
        // A confirmed "not enabled" or a cross-country account are not temporary
        // failures, so they never show as an enableable line.
        if (serverQrEnabled == false
            || IsAccountCurrencyMismatch(accountCurrency, CurrencyFor(isUruguay)))
            return MpQrCheckoutOffer.Hidden;

        // Not ready locally shows the activation instructions, which take precedence over the
        // unknown-capability wording.
        if (!localReady)
            return new MpQrCheckoutOffer(Show: true, Ready: false, NotActivatedNotice);

        // When the capability flag is unknown the method still shows, disabled,
        // with the retry wording.
        return serverQrEnabled is not null
            ? new MpQrCheckoutOffer(Show: true, Ready: true, null)
            : new MpQrCheckoutOffer(Show: true, Ready: false, UnverifiedNotice);
    }

    public static string? ValidateAmount(decimal amount, string currency = ArgentineCurrency)
    {
        // Any currency other than ARS passes; for ARS, exactly 15 passes and 14.99 fails.
        if (!string.Equals(currency, ArgentineCurrency, StringComparison.OrdinalIgnoreCase) || amount >= MinimumAmount)
            return null;

        return $"Mercado Pago exige un importe mínimo de $ {MinimumAmount:0} para cobrar con QR. Elegí otro medio de pago o sumá importe.";
    }

    /// <summary>
    /// Exactamente un cobro Mercado Pago por venta (Point o QR).
    /// </summary>
    public static string? ValidateMercadoPagoLines(
        IReadOnlyList<(string Metodo, decimal Monto)> pagos,
        string metodoPoint,
        string currency = ArgentineCurrency)
    {
        // Point lines match metodoPoint trimmed and case-insensitively, the same way QR lines are
        // matched.
        var pointLines = pagos
            .Where(p => string.Equals((p.Metodo ?? string.Empty).Trim(), metodoPoint, StringComparison.OrdinalIgnoreCase))
            .ToList();
        var qrLines = pagos.Where(p => EsMetodoPagoQr(p.Metodo)).ToList();
        var total = pointLines.Count + qrLines.Count;
        // Two Point lines, two QR lines, or one of each all fail; the message names which kind was
        // repeated.
        if (total > 1)
        {
            if (qrLines.Count == 0)
                return "Sólo se admite un cobro con Mercado Pago Point por venta.";
            if (pointLines.Count == 0)
                return "Sólo se admite un cobro con QR de Mercado Pago por venta.";
            // Reached only when both kinds are present.
            return "Sólo se admite un cobro con Mercado Pago (Point o QR) por venta.";
        }

        // A single QR line is checked for amount; a single Point line or no Mercado Pago line
        // passes.
        if (qrLines.Count == 1)
        {
            // Zero or negative is rejected here before the ARS minimum, so UYU charges still need
            // a positive amount.
            if (qrLines[0].Monto <= 0m)
                return "El importe del QR de Mercado Pago debe ser mayor a cero.";
            return ValidateAmount(qrLines[0].Monto, currency);
        }

        return null;
    }

    /// <summary>
    /// A null or blank id yields just the prefix, which TryDecodeTarget then rejects as not a QR
    /// target.
    /// </summary>
    public static string EncodeTarget(string posExternalId) =>
        TargetPrefix + (posExternalId ?? string.Empty).Trim();

    public static bool IsQrTarget(string? terminalId) =>
        TryDecodeTarget(terminalId, out _);

    public static bool TryDecodeTarget(string? terminalId, out string posExternalId)
    {
        var terminal = (terminalId ?? string.Empty).Trim();
        // The prefix must be lowercase and followed by at least one character; "qr:" alone is not
        // a target.
        if (terminal.StartsWith(TargetPrefix, StringComparison.Ordinal)
            && terminal.Length > TargetPrefix.Length)
        {
            // The remainder is returned as is; inner spaces are kept, only outer ones were
            // trimmed.
            posExternalId = terminal[TargetPrefix.Length..];
            return true;
        }

        posExternalId = string.Empty;
        return false;
    }

    /// <summary>
    /// "N" format gives 32 hex digits without dashes, e.g. "ccpago-" followed by 32 characters.
    /// </summary>
    public static string NewPagoCuentaOperationId() => PagoCuentaPrefix + Guid.NewGuid().ToString("N");

    public static bool IsPagoCuentaOperation(string? operationId) =>
        (operationId ?? string.Empty).StartsWith(PagoCuentaPrefix, StringComparison.Ordinal);

    /// <summary>
    /// Keeps the waiting QR sale rows that have a local attempt on this PC. A row
    /// whose local lookup fails is skipped, never closed here.
    /// </summary>
    public static async Task<IReadOnlyList<PointCheckoutDbRow>> WaitingQrStartedOnThisPcAsync(
        IEnumerable<PointCheckoutDbRow> rows,
        Func<string, Task<PointCheckoutState?>> localAttempt)
    {
        var own = new List<PointCheckoutDbRow>();
        foreach (var row in rows)
        {
            // Only rows the sales window classifies as a waiting QR sale are considered.
            if (!sistemaStock.Ventanas.Ventas.EsCobroQrVentaEnEspera(row))
                continue;
            try
            {
                // A row counts as started on this PC only when the local lookup returns a state;
                // null means no local attempt.
                if (await localAttempt(row.OperationId).ConfigureAwait(false) is not null)
                    own.Add(row);
            }
            catch
            {
                // A failed lookup skips the row.
            }
        }

        return own;
    }

    /// <summary>
    /// Decides how a Point charge gives way to a QR: an approved Point payment is
    /// kept, a Point charge still in progress is cancelled first.
    /// </summary>
    public static PointToQrDecision PlanPointToQr(PointCheckoutPhase? pointPhase) => pointPhase switch
    {
        null or PointCheckoutPhase.NotStarted => PointToQrDecision.CreateQrNow,
        PointCheckoutPhase.Approved or PointCheckoutPhase.ApprovedPendingPersistence
            or PointCheckoutPhase.Persisted => PointToQrDecision.KeepPointPayment,
        PointCheckoutPhase.Rejected or PointCheckoutPhase.Canceled or PointCheckoutPhase.Expired
            => PointToQrDecision.CreateQrNow,
        _ => PointToQrDecision.CancelPointFirst
    };

    /// <summary>
    /// Any phase not listed, including ones in progress, maps to Waiting.
    /// </summary>
    public static QrWindowState MapWindowState(PointCheckoutPhase phase) => phase switch
    {
        PointCheckoutPhase.Approved or PointCheckoutPhase.ApprovedPendingPersistence or PointCheckoutPhase.Persisted
            => QrWindowState.Approved,
        PointCheckoutPhase.Rejected => QrWindowState.Rejected,
        PointCheckoutPhase.Expired => QrWindowState.Expired,
        PointCheckoutPhase.Canceled => QrWindowState.Canceled,
        PointCheckoutPhase.Unknown => QrWindowState.Unknown,
        _ => QrWindowState.Waiting
    };

    /// <summary>
    /// Order matters: a final state from the provider beats any error text, so a payment that
    /// arrived during the cancel reads as paid, not failed.
    /// </summary>
    public static QrCancelFeedback MapCancelResult(PointCheckoutState? state)
    {
        if (state is null)
            return QrCancelFeedback.Failed;
        var window = MapWindowState(state.Phase);
        if (window is QrWindowState.Canceled or QrWindowState.Expired)
            return QrCancelFeedback.Canceled;
        if (window is QrWindowState.Approved)
            return QrCancelFeedback.PaidMeanwhile;
        // The not-allowed marker is checked before the generic error test, otherwise it would be
        // reported as Failed.
        if (string.Equals(state.LastError, CancelNotAllowedMarker, StringComparison.Ordinal))
            return QrCancelFeedback.NotAllowedKeepPending;
        if (!string.IsNullOrWhiteSpace(state.LastError))
            return QrCancelFeedback.Failed;
        return QrCancelFeedback.StillPending;
    }

    /// <summary>
    /// The expiry is shown in local time as 24-hour HH:mm; without it the message gives no time.
    /// </summary>
    public static string DescribeCancelResult(QrCancelFeedback feedback, DateTimeOffset? expiresAt) => feedback switch
    {
        QrCancelFeedback.Canceled => "Cobro cancelado. No se registró ninguna venta.",
        QrCancelFeedback.PaidMeanwhile => "El cliente ya pagó: el cobro quedó aprobado y no se puede cancelar.",
        QrCancelFeedback.NotAllowedKeepPending => expiresAt.HasValue
            ? $"Mercado Pago no permitió cancelar este QR; vence solo a las {expiresAt.Value.ToLocalTime().ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture)}. Mientras tanto el cobro sigue pendiente: no lo cobres de otra forma."
            : "Mercado Pago no permitió cancelar este QR; vence solo a la hora indicada. Mientras tanto el cobro sigue pendiente: no lo cobres de otra forma.",
        QrCancelFeedback.Failed => "No se pudo cancelar (revisá la conexión). El cobro sigue vigente.",
        _ => "Se pidió la cancelación; todavía no está confirmada. El cobro sigue vigente hasta que Mercado Pago lo confirme."
    };

    public static string FormatAmount(decimal amount) =>
        "$ " + amount.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("es-AR"));

    public static string FormatCountdown(TimeSpan remaining)
    {
        if (remaining < TimeSpan.Zero)
            remaining = TimeSpan.Zero;
        // Rounds up so the display reaches 0:00 only at the end, e.g. 59.2 s shows 1:00; negatives
        // were clamped to zero first.
        var totalSeconds = (int)Math.Ceiling(remaining.TotalSeconds);
        var hours = totalSeconds / 3600;
        var minutes = totalSeconds % 3600 / 60;
        var seconds = totalSeconds % 60;
        // Hours appear only from an hour up: 3725 s gives "1:02:05", 125 s gives "2:05".
        return hours > 0 ? $"{hours}:{minutes:00}:{seconds:00}" : $"{minutes}:{seconds:00}";
    }

    public static string ChipText(decimal amount, QrWindowState state, TimeSpan? remaining)
    {
        // Whole amounts drop decimals, e.g. 1500 gives "$ 1.500" and 1500.5 gives "$ 1.500,50" in
        // es-AR format.
        var amountText = "$ " + amount.ToString(amount % 1 == 0 ? "N0" : "N2", System.Globalization.CultureInfo.GetCultureInfo("es-AR"));
        var stateText = state switch
        {
            QrWindowState.Waiting => "esperando" + (remaining is { } r ? " · " + FormatCountdown(r) : string.Empty),
            QrWindowState.Approved => "cobrado",
            QrWindowState.Expired => "vencido",
            QrWindowState.Rejected => "rechazado",
            QrWindowState.Canceled => "cancelado",
            _ => "verificando"
        };
        return "QR " + amountText + " · " + stateText;
    }

    public static string StatusLine(QrWindowState state, string? paymentNumber) => state switch
    {
        QrWindowState.Approved => string.IsNullOrWhiteSpace(paymentNumber)
            ? "Pago aprobado"
            : "Pago aprobado · Operación N° " + paymentNumber.Trim(),
        QrWindowState.Rejected => "El pago fue rechazado. No se registró la venta.",
        QrWindowState.Expired => "El QR venció sin pago. No se registró la venta.",
        QrWindowState.Canceled => "El cobro fue cancelado. No se registró la venta.",
        QrWindowState.Unknown => "Esperando confirmación de Mercado Pago…",
        _ => "Esperando el pago…"
    };

    /// <summary>
    /// True for the hybrid QR mode, where a waiting QR is presented at the printed
    /// counter until it is revealed on screen.
    /// </summary>
    public static bool IsHybrid(string? qrMode) =>
        string.Equals((qrMode ?? string.Empty).Trim(), "hybrid", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only a waiting QR with a printed preference and a configured mode can leave the screen.
    /// </summary>
    public static MpQrPresentation ResolveQrPresentation(bool preferPrinted, string? qrMode, QrWindowState state, bool revealedOnScreen)
    {
        if (!preferPrinted || state != QrWindowState.Waiting || string.IsNullOrWhiteSpace(qrMode))
            return MpQrPresentation.OnScreen;
        // A configured mode other than hybrid keeps the QR on screen and reports the counter as
        // busy.
        if (!IsHybrid(qrMode))
            return MpQrPresentation.OnScreenCounterBusy;
        return revealedOnScreen ? MpQrPresentation.OnScreen : MpQrPresentation.PrintedCounter;
    }

    /// <summary>
    /// Idempotent by operation id: a second call for the same id registers nothing and reports it
    /// as already present.
    /// </summary>
    public static async Task<QrPagoCuentaRegistration> RegisterPagoCuentaOnceAsync(
        string operationId,
        Func<string, Task<bool>> exists,
        Func<Task<long>> register)
    {
        if (await exists(operationId).ConfigureAwait(false))
            return new QrPagoCuentaRegistration(false, true, null);
        try
        {
            // The Result values are (registered, alreadyExisted, new id).
            return new QrPagoCuentaRegistration(true, false, await register().ConfigureAwait(false));
        }
        catch (InvalidOperationException)
        {
            // A concurrent duplicate is recognized by the key being there afterwards.
            if (await exists(operationId).ConfigureAwait(false))
                return new QrPagoCuentaRegistration(false, true, null);
            // When the key is still absent the failure was not a duplicate, so it propagates.
            throw;
        }
    }

    /// <summary>
    /// Builds the client-account payment movement for a QR pago a cuenta, keyed by
    /// the operation id.
    /// </summary>
    public static sistemaStock.Models.MovimientoCuentaCorriente BuildPagoCuentaMovimiento(
        MpQrPagoCuentaDraft draft,
        string operationId,
        string? paymentNumber,
        string monedaId = "PES")
    {
        // Payment number is appended so the movement can be matched to the Mercado Pago operation.
        var descripcion = string.IsNullOrWhiteSpace(draft.Descripcion) ? "Pago a cuenta" : draft.Descripcion.Trim();
        if (!string.IsNullOrWhiteSpace(paymentNumber))
            descripcion = descripcion + " · Operación N° " + paymentNumber.Trim();

        // A branch id of zero or less falls back to 1.
        return new()
        {
            ClienteId = draft.ClienteId,
            SucursalId = draft.SucursalId > 0 ? draft.SucursalId : 1,
            Fecha = DateTime.SpecifyKind(draft.FechaLocal, DateTimeKind.Local),
            TipoMovimiento = sistemaStock.Models.TipoMovimientoCuenta.Pago,
            Importe = Math.Abs(draft.ImportePesos) * -1m,
            Descripcion = descripcion,
            IdempotencyKey = operationId,
            // The movement lives in the client account's own currency.
            MonedaId = monedaId,
            MetodoPago = MpQrCheckoutRules.MetodoPagoQr
        };
    }
}
