namespace sistemaStock.Helpers
{
    // Un envío al buzón de soporte: la intención (sugerencia, error o consulta),
    // el asunto, el texto, el dato con el que se puede responder y, si el caso lo
    // amerita, un archivo adjunto.
    internal sealed record SupportMessage(
        string Kind,
        string Subject,
        string Text,
        string? ReplyTo = null,
        // Identificador opaco de la instalación.
        string? InstallId = null,
        string? AppVersion = null,
        string? AttachmentFileName = null,
        byte[]? Attachment = null);
}
