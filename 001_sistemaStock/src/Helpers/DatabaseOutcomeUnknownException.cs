/*
 * Marks a database operation whose commit failed, so it is unknown whether the changes were saved.
 * CommitAsync wraps a transaction commit and turns any failure into this exception. Contains finds
 * the exception inside wrapped or aggregated exceptions.
 */
using System;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace sistemaStock.Helpers
{
    public sealed class DatabaseOutcomeUnknownException : Exception
    {
        public DatabaseOutcomeUnknownException(string operation, Exception inner)
            : base("No se pudo confirmar el resultado de la operación. Verificá el Historial o los datos guardados antes de repetirla.", inner)
        {
            Operation = operation;
        }

        public string Operation { get; }

        public static async Task CommitAsync(DbTransaction transaction, CancellationToken token, string operation)
        {
            // A token that is already cancelled throws here, before the commit starts, so that
            // case is not reported as an unknown outcome.
            token.ThrowIfCancellationRequested();
            try { await transaction.CommitAsync(token).ConfigureAwait(false); }
            catch (Exception ex) { throw new DatabaseOutcomeUnknownException(operation, ex); }
        }

        public static bool Contains(Exception ex)
        {
            if (ex is DatabaseOutcomeUnknownException) return true;
            // Each inner exception of an aggregate is checked first, then the InnerException chain
            // is followed recursively.
            if (ex is AggregateException aggregate && aggregate.InnerExceptions.Any(Contains)) return true;
            return ex.InnerException != null && Contains(ex.InnerException);
        }
    }
}
