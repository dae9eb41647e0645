namespace sistemaStock.Helpers;

/// <summary>La base exige una versión del programa más nueva; el mensaje es para el usuario.</summary>
public sealed class VersionCompatibilityException : Exception
{
    public VersionCompatibilityException(string message) : base(message) { }
}
