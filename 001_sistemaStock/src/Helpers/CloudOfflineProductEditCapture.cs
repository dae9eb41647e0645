/*
 * Remembers, per product id, the barcode and article name a product had before its first update
 * inside a capture scope. CloudOfflineProductEditScope.Begin makes a capture ambient for the
 * current async flow. RecordBeforeUpdateAsync, run before an update on the same connection and
 * transaction, reads the current row into that capture. Disposing the handle returned by Begin
 * restores whichever capture was active before, so scopes can nest.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;

namespace sistemaStock.Helpers
{
    internal sealed class CloudOfflineProductEditCapture
    {
        private readonly ConcurrentDictionary<int, (string CodigoBarra, string Articulo)> _before =
            new ConcurrentDictionary<int, (string CodigoBarra, string Articulo)>();

        internal void RecordFirst(int productId, string codigoBarra, string articulo)
        {
            // TryAdd keeps the first value, so later updates of the same product in the scope
            // never replace the original state.
            _before.TryAdd(productId, (codigoBarra, articulo));
        }

        internal bool TryGet(int productId, out (string CodigoBarra, string Articulo) before)
        {
            return _before.TryGetValue(productId, out before);
        }
    }

    internal static class CloudOfflineProductEditScope
    {
        private static readonly AsyncLocal<CloudOfflineProductEditCapture> Active =
            new AsyncLocal<CloudOfflineProductEditCapture>();

        internal static CloudOfflineProductEditCapture Current => Active.Value;

        internal static IDisposable Begin(CloudOfflineProductEditCapture capture)
        {
            var previous = Active.Value;
            Active.Value = capture;
            return new Restore(previous);
        }

        internal static async Task RecordBeforeUpdateAsync(DbConnection connection, DbTransaction transaction, int productId, CancellationToken cancellationToken)
        {
            var capture = Active.Value;
            // With no active capture or a non-positive id, nothing is queried. A missing row
            // records nothing.
            if (capture == null || productId <= 0) return;
            var rows = (await connection.QueryAsync<(string CodigoBarra, string Articulo)>(new CommandDefinition(
                    "SELECT CodigoBarra, Articulo FROM Productos WHERE Id = @Id LIMIT 1",
                    new { Id = productId }, transaction: transaction, cancellationToken: cancellationToken)))
                .ToList();
            if (rows.Count == 1) capture.RecordFirst(productId, rows[0].CodigoBarra, rows[0].Articulo);
        }

        private sealed class Restore : IDisposable
        {
            private readonly CloudOfflineProductEditCapture _previous;
            private int _disposed;

            public Restore(CloudOfflineProductEditCapture previous)
            {
                _previous = previous;
            }

            public void Dispose()
            {
                // Interlocked.Exchange makes any later Dispose a no-op, so the previous capture is
                // restored only once.
                if (Interlocked.Exchange(ref _disposed, 1) == 0)
                    Active.Value = _previous;
            }
        }
    }
}
