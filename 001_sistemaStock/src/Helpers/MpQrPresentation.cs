namespace sistemaStock.Helpers;

/// <summary>Dónde se muestra el QR de un cobro: en pantalla o en la placa impresa del mostrador.</summary>
public enum MpQrPresentation
{
    OnScreen,
    OnScreenCounterBusy,
    PrintedCounter
}
