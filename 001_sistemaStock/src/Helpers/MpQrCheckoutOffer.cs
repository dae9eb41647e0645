namespace sistemaStock.Helpers;

/// <summary>Datos inmutables para mostrar el QR de cobro.</summary>
public sealed record MpQrCheckoutOffer(
    bool Show,
    bool Ready,
    string? Notice)
{
    /// <summary>
    /// Shared instance for when the QR option must not appear at all: not shown, not ready, no
    /// notice.
    /// </summary>
    public static readonly MpQrCheckoutOffer Hidden = new(Show: false, Ready: false, Notice: null);
}
