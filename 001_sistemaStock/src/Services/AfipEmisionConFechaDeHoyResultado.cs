namespace sistemaStock.Services
{
    /// <summary>
    /// Resultado de emitir un pendiente con la fecha de hoy.
    /// </summary>
    public enum AfipEmisionConFechaDeHoyResultado
    {
        SinCambios,
        Aprobado,
        Observado,
        NoEmitido
    }
}
