using sistemaStock.Helpers;

namespace sistemaStock.Services;

/// <summary>
/// Arranca los trabajos en segundo plano que dependen de la configuración del negocio.
/// </summary>
internal static class StartupServicesCoordinator
{
    /// <summary>
    /// Pide al servidor que procese ya la cola de sincronización con TiendaNube. Sin la
    /// integración disponible (modo nube, plan y clave) no hace nada. Nunca lanza: una falla solo
    /// queda en el registro.
    /// </summary>
    public static void TryStartTiendaNubeWorkerIfConfigured(string motivo, IReadOnlyList<string> argumentos)
    {
        var cliente = new TiendaNubeBackendClient();
        if (!cliente.IsAvailable)
            return;

        var extra = new Dictionary<string, string>
        {
            ["Motivo"] = motivo,
            ["Argumentos"] = string.Join(" ", argumentos ?? Array.Empty<string>())
        };
        _ = Task.Run(async () =>
        {
            try
            {
                await cliente.RetryPendingAsync();
                AppLog.Info("TiendaNube", "IniciarWorker", "Se pidió procesar la cola de TiendaNube.", "OK", extra: extra);
            }
            catch (Exception ex)
            {
                extra["Error"] = ex.Message;
                AppLog.Advertencia("TiendaNube", "IniciarWorker", "No se pudo pedir el proceso de la cola de TiendaNube.", "FALLA", extra: extra);
            }
        });
    }
}
