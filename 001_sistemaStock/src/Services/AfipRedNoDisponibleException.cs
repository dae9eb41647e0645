/*
 * Declares a sealed exception whose message and optional inner exception go straight to Exception.
 */
using System;

namespace sistemaStock.Services
{
    public sealed class AfipRedNoDisponibleException : Exception
    {
        public AfipRedNoDisponibleException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }
}
