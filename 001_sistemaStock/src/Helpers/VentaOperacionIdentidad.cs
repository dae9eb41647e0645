namespace sistemaStock.Helpers;

/// <summary>
/// Identidad de la operación de una venta: el id con que se reserva su stock y se guarda como
/// OfflineSyncId, para encontrarla de nuevo si se pierde la confirmación del guardado.
/// </summary>
internal static class VentaOperacionIdentidad
{
    /// <summary>Un id de operación nuevo, en la forma en que se guarda.</summary>
    internal static string Nueva() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// La forma guardada de un id: un GUID en cualquier formato queda en 32 dígitos hexadecimales
    /// en minúscula; cualquier otro texto, sin espacios alrededor.
    /// </summary>
    internal static string NormalizarComoId(string? operationId)
    {
        var id = (operationId ?? string.Empty).Trim();
        return Guid.TryParse(id, out var guid) ? guid.ToString("N") : id;
    }
}
