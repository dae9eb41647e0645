namespace sistemaStock.Models
{
    /// <summary>
    /// Sugerencia de vínculo de una revisión de TiendaNube: un producto local o uno remoto.
    /// </summary>
    public class TiendaNubeReviewCandidateDto
    {
        public string? CandidateType { get; set; }
        public int? LocalRootId { get; set; }
        public long? RemoteProductId { get; set; }
    }
}
