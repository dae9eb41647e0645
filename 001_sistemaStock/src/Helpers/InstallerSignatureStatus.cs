namespace sistemaStock.Helpers;

/// <summary>Resultado de verificar la firma Authenticode del instalador.</summary>
internal enum InstallerSignatureStatus
{
    Signed,
    SignedNotTrusted,
    Unsigned,
    Error,
}
