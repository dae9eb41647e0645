using System;

namespace sistemaStock.Models
{
    /// <summary>
    /// Una PC de la sucursal que se registró en la Nube al renovar el permiso de escritura offline.
    /// </summary>
    public sealed record CloudOfflineKnownDevice(string DeviceId, string? DeviceName, DateTime LastSeenUtc);
}
