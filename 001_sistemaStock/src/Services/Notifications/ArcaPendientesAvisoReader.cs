using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Services.Notifications;

/// <summary>
/// Lee de la cola <c>AfipPendientes</c> los comprobantes que el aviso de ARCA muestra: los que
/// siguen pendientes de autorizar y los rechazados, del más viejo al más nuevo.
/// </summary>
public sealed class ArcaPendientesAvisoReader
{
	private readonly IDatabaseHelper _db;

	public ArcaPendientesAvisoReader(IDatabaseHelper db)
	{
		_db = db ?? throw new ArgumentNullException(nameof(db));
	}

	public async Task<IReadOnlyList<AfipPendiente>> ReadAsync(CancellationToken cancellationToken)
	{
		var pendientes = await _db.GetAfipPendientesAsync(cancellationToken).ConfigureAwait(false);
		var errores = await _db.GetAfipErroresAsync(cancellationToken).ConfigureAwait(false);
		return [.. pendientes.Concat(errores).OrderBy(p => p.FechaCreacion).ThenBy(p => p.Id)];
	}
}
