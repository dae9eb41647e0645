namespace sistemaStock.Helpers;

/// <summary>
/// Lo que hizo quien disparó el fallback de suspensión Cloud (PROTOCOLO-CLOUD-SUSPENDIDA.md,
/// Parte C.2). La clave de <see cref="SessionManager.RequestCloudSuspensionFallback"/>: el
/// disparador solo actúa según el resultado y no arma ninguna pantalla alternativa él mismo.
/// </summary>
public enum CloudSuspensionFallbackResult
{
    /// <summary>El usuario cerró el diálogo sin elegir nada, o éste no se pudo mostrar. No hay que hacer nada.</summary>
    Cancelled,

    /// <summary>El usuario eligió «Usar SQLite local»: <c>SessionManager</c> ya cambió a SQLite; seguir con el login alternativo.</summary>
    UseSqliteLocal,

    /// <summary>El usuario eligió «Configurar MySQL local…»: abrir <c>ConfigWindow</c> en el panel
    /// Base compartida; el login alternativo espera a que salga.</summary>
    ConfigureMySqlLocal,

    /// <summary>El usuario eligió «Cerrar»: cerrar la app. El disparador cierra su ventana alternativa
    /// para que el cierre corra el camino normal de <c>MainWindow</c>.</summary>
    Close,
}
