namespace sistemaStock.Helpers;

/// <summary>Cómo se cerró la ventana de cobro con QR.</summary>
public enum MpQrCobroOutcome
{
    Closed,
    Approved,
    OtherMethod,
    Background
}
