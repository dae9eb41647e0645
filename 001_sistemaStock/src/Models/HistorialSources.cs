using System;

namespace sistemaStock.Models
{
    /// <summary>Orígenes que lee el historial: ventas, notas y remitos.</summary>
    [Flags]
    public enum HistorialSources
    {
        Ventas = 1,
        Notas = 2,
        Remitos = 4,
        Todas = Ventas | Notas | Remitos,
        All = Todas
    }
}
