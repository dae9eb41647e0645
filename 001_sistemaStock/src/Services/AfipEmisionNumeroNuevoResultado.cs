namespace sistemaStock.Services
{
    /// <summary>
    /// Resultado de reemitir un pendiente con un número nuevo.
    /// </summary>
    public enum AfipEmisionNumeroNuevoResultado
    {
        SinCambios,
        ComprobanteYaAutorizado,
        Emitido
    }
}
