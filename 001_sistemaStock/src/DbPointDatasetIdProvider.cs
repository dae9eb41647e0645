/*
 * Supplies the point dataset id by delegating to the injected database helper and passing the
 * cancellation token through; a null helper throws at construction.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using sistemaStock.Helpers;

namespace sistemaStock;

internal sealed class DbPointDatasetIdProvider : IPointDatasetIdProvider
{
    private readonly IDatabaseHelper _dbHelper;

    public DbPointDatasetIdProvider(IDatabaseHelper dbHelper)
    {
        _dbHelper = dbHelper ?? throw new ArgumentNullException(nameof(dbHelper));
    }

    public Task<string> GetDatasetIdAsync(CancellationToken cancellationToken = default)
        => _dbHelper.GetPointDatasetIdAsync(cancellationToken);
}
