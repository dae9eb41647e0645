/*
 * Checks the exit guard for an open cash session. VerificarAsync takes a lookup of the open
 * session, a prompt that offers to close it and returns whether it was closed, and an error
 * callback, and it maps these to one of four outcomes.
 */
using sistemaStock.Helpers;
using sistemaStock.Models;
using Xunit;

namespace sistemaStock.Tests
{
    public class StartSalidaCajaTests
    {
        [Fact]
        public async Task Salida_ConCajaAbierta_SeOfreceCerrarla_YCancelarFrenaLaSalida()
        {
            var sesion = new CajaSesion { Id = 7 };
            CajaSesion? ofrecida = null;

            // The prompt receives the very session the lookup returned, and true from it gives
            // CajaCerrada.
            var cerrada = await SalidaConCajaAbierta.VerificarAsync(
                () => Task.FromResult<CajaSesion?>(sesion), s => { ofrecida = s; return Task.FromResult(true); }, _ => { });
            var cancelada = await SalidaConCajaAbierta.VerificarAsync(
                () => Task.FromResult<CajaSesion?>(sesion), _ => Task.FromResult(false), _ => { });
            // With no open session the prompt must not run; it throws if called.
            var sinCaja = await SalidaConCajaAbierta.VerificarAsync(
                () => Task.FromResult<CajaSesion?>(null), _ => throw new InvalidOperationException("no se ofrece"), _ => { });

            Assert.Same(sesion, ofrecida);
            Assert.Equal(SalidaConCajaAbierta.Resultado.CajaCerrada, cerrada);
            Assert.Equal(SalidaConCajaAbierta.Resultado.Cancelado, cancelada);
            Assert.Equal(SalidaConCajaAbierta.Resultado.SinCajaAbierta, sinCaja);
        }

        [Fact]
        public async Task Salida_SiNoSePuedeVerificar_NoSeDaLaCajaPorCerrada()
        {
            Exception? avisada = null;

            // When the lookup throws, the exception goes to the callback and the result is
            // SinVerificar, not CajaCerrada, even though the prompt would have answered true.
            var resultado = await SalidaConCajaAbierta.VerificarAsync(
                () => throw new TimeoutException("servidor sin respuesta"),
                _ => Task.FromResult(true),
                ex => avisada = ex);

            Assert.Equal(SalidaConCajaAbierta.Resultado.SinVerificar, resultado);
            Assert.IsType<TimeoutException>(avisada);
        }
    }
}
