namespace sistemaStock.Helpers;

/// <summary>Qué puede cobrar esta PC con Mercado Pago, para el panel de preparación de ventas.</summary>
public enum MercadoPagoChargeState
{
    NoDisponible,
    SinVincular,
    CuentaIncompatible,
    SinMedioConfigurado,
    ListoPoint,
    ListoQr,
    ListoPointYQr
}
