using System.Globalization;
using sistemaStock.Helpers;

namespace sistemaStock.Services.Notifications;

/// <summary>
/// Sección de notificaciones <c>cierres-diferencia</c>: cierres de caja con faltante o sobrante
/// en los últimos 7 días calendario (hora argentina),
/// calculada con <see cref="ArgentinaTimeHelper"/>.
/// </summary>
/// <remarks>
/// Con sucursal seleccionada la sección muestra ese local; en modo todas (<c>null</c>), los cierres
/// de todas las sucursales. La tolerancia se resuelve de
/// <see cref="CajaDifferenceSettings.GetToleranciaAsync"/>.
/// </remarks>
public sealed class CierresDiferenciaNotificationProvider : INotificationProvider
{
	/// <summary>Clave estable de esta sección; no reutilizar para otra tarjeta en SQLite.</summary>
	public const string Id = "cierres-diferencia";

	/// <summary>Cantidad máxima de ítems visibles en la sección antes de "Ver cierres".</summary>
	public const int MaxPreviewItems = 5;

	/// <summary>Los 7 días MÁS RECIENTES incluida la fecha del "Hoy" argentino.</summary>
	private const int DiasVentana = 7;

	private static readonly CultureInfo Ar = CultureInfo.GetCultureInfo("es-AR");

	private readonly CajaDifferenceSettings _settings;
	private readonly Func<int?> _sucursalScope;
	private readonly Func<CancellationToken, Task<bool>> _amountsVisible;
	private readonly Func<DateTime> _argentinaNow;

	/// <param name="settings">Configuración de tolerancia + repositorio de cierres con diferencia.</param>
	/// <param name="sucursalScope">Sucursal activa al evaluar; <c>null</c> en modo todas.</param>
	/// <param name="amountsVisible">Pregunta async si el usuario puede ver importes.
	/// Sin valor → no oculta importes.</param>
	/// <param name="argentinaNow">Fuente del "Hoy" argentino; por defecto
	/// <see cref="ArgentinaTimeHelper.Now"/>.</param>
	/// <exception cref="ArgumentNullException"><paramref name="settings"/> o
	/// <paramref name="sucursalScope"/> es <c>null</c>.</exception>
	public CierresDiferenciaNotificationProvider(
		CajaDifferenceSettings settings,
		Func<int?> sucursalScope,
		Func<CancellationToken, Task<bool>>? amountsVisible = null,
		Func<DateTime>? argentinaNow = null)
	{
		_settings = settings ?? throw new ArgumentNullException(nameof(settings));
		_sucursalScope = sucursalScope ?? throw new ArgumentNullException(nameof(sucursalScope));
		// With no visibility check supplied, amounts are shown; the delegate ignores the token and
		// completes synchronously.
		_amountsVisible = amountsVisible ?? (_ => Task.FromResult(true));
		_argentinaNow = argentinaNow ?? (() => ArgentinaTimeHelper.Now);
	}

	public string SectionId => Id;
	public string Title => "Cierres con diferencia";
	public NotificationPriority Priority => NotificationPriority.Alta;

	public async Task<NotificationSection> GetSectionAsync(CancellationToken cancellationToken)
	{
		// Tolerance and visibility are resolved fresh on every evaluation, so configuration or
		// permission changes apply on the next refresh without rebuilding the provider.
		var tolerancia = await _settings.GetToleranciaAsync(cancellationToken).ConfigureAwait(false);
		var visible = await _amountsVisible(cancellationToken).ConfigureAwait(false);
		// DiasVentana - 1 because today counts as one of the seven days: with "today" on the 10th,
		// the window starts at midnight on the 4th, Argentina time, and is converted to UTC before
		// the query.
		var desde = _argentinaNow().Date.AddDays(-(DiasVentana - 1));
		var cierres = await _settings
			.GetCierresConDiferenciaAsync(
				ArgentinaTimeHelper.FromArgentinaLocalToUtc(desde),
				_sucursalScope(),
				tolerancia,
				cancellationToken)
			.ConfigureAwait(false);

		return new NotificationSection(
			sectionId: Id,
			title: Title,
			priority: Priority,
			items: [.. cierres.Take(MaxPreviewItems).Select(c => ToItem(c, visible))],
			stableKeys: [.. cierres.Select(Key)],
			totalCount: cierres.Count)
		{
			// The summary totals are computed over every closing in the window, not only the five
			// in the preview.
			Summary = BuildSummary(cierres, visible),
			ViewAllLabel = "Ver cierres",
			ViewAllTarget = new NotificationTarget(NotificationTargetKind.CajaCierresConDiferencia)
		};
	}

	/// <summary>Clave estable del ítem/visto: id de la sesión de caja.</summary>
	internal static string Key(sistemaStock.Models.CajaSesion c) =>
		"cierre:" + c.Id.ToString(CultureInfo.InvariantCulture);

	/// <summary>Importe para mostrar, o el texto de ocultado si no es visible.</summary>
	internal static string Money(decimal value, bool visible) =>
		visible ? "$ " + CurrencyFormatter.FormatNumber(value, Ar) : "importe oculto";

	private static NotificationItem ToItem(sistemaStock.Models.CajaSesion c, bool visible)
	{
		var diferencia = c.DiferenciaCierre;
		// A difference of zero reads as "Sobrante"; the query is expected to return only closings
		// outside the tolerance.
		var tipo = diferencia < 0 ? "Faltante" : "Sobrante";
		// Math.Abs because the sign is already expressed by the word: -1500 shows as "Faltante $
		// 1.500" (es-AR grouping).
		var primary = visible ? tipo + " " + Money(Math.Abs(diferencia), true) : tipo + " · importe oculto";
		var usuario = string.IsNullOrWhiteSpace(c.UsuarioNombre) ? "Usuario sin nombre" : c.UsuarioNombre;
		// Empty terminal or branch names are dropped so no dangling " · " separators remain; if
		// both are empty, only the user is shown.
		var lugar = string.Join(" · ", new[] { c.TerminalNombre, c.SucursalNombre }.Where(s => !string.IsNullOrWhiteSpace(s)));
		var secondary = string.IsNullOrEmpty(lugar) ? usuario : usuario + " · " + lugar;
		// An open session has no closing date, so its opening date is shown instead.
		var when = (c.FechaCierre ?? c.FechaApertura).ToString("dd/MM HH:mm", Ar);
		var target = new NotificationTarget(NotificationTargetKind.CajaSesion, c.Id, c.FechaApertura, c.FechaCierre, Key(c));
		return new NotificationItem(Key(c), primary, secondary, when, target);
	}

	/// <summary>Resumen "N cierres · últimos 7 días · faltante $ X · sobrante $ Y" (omite montos en cero).</summary>
	private static string? BuildSummary(IReadOnlyList<sistemaStock.Models.CajaSesion> cierres, bool visible)
	{
		// Null rather than an empty string means the section shows no summary line at all.
		if (cierres.Count == 0)
			return null;
		var cantidad = cierres.Count == 1 ? "1 cierre" : cierres.Count.ToString(Ar) + " cierres";
		var rango = $"últimos {DiasVentana} días";
		if (!visible)
			return cantidad + " · " + rango + " · importes ocultos";

		var (faltante, sobrante) = CajaDifferenceSettings.Totalizar(cierres);
		var partes = new List<string> { cantidad, rango };
		// Zero totals are omitted; if every closing went in the same direction, only that part
		// appears.
		if (faltante > 0) partes.Add("faltante " + Money(faltante, true));
		if (sobrante > 0) partes.Add("sobrante " + Money(sobrante, true));
		return string.Join(" · ", partes);
	}
}
