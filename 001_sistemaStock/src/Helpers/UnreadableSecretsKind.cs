namespace sistemaStock.Helpers;

/// <summary>Por qué un archivo de secretos no se pudo leer.</summary>
internal enum UnreadableSecretsKind
{
    None,
    Empty,
    EmptyOrTruncated = Empty,
    ZeroFilled,
    NotPortable,
    Other
}
