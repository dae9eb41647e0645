using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using sistemaStock.Models;

namespace sistemaStock.Helpers;

/// <summary>
/// Journal persistente de los intentos de cobro Point en curso, uno por operación.
/// </summary>
public interface IPointJournalStore
{
    Task<PointCheckoutAttempt?> GetAsync(string operationId, CancellationToken ct = default);

    Task<IReadOnlyList<PointCheckoutAttempt>> ListAsync(CancellationToken ct = default);

    Task SaveAsync(PointCheckoutAttempt attempt, CancellationToken ct = default);

    /// <summary>
    /// Crea el intento en fase Prepared; si ya existe uno con ese identificador lo devuelve sin tocarlo.
    /// </summary>
    Task<PointCheckoutAttempt> CreateAsync(string operationId, PointCheckoutPreparation preparation, CancellationToken ct = default);
}
