namespace sistemaStock.Models;

/// <summary>
/// Plan de uso de la API de Gemini; define las cuotas por modelo.
/// </summary>
public enum GeminiQuotaPlan
{
    Free,
    Tier1,
    Tier2,
    Tier3
}
