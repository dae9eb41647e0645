namespace sistemaStock.Services;

/// <summary>
/// Disponibilidad del puente de mercados de Uruguay.
/// </summary>
public enum UruguayBridgeAvailabilityStatus
{
    Available,
    Unavailable,
    Failed
}
