namespace sistemaStock.Helpers;

/// <summary>
/// Decisión de la app ante el resultado de la prueba de certificado (MYSQLCLOUD-CENTRAL.md,
/// instancia 2). Se aplica tanto al <c>.iss</c> como al wizard de migración.
/// </summary>
public enum CloudSslVerifyMode
{
    /// <summary>Sin verificación del certificado. No bloquea.</summary>
    Off = 0,

    /// <summary>Se activó VERIFY_CA y el certificado funciona. No bloquea; se deja constancia para soporte.</summary>
    Report = 1,

    /// <summary>Se exige VERIFY_CA. Bloquea.</summary>
    Enforce = 2,
}
