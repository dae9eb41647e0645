using System;

namespace sistemaStock.Helpers;

/// <summary>Bus de eventos para notificar que se emitió una nueva nota.</summary>
public static class NotasEventHub
{
    public static event EventHandler<NotaEmitidaEventArgs>? NotaEmitida;

    /// <summary>
    /// Ids of zero or less are dropped without notice; handlers run synchronously on the caller's
    /// thread with a null sender.
    /// </summary>
    public static void RaiseNotaEmitida(long notaId)
    {
        if (notaId <= 0) return;
        NotaEmitida?.Invoke(null, new NotaEmitidaEventArgs(notaId));
    }
}

public sealed class NotaEmitidaEventArgs : EventArgs
{
    public NotaEmitidaEventArgs(long notaId) => NotaId = notaId;
    public long NotaId { get; }
}
