namespace sistemaStock.Services
{
    /// <summary>
    /// Sesión de esta PC en la Nube: estado de la cuenta, aviso de suspensión y baja de la sesión
    /// al cerrar.
    /// </summary>
    public interface ICloudConnectionService
    {
        bool IsRegistered { get; }
        event EventHandler<CloudSuspensionDetectedEventArgs>? TenantSuspended;
        void StopHeartbeat();
        Task<ConnectionStatusResult?> GetStatusAsync();
        Task<bool> UnregisterAsync(string sessionId, string signEndpoint);
    }
}
