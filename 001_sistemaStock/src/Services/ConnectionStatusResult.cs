namespace sistemaStock.Services
{
    /// <summary>
    /// Respuesta de la Nube al consultar el estado de la cuenta: el código de error y el mensaje
    /// que mandó, si los hubo.
    /// </summary>
    public sealed class ConnectionStatusResult
    {
        public bool Success { get; init; }
        public int StatusCode { get; init; }
        public string? Error { get; init; }
        public string? Message { get; init; }
    }
}
