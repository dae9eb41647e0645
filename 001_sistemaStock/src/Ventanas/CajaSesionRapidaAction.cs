namespace sistemaStock.Ventanas;

/// <summary>Botón con el que se cerró la ventana de apertura o cierre rápido de caja.</summary>
public enum CajaSesionRapidaAction
{
    Cancel,
    Confirm,
    Secondary
}
