namespace sistemaStock.Services
{
    /// <summary>
    /// La Nube avisó que la cuenta está suspendida; Message es el texto que mandó, si lo hubo.
    /// </summary>
    public sealed class CloudSuspensionDetectedEventArgs : EventArgs
    {
        public CloudSuspensionDetectedEventArgs(string? message) => Message = message;

        public string? Message { get; }
    }
}
