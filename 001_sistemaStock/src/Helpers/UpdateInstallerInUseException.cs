namespace sistemaStock.Helpers;

/// <summary>Otro proceso tiene abierto el archivo del instalador.</summary>
public sealed class UpdateInstallerInUseException : IOException
{
    public UpdateInstallerInUseException(string message, Exception innerException) : base(message, innerException) { }
}
