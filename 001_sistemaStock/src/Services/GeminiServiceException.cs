using System;

namespace sistemaStock.Services;

/// <summary>
/// Falla del servicio Gemini con un mensaje apto para el usuario y su clasificación: transitoria,
/// servicio no disponible, cuota superada o configuración.
/// </summary>
public class GeminiServiceException : Exception
{
    public GeminiServiceException(
        string message,
        Exception? innerException = null,
        bool isTransient = false,
        bool isServiceUnavailable = false,
        bool isRateLimited = false,
        bool isConfiguration = false)
        : base(message, innerException)
    {
        IsTransient = isTransient;
        IsServiceUnavailable = isServiceUnavailable;
        IsRateLimited = isRateLimited;
        IsConfiguration = isConfiguration;
    }

    public string UserFriendlyMessage => Message;

    public bool IsTransient { get; }

    public bool IsServiceUnavailable { get; }

    public bool IsRateLimited { get; }

    public bool IsConfiguration { get; }
}
