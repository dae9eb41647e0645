using sistemaStock.Models;

namespace sistemaStock.Helpers;

/// <summary>
/// Antes de salir o cambiar de usuario: busca la caja abierta del contexto actual y, si la hay,
/// deja que quien llama la cierre. Si la búsqueda falla no se da la caja por cerrada.
/// </summary>
internal static class SalidaConCajaAbierta
{
    internal enum Resultado
    {
        SinCajaAbierta,
        CajaCerrada,
        Cancelado,
        SinVerificar
    }

    /// <param name="buscarCajaAbierta">La sesión de caja abierta, o null si no hay.</param>
    /// <param name="cerrarCaja">Ofrece cerrarla; true si se puede seguir (cerrada o dejada abierta
    /// a pedido del usuario), false si el usuario canceló.</param>
    /// <param name="avisarFalla">Deja traza de la búsqueda fallida; quien llama decide qué preguntar.</param>
    internal static async Task<Resultado> VerificarAsync(
        Func<Task<CajaSesion?>> buscarCajaAbierta,
        Func<CajaSesion, Task<bool>> cerrarCaja,
        Action<Exception> avisarFalla)
    {
        CajaSesion? sesion;
        try
        {
            sesion = await buscarCajaAbierta();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            avisarFalla(ex);
            return Resultado.SinVerificar;
        }

        if (sesion == null)
            return Resultado.SinCajaAbierta;

        return await cerrarCaja(sesion) ? Resultado.CajaCerrada : Resultado.Cancelado;
    }
}
