namespace sistemaStock.Services.Notifications;

/// <summary>Prioridad de una sección; el centro ordena de Alta a Media.</summary>
public enum NotificationPriority
{
	Alta = 0,
	Media = 1,
}
