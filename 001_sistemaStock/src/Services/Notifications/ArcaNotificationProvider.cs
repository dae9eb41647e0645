using System.Globalization;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Services.Notifications;

/// <summary>
/// Sección de notificaciones <c>arca</c>: comprobantes electrónicos que ARCA todavía no autorizó
/// (pendientes en la cola) o que rechazó. "Ver comprobantes" abre el historial filtrado por
/// comprobantes con problema fiscal.
/// </summary>
/// <remarks>
/// Sin el certificado de ARCA configurado en esta PC los pendientes no se pueden enviar desde acá;
/// el resumen lo dice para que no se esperen autorizaciones que no van a llegar.
/// </remarks>
public sealed class ArcaNotificationProvider : INotificationProvider
{
	/// <summary>Clave estable de esta sección; no reutilizar para otra tarjeta en SQLite.</summary>
	public const string Id = "arca";

	/// <summary>Cantidad máxima de comprobantes visibles en la sección antes de "Ver comprobantes".</summary>
	public const int MaxPreviewItems = 5;

	private static readonly CultureInfo Ar = CultureInfo.GetCultureInfo("es-AR");

	private readonly Func<CancellationToken, Task<IReadOnlyList<AfipPendiente>>> _reader;
	private readonly Func<DateTime> _argentinaNow;
	private readonly Func<bool> _credencialesConfiguradas;

	/// <param name="reader">Comprobantes pendientes y rechazados de la cola.</param>
	/// <param name="argentinaNow">Fuente del "Hoy" argentino; por defecto
	/// <see cref="ArgentinaTimeHelper.Now"/>.</param>
	/// <param name="credencialesConfiguradas">Si esta PC tiene el certificado de ARCA; sin valor se
	/// asume que sí.</param>
	public ArcaNotificationProvider(
		Func<CancellationToken, Task<IReadOnlyList<AfipPendiente>>> reader,
		Func<DateTime>? argentinaNow = null,
		Func<bool>? credencialesConfiguradas = null)
	{
		_reader = reader ?? throw new ArgumentNullException(nameof(reader));
		_argentinaNow = argentinaNow ?? (() => ArgentinaTimeHelper.Now);
		_credencialesConfiguradas = credencialesConfiguradas ?? (() => true);
	}

	public string SectionId => Id;
	public string Title => "Comprobantes ARCA con problemas";
	public NotificationPriority Priority => NotificationPriority.Alta;

	public async Task<NotificationSection> GetSectionAsync(CancellationToken cancellationToken)
	{
		var comprobantes = await _reader(cancellationToken).ConfigureAwait(false);
		var hoy = _argentinaNow().Date;
		// Rejected invoices go first: they need the user, while pending ones may still go out on
		// the next queue pass.
		var ordenados = comprobantes
			.OrderByDescending(c => c.Estado == AfipPendienteEstado.Error)
			.ThenBy(c => c.FechaCreacion)
			.ToList();

		return new NotificationSection(
			sectionId: Id,
			title: Title,
			priority: Priority,
			items: [.. ordenados.Take(MaxPreviewItems).Select(c => ToItem(c, hoy))],
			stableKeys: [.. ordenados.Select(Key)],
			totalCount: ordenados.Count)
		{
			Summary = BuildSummary(ordenados, _credencialesConfiguradas()),
			ViewAllLabel = "Ver comprobantes",
			ViewAllTarget = new NotificationTarget(NotificationTargetKind.ArcaHistorialConProblemas)
		};
	}

	/// <summary>Clave estable del ítem/visto: id en la cola y estado (un rechazo vuelve a avisar).</summary>
	internal static string Key(AfipPendiente c) =>
		"arca:" + c.Id.ToString(CultureInfo.InvariantCulture) + ":" + (c.Estado == AfipPendienteEstado.Error ? "error" : "pendiente");

	private static NotificationItem ToItem(AfipPendiente c, DateTime hoy)
	{
		var estado = c.Estado == AfipPendienteEstado.Error ? "Rechazado por ARCA" : "Pendiente de autorizar";
		var titulo = "Venta #" + c.VentaId.ToString(CultureInfo.InvariantCulture) + " · " + estado;
		var detalle = c.Estado == AfipPendienteEstado.Error && !string.IsNullOrWhiteSpace(c.UltimoError)
			? c.UltimoError.Trim()
			: c.Intentos > 0 ? $"{c.Intentos.ToString(Ar)} intento(s) de envío" : null;
		// The queue stores UTC; an Unspecified date is read as UTC.
		var creado = ArgentinaTimeHelper.ToArgentinaTime(c.FechaCreacion);
		var cuando = creado.Date == hoy ? "hoy " + creado.ToString("HH:mm", Ar) : creado.ToString("dd/MM HH:mm", Ar);
		return new NotificationItem(Key(c), titulo, detalle, cuando,
			new NotificationTarget(NotificationTargetKind.ArcaHistorialConProblemas, ItemKey: Key(c)));
	}

	/// <summary>"N rechazados · M pendientes", y el aviso del certificado cuando falta.</summary>
	private static string? BuildSummary(IReadOnlyList<AfipPendiente> comprobantes, bool credencialesConfiguradas)
	{
		if (comprobantes.Count == 0)
			return null;
		var rechazados = comprobantes.Count(c => c.Estado == AfipPendienteEstado.Error);
		var pendientes = comprobantes.Count - rechazados;
		var partes = new List<string>();
		if (rechazados > 0) partes.Add(rechazados == 1 ? "1 rechazado" : rechazados.ToString(Ar) + " rechazados");
		if (pendientes > 0) partes.Add(pendientes == 1 ? "1 pendiente" : pendientes.ToString(Ar) + " pendientes");
		if (!credencialesConfiguradas) partes.Add("falta configurar el certificado de ARCA en esta PC");
		return string.Join(" · ", partes);
	}
}
