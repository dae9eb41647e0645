namespace sistemaStock.Services.Notifications;

/// <summary>
/// Destino tipado de un ítem de notificación: la interfaz interpreta <see cref="Kind"/> y abre la
/// pantalla correspondiente (sesión de caja, cierres con diferencia, bajo stock).
/// </summary>
public sealed record NotificationTarget(
	NotificationTargetKind Kind,
	long? SessionId = null,
	DateTime? SessionOpenedAt = null,
	DateTime? SessionClosedAt = null,
	string? ItemKey = null)
{
	/// <summary>Instancia compartida para acciones sin destino.</summary>
	public static NotificationTarget None { get; } = new(NotificationTargetKind.None);
}
