namespace sistemaStock.Helpers;

/// <summary>
/// Estado de la integración con Gemini.
/// </summary>
public enum GeminiIntegrationState
{
    Active,
    Disabled,
    MissingKey
}
