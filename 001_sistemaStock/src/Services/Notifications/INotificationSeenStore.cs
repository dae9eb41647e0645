namespace sistemaStock.Services.Notifications;

/// <summary>Persistencia de las claves ya vistas de cada sección.</summary>
public interface INotificationSeenStore
{
	IReadOnlyCollection<string> Load(string sectionId);
	void Save(string sectionId, IReadOnlyCollection<string> keys);
}
