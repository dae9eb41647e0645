namespace sistemaStock.Helpers;

/// <summary>
/// Resultado de un envío de diagnóstico: si salió bien y el mensaje para el usuario.
/// </summary>
public sealed class DiagnosticSendResult
{
    public bool Success { get; }

    public string Message { get; }

    /// <summary>
    /// Private so results come only from Ok or Fail, which keeps Success tied to the kind of result
    /// the caller meant.
    /// </summary>
    private DiagnosticSendResult(bool success, string message)
    {
        Success = success;
        Message = message;
    }

    public static DiagnosticSendResult Ok(string message) => new(true, message);

    public static DiagnosticSendResult Fail(string message) => new(false, message);
}
