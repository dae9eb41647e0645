using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Services.Notifications;

/// <summary>
/// Sección de notificaciones <c>bajo-stock</c>: productos con stock menor o igual
/// al umbral configurado.
/// </summary>
/// <remarks>
/// La carga se delega en una fuente de datos inyectada; <see cref="LowStockSnapshot"/> aporta
/// las claves y el detalle de cada ítem. El umbral se pasa POR PARÁMETRO al cargar —no se guarda
/// como estado del provider—.
/// </remarks>
public sealed class LowStockNotificationProvider : INotificationProvider
{
	/// <summary>Clave estable de esta sección; no reutilizar para otra tarjeta en SQLite.</summary>
	public const string Id = "bajo-stock";

	/// <summary>Cantidad máxima de productos visibles en la sección antes de "Abrir Reposición".</summary>
	public const int MaxPreviewItems = 5;

	private readonly Func<int> _threshold;
	private readonly Func<int, CancellationToken, Task<LowStockSnapshot>> _loader;
	/// <summary>
	/// Volatile because the snapshot is written from the await continuation, which may run off the
	/// UI thread, and read through LastSnapshot from another thread.
	/// </summary>
	private volatile LowStockSnapshot? _lastSnapshot;

	/// <param name="threshold">Umbral vigente al evaluar.</param>
	/// <param name="loader">Fuente de datos que recibe el umbral y la cancelación.</param>
	/// <exception cref="ArgumentNullException"><paramref name="threshold"/> o
	/// <paramref name="loader"/> es <c>null</c>.</exception>
	public LowStockNotificationProvider(Func<int> threshold, Func<int, CancellationToken, Task<LowStockSnapshot>> loader)
	{
		_threshold = threshold ?? throw new ArgumentNullException(nameof(threshold));
		_loader = loader ?? throw new ArgumentNullException(nameof(loader));
	}

	public string SectionId => Id;
	public string Title => "Productos por agotarse";
	public NotificationPriority Priority => NotificationPriority.Media;

	/// <summary>Último snapshot cargado con éxito en una evaluación.</summary>
	public LowStockSnapshot? LastSnapshot => _lastSnapshot;

	public async Task<NotificationSection> GetSectionAsync(CancellationToken cancellationToken)
	{
		// The threshold is read at call time and passed to the loader, so a changed setting is
		// used on the next refresh without reconstructing the provider.
		var snapshot = await _loader(_threshold(), cancellationToken).ConfigureAwait(false);
		// Assigned only after the loader succeeds; if it throws, LastSnapshot keeps the previous
		// successful snapshot.
		_lastSnapshot = snapshot;
		return ToSection(snapshot);
	}

	/// <summary>Mapeo PURO de un snapshot a la sección (testeable sin BD): claves + preview de hasta
	/// <see cref="MaxPreviewItems"/> + total.</summary>
	/// <exception cref="ArgumentNullException"><paramref name="snapshot"/> es <c>null</c>.</exception>
	public static NotificationSection ToSection(LowStockSnapshot snapshot)
	{
		if (snapshot == null)
			throw new ArgumentNullException(nameof(snapshot));

		var preview = snapshot.PreviewItems
			.Take(MaxPreviewItems)
			.Select(item => new NotificationItem(
				item.StableKey,
				item.DisplayName,
				item.SecondaryText,
				item.QuantityDisplay,
				new NotificationTarget(NotificationTargetKind.LowStock, ItemKey: item.StableKey)))
			.ToList();

		// The title and priority are repeated as literals here because ToSection is static; they
		// must stay in sync with Title and Priority.
		return new NotificationSection(
			sectionId: Id,
			title: "Productos por agotarse",
			priority: NotificationPriority.Media,
			items: preview,
			stableKeys: snapshot.StableKeys,
			totalCount: snapshot.TotalCount)
		{
			ViewAllLabel = "Abrir Reposición",
			ViewAllTarget = new NotificationTarget(NotificationTargetKind.LowStock)
		};
	}
}
