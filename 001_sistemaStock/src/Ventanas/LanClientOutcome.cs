namespace sistemaStock.Ventanas;

/// <summary>Resultado de una operación de conexión cliente LAN.</summary>
internal sealed record LanClientOutcome(bool Success, string Message, string? BackupPath = null);
