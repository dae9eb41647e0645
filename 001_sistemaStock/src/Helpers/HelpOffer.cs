namespace sistemaStock.Helpers;

/// <summary>Qué ayuda ofrece un tema: nada, video, manual o ambos.</summary>
internal enum HelpOffer
{
    None,
    Video,
    Manual,
    Both,
}
