/*
 * Exception that carries the path and role of a database needing recovery, plus whether local data
 * was probably copied; role defaults to MainLocal and the flag to false.
 */
using System;

namespace sistemaStock.Helpers
{
    // Exige una decisión explícita de recuperación sobre la base de datos indicada.
    internal sealed class SqliteRecoveryRequiredException : InvalidOperationException
    {
        public string DatabasePath { get; }
        public SqliteDatabaseRole DatabaseRole { get; }
        public bool LocalDataLikelyCopied { get; }

        /// <summary>
        /// Because it derives from InvalidOperationException, handlers catching that base type also
        /// catch this one unless a more specific catch comes first.
        /// </summary>
        public SqliteRecoveryRequiredException(
            string message,
            string databasePath,
            SqliteDatabaseRole databaseRole = SqliteDatabaseRole.MainLocal,
            Exception? innerException = null,
            bool localDataLikelyCopied = false)
            : base(message, innerException)
        {
            DatabasePath = databasePath;
            DatabaseRole = databaseRole;
            LocalDataLikelyCopied = localDataLikelyCopied;
        }
    }
}
