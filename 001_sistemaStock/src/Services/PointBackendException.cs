/*
 * Exception carrying an optional numeric status code and string code beside the message; both are
 * read-only and null when not supplied.
 */
using System;

namespace sistemaStock.Services
{
    public sealed class PointBackendException : Exception
    {
        public PointBackendException(string message, int? statusCode = null, string? code = null, Exception? innerException = null)
            : base(message, innerException)
        {
            StatusCode = statusCode;
            Code = code;
        }

        public int? StatusCode { get; }

        public string? Code { get; }
    }
}
