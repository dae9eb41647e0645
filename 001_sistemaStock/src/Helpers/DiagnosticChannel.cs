namespace sistemaStock.Helpers;

/// <summary>
/// Canal de transporte de los diagnósticos hacia el servidor del soporte
/// (SYSTEM-NOTIFICATIONS.md, Parte 1).
/// </summary>
internal enum DiagnosticChannel
{
    /// <summary>No se sabe o no se causa: se deja en la cola para el canal de siempre.</summary>
    None = 0,

    /// <summary>HTTPS JSON autenticado con HMAC.</summary>
    Api = 1,

    /// <summary>
    /// Envío por correo con el perfil SMTP de la app de diagnóstico (<c>DiagnosticSender</c>).
    /// </summary>
    Smtp = 2,

    /// <summary>Perfil SMTP de registro y avisos del soporte.</summary>
    Support = 3,
}
