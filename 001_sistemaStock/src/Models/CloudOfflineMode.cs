namespace sistemaStock.Models
{
    /// <summary>
    /// Modo de trabajo de la continuidad offline de la Nube.
    /// </summary>
    public enum CloudOfflineMode
    {
        Online,
        OfflineReadOnly,
        OfflineWritable
    }
}
