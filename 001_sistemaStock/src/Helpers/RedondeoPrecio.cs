namespace sistemaStock.Helpers;

/// <summary>Múltiplo al que se redondea hacia arriba un precio; el valor es el múltiplo.</summary>
public enum RedondeoPrecio
{
    Ninguno = 0,
    A10 = 10,
    A100 = 100
}
