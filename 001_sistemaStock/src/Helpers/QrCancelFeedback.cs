namespace sistemaStock.Helpers;

/// <summary>Resultado de pedir la cancelación de un cobro con QR.</summary>
public enum QrCancelFeedback
{
    Canceled,
    PaidMeanwhile,
    NotAllowedKeepPending,
    Failed,
    StillPending
}
