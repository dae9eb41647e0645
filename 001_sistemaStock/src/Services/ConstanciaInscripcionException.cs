using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Authentication;
using System.Text.Json;
namespace sistemaStock.Services
{
    /// <summary>
    /// Error al leer el certificado de constancia de inscripción del servidor.
    /// </summary>
    public sealed class ConstanciaInscripcionException : Exception
    {
        /// <summary>
        /// Holds the raw response text, when one was available, so it can be inspected along with
        /// the error.
        /// </summary>
        public string? ResponseContent { get; }

        public ConstanciaInscripcionException(string message, string? responseContent = null, Exception? inner = null)
            : base(message, inner)
        {
            ResponseContent = responseContent;
        }
    }
}
