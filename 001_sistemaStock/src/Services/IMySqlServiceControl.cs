namespace sistemaStock.Services;

/// <summary>El servicio de Windows del MySQL propio; los tests lo reemplazan.</summary>
internal interface IMySqlServiceControl
{
    Task InstallAsync(string mysqldPath, string iniPath, string serviceName, CancellationToken ct);
    Task StartAsync(string serviceName, CancellationToken ct);
    Task StopAsync(string serviceName, CancellationToken ct);
    bool Exists(string serviceName);
}
