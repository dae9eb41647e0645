/*
 * Tests VentaVerificador, which keeps querying for a sale's id until one appears or it can
 * conclude the sale was not registered. Its constructor takes four delegates: the lookup, a delay,
 * a sink for each status update and an elapsed-time source. Faking the delay and the clock lets
 * the tests run the retry loop without waiting.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using sistemaStock.Helpers;
using Xunit;

namespace sistemaStock.Tests
{
    public class SalesVentaVerificacionTests
    {
        [Fact]
        public async Task VentaQueApareceTrasElCorte_DevuelveSuId()
        {
            // The first lookup finds nothing and the second returns 42. Between them exactly one
            // status is reported, marked as having had an answer.
            var respuestas = new Queue<long?>(new long?[] { null, 42 });
            var estados = new List<VentaVerificacionEstado>();
            var verificador = new VentaVerificador(
                _ => Task.FromResult(respuestas.Dequeue()),
                (_, _) => Task.CompletedTask,
                estados.Add,
                () => TimeSpan.FromSeconds(2));

            Assert.Equal(42, await verificador.VerificarAsync(CancellationToken.None));
            var estado = Assert.Single(estados);
            Assert.False(estado.SinRespuesta);
        }

        [Fact]
        public async Task SinBase_SigueIntentando_YConRespuestaYPlazoCumplido_NoEstaRegistrada()
        {
            int consulta = 0;
            var transcurrido = TimeSpan.Zero;
            var estados = new List<VentaVerificacionEstado>();
            // The first two lookups throw and are reported as SinRespuesta, and later ones answer
            // null. Each delay adds its wait to the fake clock, and the verifier gives up with
            // null only once the elapsed time reaches the policy's minimum wait.
            var verificador = new VentaVerificador(
                _ => ++consulta <= 2 ? throw new TimeoutException("sin conexión") : Task.FromResult<long?>(null),
                (espera, _) => { transcurrido += espera; return Task.CompletedTask; },
                estados.Add,
                () => transcurrido);

            Assert.Null(await verificador.VerificarAsync(CancellationToken.None));
            Assert.True(estados[0].SinRespuesta);
            Assert.True(estados[1].SinRespuesta);
            Assert.False(estados[^1].SinRespuesta);
            Assert.True(transcurrido >= VentaVerificacionPolicy.EsperaMinimaParaDarlaPorNoRegistrada);
        }
    }
}
