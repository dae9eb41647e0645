namespace sistemaStock.Models
{
    /// <summary>
    /// Sucursal de la Nube elegida para esta PC y el modo de catálogo con que se conecta.
    /// </summary>
    public sealed class CloudBranchSelectionResult
    {
        public int BranchId { get; set; }
        public string? BranchName { get; set; }
        public string CatalogMode { get; set; } = "separate";
        public bool WasAutoSelected { get; set; }
        public bool WasCancelled { get; set; }
    }
}
