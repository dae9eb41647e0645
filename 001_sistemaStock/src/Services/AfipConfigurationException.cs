using System;

namespace sistemaStock.Services;

/// <summary>
/// Fallo tipificado del setup AFIP/ARCA. Los consumidores deben consultar
/// <see cref="Code"/> en vez de interpretar el mensaje.
/// </summary>
internal sealed class AfipConfigurationException : InvalidOperationException
{
    public AfipConfigurationException(string code, string message)
        : base(message)
    {
        // The code is stored as given; nothing here validates it or rejects null.
        Code = code;
    }

    public AfipConfigurationException(string code, string message, Exception innerException)
        : base(message, innerException)
    {
        Code = code;
    }

    public string Code { get; }
}
