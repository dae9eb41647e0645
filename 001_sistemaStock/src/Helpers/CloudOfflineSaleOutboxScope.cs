/*
 * Holds a sale outbox entry as ambient state for the current async flow. Begin sets the entry and
 * returns a handle whose Dispose puts the previous entry back, so nested scopes unwind in order.
 * Current reads null outside any scope.
 */
using System;
using System.Threading;

namespace sistemaStock.Helpers
{
    internal sealed record CloudOfflineSaleOutboxEntry(
        string CommandType,
        string DedupeKeyPrefix,
        string TenantAlias,
        int SucursalId,
        int? UsuarioId,
        string DeviceId,
        Func<long, string> BuildPayloadJson);

    internal static class CloudOfflineSaleOutboxScope
    {
        private static readonly AsyncLocal<CloudOfflineSaleOutboxEntry> Active = new AsyncLocal<CloudOfflineSaleOutboxEntry>();

        internal static CloudOfflineSaleOutboxEntry Current => Active.Value;

        internal static IDisposable Begin(CloudOfflineSaleOutboxEntry entry)
        {
            var previous = Active.Value;
            Active.Value = entry;
            return new Restore(previous);
        }

        private sealed class Restore : IDisposable
        {
            private readonly CloudOfflineSaleOutboxEntry _previous;
            private int _disposed;

            public Restore(CloudOfflineSaleOutboxEntry previous) => _previous = previous;

            public void Dispose()
            {
                // Only the first Dispose restores the previous entry; later calls do nothing.
                if (Interlocked.Exchange(ref _disposed, 1) == 0)
                    Active.Value = _previous;
            }
        }
    }
}
