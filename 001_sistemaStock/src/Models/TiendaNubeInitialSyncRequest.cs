/*
 * Plain request body for the initial sync: properties only, with Mode starting as export and the
 * ids at 0, and no validation of any combination.
 */
namespace sistemaStock.Models
{
    /// <summary>
    /// Cuerpo del pedido de sincronización inicial de TiendaNube.
    /// </summary>
    public class TiendaNubeInitialSyncRequest
    {
        public string Mode { get; set; } = "export";
        public int PriceListId { get; set; }
        public bool SyncImages { get; set; }
        public bool SyncCategories { get; set; }
        public int ImportNormalPriceListId { get; set; }
        public int ImportPromotionalPriceListId { get; set; }
        public bool VariantSupportEnabled { get; set; }
        public bool ModoIndumentariaEnabled { get; set; }
        /// <summary>
        /// Nullable, so a missing branch stays distinguishable from id 0.
        /// </summary>
        public int? SucursalId { get; set; }
    }
}
