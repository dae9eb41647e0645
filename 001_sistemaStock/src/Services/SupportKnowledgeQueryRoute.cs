namespace sistemaStock.Services;

/// <summary>
/// Destino de una pregunta: base de soporte, datos operativos, ambos o fuera de alcance.
/// </summary>
public enum SupportKnowledgeQueryRoute
{
    Support,
    Data,
    Mixed,
    OutOfScope
}
