/*
 * Represents a database operation that could not start because the server is unreachable. It
 * carries a fixed user-facing message and the operation's name, and deriving from DbException lets
 * existing DbException handlers catch it.
 */
using System;
using System.Data.Common;

namespace sistemaStock.Helpers
{
    public sealed class DatabaseOfflineException : DbException
    {
        public const string MensajeAmigable =
            "No hay conexión con el servidor de datos. La operación no se inició y no modificó nada; " +
            "el sistema sigue intentando reconectar y vas a poder reintentar cuando vuelva la conexión.";

        public DatabaseOfflineException(string operationName, Exception innerException = null)
            : base(MensajeAmigable, innerException)
        {
            // A null or blank name becomes a placeholder and any other name is trimmed, so
            // OperationName is never null or empty.
            OperationName = string.IsNullOrWhiteSpace(operationName)
                ? "<desconocida>" : operationName.Trim();
        }

        public string OperationName { get; }
    }
}
