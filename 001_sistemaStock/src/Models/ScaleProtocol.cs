namespace sistemaStock.Models
{
    /// <summary>Protocolo de trama de la balanza serie.</summary>
    public enum ScaleProtocol
    {
        Generic,
        KretzAscii,
        CyvotixEnq,
        Dialog06,
        MorettiAscii
    }
}
