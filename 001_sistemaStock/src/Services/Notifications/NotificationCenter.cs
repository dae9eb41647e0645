using System.Globalization;

namespace sistemaStock.Services.Notifications;

/// <summary>Estado de una sección: su definición + cantidad sin ver + fallo actual del proveedor.</summary>
public sealed class NotificationSectionState
{
	public NotificationSectionState(NotificationSection section, int unseenCount, string? failureMessage)
	{
		Section = section;
		UnseenCount = unseenCount;
		FailureMessage = failureMessage;
	}

	/// <summary>Última sección válida recibida del proveedor.</summary>
	public NotificationSection Section { get; }

	/// <summary>Cantidad de claves de ítem aún no marcadas como vistas (0 = todo visto).</summary>
	public int UnseenCount { get; }

	/// <summary>Detalle del fallo del proveedor en la pasada actual; <c>null</c> si terminó bien.
	/// Ante un fallo el centro conserva la última <see cref="Section"/> (estado "error suave").</summary>
	public string? FailureMessage { get; }

	/// <summary>Hubo un fallo en la última evaluación (recuperable en la próxima pasada).</summary>
	public bool HasFailed => FailureMessage != null;

	/// <summary>La tarjeta se muestra con una sección no vacía o un fallo que el usuario debe ver.</summary>
	public bool IsVisible => Section.TotalCount > 0 || HasFailed;
}

/// <summary>Estado agregado del centro: secciones en orden de prioridad + derivados de la campana.</summary>
public sealed class NotificationCenterState
{
	public NotificationCenterState(IReadOnlyList<NotificationSectionState> sections)
	{
		Sections = sections;
		UnseenCount = sections.Sum(s => s.UnseenCount);
		TotalCount = sections.Sum(s => s.Section.TotalCount);
		HasUnseenHighPriority = sections.Any(s => s.Section.Priority == NotificationPriority.Alta && s.UnseenCount > 0);
	}

	/// <summary>Estado sin secciones.</summary>
	public static NotificationCenterState Empty { get; } = new(Array.Empty<NotificationSectionState>());

	public IReadOnlyList<NotificationSectionState> Sections { get; }

	/// <summary>Suma de las cantidades sin ver del estado (base del Badge).</summary>
	public int UnseenCount { get; }

	public int TotalCount { get; }

	/// <summary>Hay al menos una sección de prioridad Alta con algo sin ver.</summary>
	public bool HasUnseenHighPriority { get; }

	/// <summary>Badge listo para mostrar: vacío en 0, el número exacto en 1..9 y "9+" desde 10.</summary>
	public string BadgeText => NotificationCenter.FormatBadge(UnseenCount);

	/// <summary>Estado de la sección <paramref name="sectionId"/>, o <c>null</c> si no hay proveedor con esa clave.</summary>
	public NotificationSectionState? Find(string sectionId) =>
		Sections.FirstOrDefault(s => string.Equals(s.Section.Id, sectionId, StringComparison.Ordinal));
}

/// <summary>
/// Orquestador independiente de la interfaz: mantiene los proveedores registrados (en orden de registro)
/// y sus secciones, evalúa cada uno en paralelo con tolerancia a fallos por proveedor, y gestiona el
/// estado visto con <see cref="INotificationSeenStore"/> (persistencia inyectada).
/// Los proveedores jamás se ejecutan en el constructor.
/// </summary>
public sealed class NotificationCenter
{
	/// <summary>Techo visual del Badge: arriba de este valor se muestra <c>9+</c>.</summary>
	public const int MaxBadgeValue = 9;

	private readonly INotificationSeenStore _seenStore;
	private readonly object _gate = new();
	private List<Slot> _slots = [];

	/// <param name="seenStore">Almacén del último estado visto; no puede ser <c>null</c>.</param>
	/// <exception cref="ArgumentNullException"><paramref name="seenStore"/> es <c>null</c>.</exception>
	public NotificationCenter(INotificationSeenStore seenStore)
	{
		_seenStore = seenStore ?? throw new ArgumentNullException(nameof(seenStore));
	}

	/// <summary>Texto del Badge para un total sin ver: vacío en 0, exacto en 1..9, <c>9+</c> desde 10.</summary>
	public static string FormatBadge(int unseen) =>
		unseen <= 0
			? string.Empty
			: unseen <= MaxBadgeValue
				? unseen.ToString(CultureInfo.InvariantCulture)
				: MaxBadgeValue.ToString(CultureInfo.InvariantCulture) + "+";

	/// <summary>Hay al menos un proveedor registrado.</summary>
	public bool HasProviders
	{
		get
		{
			lock (_gate)
				return _slots.Count > 0;
		}
	}

	/// <summary>Hay un proveedor registrado con esa clave.</summary>
	public bool HasProvider(string sectionId)
	{
		lock (_gate)
			return _slots.Any(s => s.Provider.SectionId == sectionId);
	}

	/// <summary>
	/// Registra el conjunto completo de proveedores en el orden recibido. El visto
	/// se rehidrata desde <see cref="INotificationSeenStore"/> SOLO para las claves nuevas o con
	/// instancia distinta; si se vuelve a registrar la MISMA instancia de una clave, se preservan su
	/// sección y su visto en memoria (evita pisar un <see cref="MarkSeen"/> ya persistido con una
	/// lectura anterior del store). Una clave repetida en el conjunto es un error de programación.
	/// Cambiar el conjunto no dispara ningún evento de cambio: llamar a <see cref="GetState"/> /
	/// <see cref="RefreshAsync"/> después para recalcular.
	/// </summary>
	/// <exception cref="ArgumentNullException"><paramref name="providers"/> es <c>null</c>.</exception>
	/// <exception cref="ArgumentException">Dos o más proveedores comparten la misma clave.</exception>
	public void SetProviders(IEnumerable<INotificationProvider> providers)
	{
		if (providers == null)
			throw new ArgumentNullException(nameof(providers));
		var list = providers.ToList();
		// Checked before taking the lock so that a duplicate key throws without altering the
		// current set.
		var duplicada = list.GroupBy(p => p.SectionId, StringComparer.Ordinal).FirstOrDefault(g => g.Count() > 1);
		if (duplicada is not null)
			throw new ArgumentException(
				"El identificador de sección '" + duplicada.Key + "' está repetido.", nameof(providers));
		lock (_gate)
		{
			// Providers that are absent from the new set are simply dropped, along with their
			// in-memory seen set; whatever was persisted stays in the store.
			var previos = _slots.ToDictionary(s => s.Provider.SectionId, StringComparer.Ordinal);
			var slots = new List<Slot>(list.Count);
			for (var i = 0; i < list.Count; i++)
			{
				var provider = list[i];
				// Reusing a slot requires the same instance, not just the same key; a new instance
				// of the same key re-reads the seen set from the store and starts without a
				// section.
				if (previos.TryGetValue(provider.SectionId, out var previo) && ReferenceEquals(previo.Provider, provider))
				{
					slots.Add(new Slot(provider, i, previo.Seen) { Section = previo.Section, Failure = previo.Failure });
				}
				else
				{
					slots.Add(new Slot(
						provider, i, new HashSet<string>(_seenStore.Load(provider.SectionId), StringComparer.Ordinal)));
				}
			}
			_slots = slots;
		}
	}

	/// <summary>Estado actual: secciones con resultado propio o fallo pendiente, ordenadas por prioridad.</summary>
	public NotificationCenterState GetState()
	{
		lock (_gate)
			return BuildState();
	}

	/// <summary>Claves de la sección que todavía no están marcadas como vistas (vacío si no existe).</summary>
	public IReadOnlyCollection<string> GetUnseenKeys(string sectionId)
	{
		lock (_gate)
		{
			var slot = _slots.FirstOrDefault(s => string.Equals(s.Provider.SectionId, sectionId, StringComparison.Ordinal));
			if (slot?.Section == null)
				return Array.Empty<string>();
			return slot.Section.StableKeys.Where(key => !slot.Seen.Contains(key)).ToList();
		}
	}

	/// <summary>
	/// Evalúa los proveedores registrados (o el subconjunto indicado) EN PARALELO, aislando fallos:
	/// si uno lanza, conserva su sección previa y marca el fallo; los demás se actualizan igual.
	/// Una <see cref="NotificationSection"/> null o con otro <c>Id</c> que el del
	/// proveedor también es fallo del proveedor (no contamina la sección previa).
	/// Las secciones que nunca obtuvieron datos NO son visibles hasta terminar bien.
	/// </summary>
	/// <param name="sectionIds">Secciones a evaluar; <c>null</c> evalúa todas las registradas.
	/// Claves inexistentes se ignoran (no generan fallo).</param>
	/// <param name="cancellationToken">Cancelación de la evaluación. Este método NO captura las
	/// cancelaciones: si el token cancela, la <see cref="OperationCanceledException"/> se lanza.</param>
	/// <returns>El estado resultante (snapshot posterior a esta evaluación).</returns>
	public async Task<NotificationCenterState> RefreshAsync(
		IReadOnlyCollection<string>? sectionIds = null, CancellationToken cancellationToken = default)
	{
		List<Slot> slots;
		lock (_gate)
			slots = _slots.Where(s => sectionIds == null || sectionIds.Contains(s.Provider.SectionId, StringComparer.Ordinal)).ToList();

		// Providers run outside the lock so a slow provider does not block GetState or MarkSeen; a
		// cancellation propagates from here and leaves no slot updated.
		var results = await Task.WhenAll(slots.Select(slot => RunProviderAsync(slot, cancellationToken)));

		lock (_gate)
		{
			foreach (var (slot, section, failure) in results)
			{
				// Compared by reference: SetProviders builds new Slot objects, so results for
				// slots from a replaced set are discarded even when the key matches.
				if (!_slots.Contains(slot))
					continue; // conjunto reemplazado durante la evaluación: resultado descartado
				if (section != null)
				{
					slot.Section = section;
					slot.Failure = null;
				}
				else
				{
					// On failure the previous Section is kept; only the error message changes, so
					// the card keeps showing the last valid data.
					slot.Failure = failure;
				}
			}
			return BuildState();
		}
	}

	/// <summary>
	/// Marca ítems como vistos (todos si <paramref name="sectionId"/> es <c>null</c>). Persiste solo
	/// las secciones cuyo conjunto de claves vistas cambió. Devuelve <c>true</c> si algo se persistió.
	/// Secciones nunca evaluadas (<c>Section == null</c>) se ignoran.
	/// </summary>
	public bool MarkSeen(string? sectionId = null)
	{
		lock (_gate)
		{
			var changed = false;
			foreach (var slot in Select(sectionId))
			{
				if (slot.Section == null)
					continue;
				// The seen set is replaced by the current keys, not merged, so keys that no longer
				// appear are dropped from storage.
				changed |= Persist(slot, new HashSet<string>(slot.Section.StableKeys, StringComparer.Ordinal));
			}
			return changed;
		}
	}

	/// <summary>
	/// Marca como no vistos los ítems actuales de la sección (o de todas si es <c>null</c>): las claves
	/// dejan de estar en el conjunto visto (memoria y persistencia inmediata). Devuelve <c>true</c> si
	/// algo se persistió. Las secciones sin ítems actuales se omiten.
	/// </summary>
	public bool MarkUnread(string? sectionId = null)
	{
		lock (_gate)
		{
			var changed = false;
			foreach (var slot in Select(sectionId))
			{
				// Skipped when there are no items: the key difference would be empty and nothing
				// should be persisted.
				if (slot.Section == null || slot.Section.TotalCount == 0)
					continue;
				var keys = new HashSet<string>(slot.Seen, StringComparer.Ordinal);
				keys.ExceptWith(slot.Section.StableKeys);
				changed |= Persist(slot, keys);
			}
			return changed;
		}
	}

	private IEnumerable<Slot> Select(string? sectionId) =>
		_slots.Where(s => sectionId == null || string.Equals(s.Provider.SectionId, sectionId, StringComparison.Ordinal));

	/// <summary>Guarda solo si el conjunto cambió; persiste las claves ordenadas.</summary>
	private bool Persist(Slot slot, HashSet<string> keys)
	{
		// An identical set skips writing to the store, so repeated MarkSeen calls with no new
		// items cause no I/O.
		if (slot.Seen.SetEquals(keys))
			return false;
		slot.Seen = keys;
		// Sorted with an ordinal comparer so the persisted list is deterministic for the same set.
		_seenStore.Save(slot.Provider.SectionId, keys.OrderBy(k => k, StringComparer.Ordinal).ToList());
		return true;
	}

	/// <summary>Ejecuta un proveedor aislando fallos; un null o Id ajeno cuenta como fallo.</summary>
	private static async Task<(Slot Slot, NotificationSection? Section, string? Failure)> RunProviderAsync(Slot slot, CancellationToken ct)
	{
		try
		{
			var section = await slot.Provider.GetSectionAsync(ct).ConfigureAwait(false);
			// A null section or one with someone else's Id is rejected so it cannot overwrite
			// another card's state or keys.
			if (section == null || !string.Equals(section.Id, slot.Provider.SectionId, StringComparison.Ordinal))
				return (slot, null, FailureText(slot.Provider));
			return (slot, section, null);
		}
		catch (OperationCanceledException) when (ct.IsCancellationRequested)
		{
			throw;
		}
		catch (Exception)
		{
			return (slot, null, FailureText(slot.Provider));
		}
	}

	private static string FailureText(INotificationProvider provider) =>
		"No se pudo actualizar «" + provider.Title + "». Se mantiene el último estado válido.";

	private NotificationCenterState BuildState()
	{
		// Slots never evaluated and without failure stay hidden; after a first failure they appear
		// as an empty section with the error.
		var visibles = _slots.Where(s => s.Section != null || s.Failure != null);
		// If there is no section yet, the provider's priority is used; ties keep registration
		// order.
		var ordenados = visibles.OrderBy(s => s.Section?.Priority ?? s.Provider.Priority).ThenBy(s => s.Order);
		var sections = ordenados.Select(slot =>
		{
			// Placeholder with no items for a failure without prior data; it yields an unseen
			// count of 0.
			var section = slot.Section ?? new NotificationSection(slot.Provider.SectionId, slot.Provider.Title, slot.Provider.Priority, null, null);
			var unseen = section.StableKeys.Count(key => !slot.Seen.Contains(key));
			return new NotificationSectionState(section, unseen, slot.Failure);
		});
		return new NotificationCenterState(sections.ToList());
	}

	/// <summary>Registro por sección: proveedor + orden de registro + último estado y visto vigentes.</summary>
	private sealed class Slot
	{
		public Slot(INotificationProvider provider, int order, HashSet<string> seen)
		{
			Provider = provider;
			Order = order;
			Seen = seen;
		}

		public INotificationProvider Provider { get; }

		/// <summary>Posición dentro de <see cref="NotificationCenter.SetProviders"/> (desempate estable).</summary>
		public int Order { get; }

		public HashSet<string> Seen { get; set; }

		public NotificationSection? Section { get; set; }

		public string? Failure { get; set; }
	}
}
