/*
 * Exception thrown for a read chain nested too deeply. It keeps the operation name and depth, and
 * its message asks the user to retry.
 */
namespace sistemaStock.Helpers;

internal sealed class UiReadReentrancyException : InvalidOperationException
{
    internal UiReadReentrancyException(string operation, int depth)
        : base($"La lectura de {operation} se estaba volviendo a pedir en cadena ({depth} niveles) y se detuvo para no cerrar PRIRATO. Volvé a intentar; el caso quedó registrado para soporte.")
    {
        Operation = operation;
        Depth = depth;
    }

    internal string Operation { get; }
    internal int Depth { get; }
}
