namespace sistemaStock.Services;

/// <summary>
/// Reconoce los errores que produce el modo sin conexión de la nube: una escritura denegada sin
/// conexión o una operación que no está disponible hasta reconectar.
/// </summary>
internal static class CloudOfflineExceptionFilter
{
    /// <summary>Recorre toda la cadena de excepciones internas.</summary>
    internal static bool IsCloudOfflineException(Exception? exception)
    {
        for (var current = exception; current is not null; current = current.InnerException)
        {
            if (current is CloudOfflineWriteDeniedException or CloudOfflineOperationUnavailableException)
                return true;
        }

        return false;
    }
}
