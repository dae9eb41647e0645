namespace sistemaStock.Services.Notifications;

/// <summary>Pantalla que abre un ítem de notificación.</summary>
public enum NotificationTargetKind
{
	None = 0,
	CajaSesion,
	CajaCierresConDiferencia,
	LowStock,
	StockSharedBarcode,
	ArcaHistorialConProblemas,
}
