/*
 * Runs async actions one at a time per operation id, while actions for different ids run
 * concurrently.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace sistemaStock.Services
{
    internal static class PointFinancialOperationGate
    {
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates =
            new(StringComparer.Ordinal);

        internal static async Task<T> RunAsync<T>(
            string operationId,
            Func<Task<T>> action)
        {
            if (string.IsNullOrWhiteSpace(operationId))
            {
                throw new ArgumentException("La operación Point es obligatoria.", nameof(operationId));
            }

            ArgumentNullException.ThrowIfNull(action);

            // Keys compare ordinally, so ids that differ only in case get separate gates. The
            // one-slot semaphore admits one action per id, and the finally block releases it even
            // if the action throws.
            SemaphoreSlim gate = Gates.GetOrAdd(operationId, _ => new SemaphoreSlim(1, 1));
            await gate.WaitAsync();
            try
            {
                return await action();
            }
            finally
            {
                gate.Release();
            }
        }
    }
}
