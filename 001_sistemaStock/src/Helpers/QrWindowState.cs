namespace sistemaStock.Helpers;

/// <summary>Estado de un cobro con QR tal como lo ve el cajero.</summary>
public enum QrWindowState
{
    Waiting,
    Approved,
    Rejected,
    Expired,
    Canceled,
    Unknown
}
