namespace sistemaStock.Helpers;

/// <summary>Resultado de pasar un cobro de Point a QR.</summary>
public enum QrSwitchOutcome
{
    QrStarted,
    PointApproved,
    PointStillPending,
    ContextChanged
}
