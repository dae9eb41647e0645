namespace sistemaStock.Ventanas;

/// <summary>Respuesta al aviso de un código de barras dudoso.</summary>
public enum BarcodeWarningResult
{
    Accept,
    Skip,
    SkipAll
}
