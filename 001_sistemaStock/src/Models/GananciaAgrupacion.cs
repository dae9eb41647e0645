namespace sistemaStock.Models
{
    /// <summary>Período en que se agrupan los informes de ganancia.</summary>
    public enum GananciaAgrupacion
    {
        Dia,
        Semana,
        Mes
    }
}
