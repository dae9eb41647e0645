namespace sistemaStock.Services;

/// <summary>Pasos de la instalación de MySQL en esta PC, en orden.</summary>
public enum MySqlSetupStep
{
    VisualCpp,
    Download,
    Extract,
    Configure,
    Initialize,
    Service,
    Accounts,
    Firewall
}
