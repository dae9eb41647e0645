namespace sistemaStock.Services
{
    /// <summary>
    /// Resultado de corregir el receptor de un pendiente y emitirlo.
    /// </summary>
    public enum AfipCorreccionReceptorResultado
    {
        SinCambios,
        Aprobado,
        Observado,
        NoEmitido
    }
}
