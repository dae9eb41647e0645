namespace sistemaStock.Helpers;

/// <summary>Visibilidad del cobro con QR en Ajustes según el estado de la cuenta vinculada.</summary>
public enum MpQrVisibility
{
    Hidden,
    NeedsLink,
    WrongAccountCountry,
    Available
}
