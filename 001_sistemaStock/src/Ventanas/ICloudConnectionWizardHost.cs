using sistemaStock.Models;

namespace sistemaStock.Ventanas;

/// <summary>
/// Lo que el asistente de la Nube pide a la pantalla que lo abre: verificar la cuenta, subir los
/// datos o unirse, abrir el panel web y reiniciar.
/// </summary>
public interface ICloudConnectionWizardHost
{
    Task<CloudWizardCheck> CheckAsync(string alias, string apiKey);
    Task<CloudWizardOutcome> UploadAsync(CloudWizardCheck check, CloudBranchInfo branch, IProgress<CloudWizardProgress> progress);
    Task<CloudWizardOutcome> JoinAsync(CloudWizardCheck check, CloudBranchInfo branch, IProgress<CloudWizardProgress> progress);
    void OpenWebPanel();
    void Restart();
}
