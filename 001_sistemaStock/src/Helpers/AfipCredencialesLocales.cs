namespace sistemaStock.Helpers;

/// <summary>
/// Si esta PC tiene el certificado de ARCA configurado: la ruta del PFX existe y tiene contraseña.
/// </summary>
internal static class AfipCredencialesLocales
{
    internal static bool EstanConfiguradas()
        => !string.IsNullOrWhiteSpace(Properties.Settings.Default.RutaCertificadoPfx)
           && File.Exists(Properties.Settings.Default.RutaCertificadoPfx)
           && !string.IsNullOrWhiteSpace(Properties.Settings.Default.PasswordCertificado);
}
