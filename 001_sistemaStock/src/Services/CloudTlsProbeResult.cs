namespace sistemaStock.Services;

/// <summary>Resultado de la prueba del certificado del servidor de la Nube.</summary>
public enum CloudTlsProbeResult
{
    Verified,
    CertificateRejected,
    NotConclusive
}
