/*
 * Turns failures from a stock reservation into yes/no checks and into Spanish messages for the
 * user. The two checks walk the whole InnerException chain looking for one exception type. Explain
 * first unwraps reflection invocation wrappers, then maps the exception's own type to a message.
 */
using sistemaStock.Services;

namespace sistemaStock.Helpers;

internal static class CartReservationFailure
{
    /// <summary>
    /// Any depth in the inner chain counts, so a resync exception wrapped by other layers still
    /// returns true. A null error returns false.
    /// </summary>
    internal static bool EsPausaDeResincronizacion(Exception? error)
    {
        for (var actual = error; actual != null; actual = actual.InnerException)
        {
            if (actual is CloudResyncInProgressException)
                return true;
        }
        return false;
    }

    internal static string Explain(Exception error)
    {
        // The call recurses, so nested invocation wrappers are peeled one layer at a time. A
        // wrapper with no inner exception falls through to the type checks below.
        if (error is System.Reflection.TargetInvocationException tie
            && tie.InnerException != null)
            return Explain(tie.InnerException);

        // These four types already carry a message meant for the user, so it is shown unchanged.
        // Only the top-level type is checked here, not the inner chain.
        if (error is StockInsuficienteException)
            return error.Message;
        if (error is CartDatabaseSessionChangedException)
            return error.Message;
        if (error is CartMirrorIdentityConflictException)
            return error.Message;
        if (error is MirrorProductIdentityCollisionException)
            return error.Message;

        if (error is OperationCanceledException)
        {
            return "Se canceló la comprobación de stock. " +
                   "No se confirmó el cambio de modo.";
        }

        if (error is CloudResyncInProgressException)
        {
            return "Se están sincronizando los pendientes. " +
                   "Todavía no se confirmó la reserva de stock.";
        }

        // Timeouts and client connectivity errors get a message saying the reservation is
        // unconfirmed, not that stock is missing.
        if (error is TimeoutException || ErrorReportHelper.IsClientConnectivityError(error))
        {
            return "La conexión no permitió confirmar la reserva. " +
                   "Esto no significa que falte stock; la reserva se verificará " +
                   "antes de continuar.";
        }

        // No se exhibe error.Message al usuario en el catch-all.
        return "No se pudo confirmar la reserva de stock. " +
               "No se cambió el modo del documento; revisá el aviso " +
               "de diagnóstico antes de continuar.";
    }

    /// <summary>
    /// Uses the same chain walk as EsPausaDeResincronizacion, but for offline write denial.
    /// </summary>
    internal static bool EsPermisoDeEscrituraDenegado(Exception? error)
    {
        for (var actual = error; actual != null; actual = actual.InnerException)
        {
            if (actual is CloudOfflineWriteDeniedException)
                return true;
        }
        return false;
    }
}
