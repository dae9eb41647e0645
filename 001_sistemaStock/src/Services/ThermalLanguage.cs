namespace sistemaStock.Services;

/// <summary>Lenguaje RAW de la impresora térmica; None imprime por el driver de Windows.</summary>
public enum ThermalLanguage
{
    None,
    ZPL,
    EscPos,
    Tspl
}
