using System.Threading;
using System.Threading.Tasks;

namespace sistemaStock.Helpers;

/// <summary>
/// Identificador del conjunto de datos (base) con el que opera Point en esta PC.
/// </summary>
public interface IPointDatasetIdProvider
{
    Task<string> GetDatasetIdAsync(CancellationToken cancellationToken = default);
}
