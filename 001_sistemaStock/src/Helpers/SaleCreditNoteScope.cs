using System;
using System.Threading;

namespace sistemaStock.Helpers;

/// <summary>
/// La nota de crédito que una venta intentó usar como saldo a favor ya fue utilizada en otra venta.
/// </summary>
public sealed class NotaCreditoYaUtilizadaException : InvalidOperationException
{
    public const string MensajeNotaUsada = "La nota de crédito aplicada como saldo a favor ya fue utilizada en otra venta.";

    /// <summary>
    /// Mensaje de la excepción, con la aclaración de que la venta no se registró.
    /// </summary>
    public const string MensajeUsuario = MensajeNotaUsada + " No se registró esta venta.";

    public NotaCreditoYaUtilizadaException(long notaId)
        : base(MensajeUsuario)
    {
        NotaId = notaId;
    }

    public long NotaId { get; }
}

internal sealed class SaleCreditNoteScope : IDisposable
{
    // Un valor nulo o no positivo deja el ámbito vacío; al liberarlo se restaura el anterior.
    private static readonly AsyncLocal<long?> Ambient = new();

    internal static long? CurrentNotaId => Ambient.Value;

    private readonly long? previous;

    private SaleCreditNoteScope(long? notaId)
    {
        // The previous value is saved so nested scopes unwind in order. AsyncLocal keeps the value
        // within the current async flow only.
        previous = Ambient.Value;
        // Zero, negative or null all store null, so CurrentNotaId is either a positive id or null.
        Ambient.Value = notaId > 0 ? notaId : null;
    }

    internal static IDisposable Begin(long? notaId)
    {
        return new SaleCreditNoteScope(notaId);
    }

    public void Dispose()
    {
        // Disposing out of order restores whatever value this scope saw when it was created, not
        // the latest one.
        Ambient.Value = previous;
    }
}
