namespace sistemaStock.Helpers;

/// <summary>Resultado de ofrecer habilitar TLS 1.2 en Windows.</summary>
public enum Tls12EnableResult
{
    Enabled,
    Declined,
    Failed
}
