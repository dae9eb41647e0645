namespace sistemaStock.Models
{
    /// <summary>
    /// Cuerpo del pedido que resuelve una revisión de TiendaNube.
    /// </summary>
    public class TiendaNubeResolveReviewRequest
    {
        public string Action { get; set; } = string.Empty;
        public int? LocalRootId { get; set; }
        public long? RemoteProductId { get; set; }
    }
}
