namespace sistemaStock.Models
{
    /// <summary>Motivo por el que una lectura de balanza no entregó peso.</summary>
    public enum ScaleReadFailure
    {
        None,
        NotConfigured,
        PortUnavailable,
        NoData,
        Unreadable,
        Error
    }
}
