namespace sistemaStock.Models
{
    /// <summary>
    /// Sugerencia de vínculo de una revisión de TiendaNube: un producto local (CandidateType
    /// "local", con LocalRootId) o uno remoto ("remote", con RemoteProductId).
    /// </summary>
    public class TiendaNubeReviewCandidateDto
    {
        public string CandidateType { get; set; } = string.Empty;
        public int? LocalRootId { get; set; }
        public long? RemoteProductId { get; set; }
    }
}
