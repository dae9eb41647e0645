namespace sistemaStock.Services
{
    /// <summary>Planes de la nube para ofrecer y recomendar.</summary>
    public interface ICloudPlanService
    {
        Task<List<CloudPlanDto>> FetchPlansAsync();
    }
}
