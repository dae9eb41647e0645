namespace sistemaStock.Helpers;

/// <summary>Resultado del envío de un incidente por SMTP.</summary>
internal enum SmtpOutcome
{
    NotConfigured,
    Accepted,
    Rejected,
}
