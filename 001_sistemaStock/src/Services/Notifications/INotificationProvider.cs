namespace sistemaStock.Services.Notifications;

/// <summary>Fuente de una sección del centro de avisos; <see cref="SectionId"/> es su clave estable.</summary>
public interface INotificationProvider
{
	string SectionId { get; }
	string Title { get; }
	NotificationPriority Priority { get; }
	Task<NotificationSection> GetSectionAsync(CancellationToken cancellationToken);
}
