/*
 * Types for a card-terminal checkout named Point. An enum lists the checkout phases, and extension
 * predicates sort them into terminal, blocking, needing reconciliation and retryable sets. An
 * immutable state record exposes computed flags that defer to those predicates, and an attempt
 * record extends it with identifying context. Event args carry a state, and mutable DTOs hold
 * account status, terminals, orders, link, session and pending-order pages. The sets overlap
 * unevenly: Unknown blocks a new charge and needs reconciliation, but it is neither terminal nor
 * retryable, while Error belongs to none of the sets.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace sistemaStock.Models
{
    /// <summary>
    /// Idle is the first member and therefore the default value, so a state built without setting
    /// Phase reads as Idle.
    /// </summary>
    public enum PointCheckoutPhase
    {
        Idle,
        Authorizing,
        ActionRequired,
        Authorized,
        ApprovedPendingPersistence,
        Cancelling,
        Charged,
        Canceled,
        Rejected,
        Expired,
        Error,
        Unknown,
        NotStarted,
        Prepared,
        OrderCreated,
        Approved,
        Persisted
    }

    public static class PointCheckoutPhaseExtensions
    {
        /// <summary>
        /// Terminal phases end the attempt (Persisted is the sale already recorded); Error, Idle and Unknown are not among them.
        /// </summary>
        public static bool IsTerminal(this PointCheckoutPhase phase) =>
            phase is PointCheckoutPhase.Canceled or PointCheckoutPhase.Charged
                or PointCheckoutPhase.Persisted
                or PointCheckoutPhase.Rejected or PointCheckoutPhase.Expired;

        /// <summary>
        /// Covers the in-flight phases plus Unknown. Idle, NotStarted, Error and the terminal
        /// outcomes do not block a new charge.
        /// </summary>
        public static bool BlocksNewCharge(this PointCheckoutPhase phase) =>
            phase is PointCheckoutPhase.Authorizing or PointCheckoutPhase.ActionRequired
                or PointCheckoutPhase.Prepared or PointCheckoutPhase.OrderCreated
                or PointCheckoutPhase.Authorized or PointCheckoutPhase.Approved
                or PointCheckoutPhase.ApprovedPendingPersistence
                or PointCheckoutPhase.Cancelling or PointCheckoutPhase.Unknown;

        /// <summary>
        /// Only these three phases need reconciliation by phase alone; the state record also adds
        /// ContextChanged.
        /// </summary>
        public static bool RequiresReconciliation(this PointCheckoutPhase phase) =>
            phase is PointCheckoutPhase.ActionRequired or PointCheckoutPhase.ApprovedPendingPersistence
                or PointCheckoutPhase.Unknown;

        /// <summary>
        /// Only Idle/NotStarted and the failed or closed outcomes permit retrying; Charged and Error do not.
        /// </summary>
        public static bool AllowsNewAttempt(this PointCheckoutPhase phase) =>
            phase is PointCheckoutPhase.Idle or PointCheckoutPhase.NotStarted || phase is PointCheckoutPhase.Canceled
                or PointCheckoutPhase.Rejected or PointCheckoutPhase.Expired;
    }

    /// <summary>
    /// Init-only input for starting a charge; the string members default to empty rather than null.
    /// </summary>
    public sealed class PointCheckoutRequest
    {
        public string OperationId { get; init; } = string.Empty;
        public decimal Amount { get; init; }
        public string Currency { get; init; } = string.Empty;
        public string TerminalId { get; init; } = string.Empty;
        public string DraftHash { get; init; } = string.Empty;
    }

    /// <summary>
    /// As a record, it compares by value and is copied with 'with', so a phase change produces a
    /// new instance instead of mutating this one.
    /// </summary>
    public record PointCheckoutState
    {
        public string OperationId { get; init; } = string.Empty;
        public PointCheckoutPhase Phase { get; init; }
        public decimal Amount { get; init; }
        public string Currency { get; init; } = string.Empty;
        public string TerminalId { get; init; } = string.Empty;
        public string? OrderId { get; init; }
        public string? PaymentId { get; init; }
        public string? PaymentNumber { get; init; }
        public string? AuthorizationCode { get; init; }
        public string? StatusDetail { get; init; }
        public string? VentaId { get; init; }
        public bool AckPending { get; init; }
        public bool ContextChanged { get; init; }
        /// <summary>
        /// Sequence numbering starts at 1, not 0.
        /// </summary>
        public int AttemptSequence { get; init; } = 1;
        public DateTimeOffset UpdatedUtc { get; init; }
        public string? LastError { get; init; }
        public bool IsTerminal => Phase.IsTerminal();
        public bool CanRetryCharge => Phase.AllowsNewAttempt();
        /// <summary>
        /// A changed context forces reconciliation whatever the phase; for example, Charged with
        /// ContextChanged true yields true.
        /// </summary>
        public bool RequiresReconciliation => ContextChanged || Phase.RequiresReconciliation();
    }

    /// <summary>
    /// Sealed derived record, so equality also compares these members and the runtime type with the
    /// base ones.
    /// </summary>
    public sealed record PointCheckoutAttempt : PointCheckoutState
    {
        public string DatasetId { get; init; } = string.Empty;
        public string DeviceId { get; init; } = string.Empty;
        public string DraftHash { get; init; } = string.Empty;
        public string Environment { get; init; } = string.Empty;
        public string SourceFingerprint { get; init; } = string.Empty;
        public DateTimeOffset CreatedUtc { get; init; }
    }

    public sealed class PointCheckoutStateChangedEventArgs : EventArgs
    {
        /// <summary>
        /// A null state is rejected here, so handlers can read State without a null check.
        /// </summary>
        public PointCheckoutStateChangedEventArgs(PointCheckoutState state) =>
            State = state ?? throw new ArgumentNullException(nameof(state));
        public PointCheckoutState State { get; }
    }

    public sealed class PointStatusDto
    {
        public bool Enabled { get; set; }
        public bool Linked { get; set; }
        public bool CanCharge { get; set; }
        public string? AccountLabel { get; set; }
        public string? AccountSite { get; set; }
        public string? AccountCurrency { get; set; }
        public string? TerminalId { get; set; }
        public string? Reason { get; set; }
        public string? ChargeMode { get; set; }
        public bool QrEnabled { get; set; }
    }

    public sealed class PointTerminalDto
    {
        public string Id { get; set; } = string.Empty;
        public string? Name { get; set; }
        public string? StoreId { get; set; }
        public string? PosId { get; set; }
        public string? OperatingMode { get; set; }
    }

    public sealed class PointOrderDto
    {
        public string? OperationId { get; set; }
        public string? OrderId { get; set; }
        public string? PaymentId { get; set; }
        public string? PaymentNumber { get; set; }
        public string? AuthorizationCode { get; set; }
        public string? Status { get; set; }
        public string? StatusDetail { get; set; }
        /// <summary>
        /// System.Text.Json will accept the amount either as a JSON number or as a numeric string
        /// such as "12.50".
        /// </summary>
        [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)] public decimal Amount { get; set; }
        public string? Currency { get; set; }
        public string? LocalStatus { get; set; }
        public string? TerminalId { get; set; }
        public string? VentaId { get; set; }
        public DateTimeOffset? AckedAt { get; set; }
        public DateTimeOffset? CancelRequestedAt { get; set; }
        public string? OrderType { get; set; }
        public string? QrData { get; set; }
        public string? QrMode { get; set; }
        public string? PosExternalId { get; set; }
        public string? ExpirationTime { get; set; }
        public DateTimeOffset? ExpiresAt { get; set; }
        /// <summary>
        /// The comparison ignores case, so "QR" also matches; a null OrderType gives false.
        /// </summary>
        public bool EsQr => string.Equals(OrderType, "qr", StringComparison.OrdinalIgnoreCase);
    }

    public sealed class PointLinkDto
    {
        public string? LinkId { get; set; }
        public string? AuthorizationUrl { get; set; }
        public string? Status { get; set; }
        public string? Reason { get; set; }
        public string? LinkStatus { get; set; }
        public string? LinkReason { get; set; }
        public string? AccountLabel { get; set; }
        public bool Enabled { get; set; }
        public bool Linked { get; set; }
        public bool CanCharge { get; set; }
        public string? TerminalId { get; set; }
        public string? ChargeMode { get; set; }
    }

    public sealed class PointSessionDto
    {
        public string SessionToken { get; set; } = string.Empty;
        public DateTimeOffset ExpiresUtc { get; set; }
    }

    public sealed class PointTerminalListDto
    {
        /// <summary>
        /// Initialized to empty, so the list stays non-null when the JSON omits the property,
        /// though an explicit JSON null still replaces it.
        /// </summary>
        public List<PointTerminalDto> Terminals { get; set; } = new();
    }

    public sealed class PointPendingDto
    {
        /// <summary>
        /// Like Terminals, starts empty so that a missing property deserializes to an empty list.
        /// </summary>
        public List<PointOrderDto> Orders { get; set; } = new();
        public long? NextCursor { get; set; }
    }
}
