namespace sistemaStock.Helpers
{
    // Resultado de un envío por la ruta de soporte del servidor de email.
    internal enum SupportSendOutcome
    {
        Sent,
        Unavailable,
        Failed
    }
}
