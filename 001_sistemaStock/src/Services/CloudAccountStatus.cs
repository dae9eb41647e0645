namespace sistemaStock.Services;

/// <summary>Resultado de consultar una cuenta de la Nube.</summary>
public enum CloudAccountStatus
{
    Ok,
    NotFound,
    WrongKey,
    Suspended,
    Unavailable,
    NoConnection,
    InvalidResponse
}
