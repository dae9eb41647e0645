using sistemaStock.Models;

namespace sistemaStock.Helpers;

/// <summary>
/// Immutable UI state of a QR charge: the checkout phase and amount plus the QR data
/// taken from the observed Mercado Pago order. Every property is init-only so the UI
/// cannot edit it in place.
/// </summary>
public sealed record MpQrCobroSnapshot
{
    /// <summary>
    /// Parameter names match the property names in their original casing, so named arguments in
    /// From line up with the properties.
    /// </summary>
    public MpQrCobroSnapshot(
        PointCheckoutPhase Phase,
        decimal Amount,
        string? QrData,
        string? QrMode,
        DateTimeOffset? ExpiresAt,
        string? PaymentNumber,
        string? LastError,
        string? StatusDetail)
    {
        this.Phase = Phase;
        this.Amount = Amount;
        this.QrData = QrData;
        this.QrMode = QrMode;
        this.ExpiresAt = ExpiresAt;
        this.PaymentNumber = PaymentNumber;
        this.LastError = LastError;
        this.StatusDetail = StatusDetail;
    }

    /// <summary>
    /// Everything is init-only; a changed view is made with a with-expression or a new snapshot,
    /// never by editing this one.
    /// </summary>
    public PointCheckoutPhase Phase { get; init; }
    public decimal Amount { get; init; }
    public string? QrData { get; init; }
    public string? QrMode { get; init; }
    public DateTimeOffset? ExpiresAt { get; init; }
    public string? PaymentNumber { get; init; }
    public string? LastError { get; init; }
    public string? StatusDetail { get; init; }

    /// <summary>Window state derived from the phase (see MapWindowState).</summary>
    public QrWindowState WindowState => MpQrCheckoutRules.MapWindowState(Phase);

    /// <summary>
    /// Builds a snapshot from the checkout state. Phase, amount, last error and status
    /// detail come from <paramref name="state"/>; QR data, mode and expiry come from the
    /// observed order (<paramref name="observed"/>, may be null). The persisted payment
    /// number wins and the observed one is used only when it is missing.
    /// </summary>
    public static MpQrCobroSnapshot From(PointCheckoutState state, PointOrderDto? observed)
        => new(
            Phase: state.Phase,
            Amount: state.Amount,
            QrData: string.IsNullOrWhiteSpace(observed?.QrData) ? null : observed!.QrData,
            QrMode: observed?.QrMode,
            ExpiresAt: observed?.ExpiresAt,
            PaymentNumber: !string.IsNullOrWhiteSpace(state.PaymentNumber) ? state.PaymentNumber : observed?.PaymentNumber,
            LastError: state.LastError,
            StatusDetail: state.StatusDetail);

    /// <summary>
    /// Deconstruct returns the values in constructor order, so positional deconstruction matches
    /// the parameters of the primary constructor.
    /// </summary>
    public void Deconstruct(
        out PointCheckoutPhase Phase,
        out decimal Amount,
        out string? QrData,
        out string? QrMode,
        out DateTimeOffset? ExpiresAt,
        out string? PaymentNumber,
        out string? LastError,
        out string? StatusDetail)
    {
        Phase = this.Phase;
        Amount = this.Amount;
        QrData = this.QrData;
        QrMode = this.QrMode;
        ExpiresAt = this.ExpiresAt;
        PaymentNumber = this.PaymentNumber;
        LastError = this.LastError;
        StatusDetail = this.StatusDetail;
    }
}
