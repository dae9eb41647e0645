using System;

namespace sistemaStock.Helpers
{
    /// <summary>Falla de una operación de datos, con la excepción del proveedor como causa.</summary>
    public sealed class DataAccessException : Exception
    {
        public DataAccessException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
