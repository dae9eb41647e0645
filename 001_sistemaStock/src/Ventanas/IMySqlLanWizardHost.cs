using sistemaStock.Helpers;

namespace sistemaStock.Ventanas;

/// <summary>
/// Lo que el asistente de red pide a la pantalla que lo abre: buscar servidores, leer esta PC,
/// instalar el servidor o unirse a uno, copiar el código y reiniciar.
/// </summary>
internal interface IMySqlLanWizardHost
{
    Task<IReadOnlyList<LanServer>> FindServersAsync(CancellationToken ct);
    Task<LanLocalSummary> ReadLocalAsync();
    LanServerRequirements InspectServer();
    Task<LanReuseCheck> CheckExistingServerAsync(string rootPassword);
    Task<LanServerOutcome> SetUpServerAsync(LanServerPlan plan, IProgress<CloudWizardProgress> progress);
    Task<LanClientCheck> TestClientAsync(LanConnectionInfo info);
    Task<LanClientOutcome> JoinAsync(LanConnectionInfo info, LanLocalSummary local, IProgress<CloudWizardProgress> progress);
    void CopyToClipboard(string text);
    void Restart();
}
