/*
 * Exception for bridge market failures that carries a recoverable flag, plus an optional HTTP
 * status code and remote error code.
 */
using System;

namespace sistemaStock.Services
{
    public sealed class UruguayBridgeMarketException : Exception
    {
        public UruguayBridgeMarketException(
            string message,
            bool isRecoverable,
            int? httpStatusCode = null,
            string? remoteErrorCode = null,
            Exception? innerException = null)
            : base(message, innerException)
        {
            IsRecoverable = isRecoverable;
            HttpStatusCode = httpStatusCode;
            RemoteErrorCode = remoteErrorCode;
        }

        /// <summary>
        /// LoadAsync filters on this flag, yet a non-recoverable instance still ends up as Failed
        /// through its general handler.
        /// </summary>
        public bool IsRecoverable { get; }

        public int? HttpStatusCode { get; }

        public string? RemoteErrorCode { get; }
    }
}
