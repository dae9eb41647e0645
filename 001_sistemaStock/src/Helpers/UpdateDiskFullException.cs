namespace sistemaStock.Helpers;

/// <summary>No hay espacio en disco para el instalador.</summary>
public sealed class UpdateDiskFullException : IOException
{
    public UpdateDiskFullException(string message, Exception innerException) : base(message, innerException) { }
}
