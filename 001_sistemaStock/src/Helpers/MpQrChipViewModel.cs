using System.ComponentModel;

namespace sistemaStock.Helpers;

/// <summary>
/// Non-modal chip for expired/ambiguous operations.
/// </summary>
public sealed class MpQrChipViewModel : INotifyPropertyChanged
{
    private QrWindowState _state;
    private string _text = string.Empty;
    private DateTimeOffset? _expiresAt;

    /// <summary>
    /// now can be injected so the initial chip text is deterministic; otherwise UtcNow is used.
    /// </summary>
    public MpQrChipViewModel(string operationId, decimal amount, DateTimeOffset? expiresAt, DateTimeOffset? now = null)
    {
        OperationId = operationId;
        Amount = amount;
        _expiresAt = expiresAt;
        Refresh(now ?? DateTimeOffset.UtcNow);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string OperationId { get; }
    public decimal Amount { get; }
    public string Text => _text;
    /// <summary>
    /// Rejected states are also flagged, not only expired or unconfirmed (Unknown) ones.
    /// </summary>
    public bool NeedsAttention => _state is QrWindowState.Expired or QrWindowState.Unknown or QrWindowState.Rejected;
    public QrWindowState State => _state;

    public void Update(QrWindowState state, DateTimeOffset? expiresAt, DateTimeOffset now)
    {
        _state = state;
        // A null expiry keeps the previously known deadline instead of clearing it.
        if (expiresAt != null) _expiresAt = expiresAt;
        Refresh(now);
        Raise(nameof(State));
        Raise(nameof(NeedsAttention));
    }

    /// <summary>The only piece of this view model that must tick with time.</summary>
    public void Refresh(DateTimeOffset now)
    {
        // Without an expiry, remaining is null; a past deadline gives a negative span, which
        // ChipText receives unchanged.
        TimeSpan? remaining = _expiresAt is { } e ? e - now : null;
        var text = MpQrCheckoutRules.ChipText(Amount, _state, remaining);
        // PropertyChanged for Text fires only when the text actually changes, so a once-per-second
        // tick that leaves the text the same causes no UI update.
        if (text == _text) return;
        _text = text;
        Raise(nameof(Text));
    }

    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
