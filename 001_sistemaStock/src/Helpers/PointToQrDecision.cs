namespace sistemaStock.Helpers;

/// <summary>Qué hacer con un cobro Point al pasar a cobrar con QR.</summary>
public enum PointToQrDecision
{
    CreateQrNow,
    KeepPointPayment,
    CancelPointFirst
}
