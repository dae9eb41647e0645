namespace sistemaStock.Helpers;

/// <summary>El manifiesto de actualización no pasó la verificación; <see cref="Reason"/> dice por qué.</summary>
public sealed class UpdateManifestUntrustedException : Exception
{
    public UpdateManifestUntrustedException(string reason)
        : base("El manifiesto de actualización no es de confianza: " + reason)
    {
        Reason = reason;
    }

    public string Reason { get; }
}
