/*
 * Drives AfipHealthMonitorService one check at a time with a fake service that hands out scripted
 * statuses, and records every EstadoCambiado notification. A change is reported only after two
 * consecutive checks agree. A null status leaves the running count as it was. The fake throws
 * NotSupportedException for emission and queries, so the test fails if the monitor calls any of
 * them.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using sistemaStock.Models;
using sistemaStock.Services;
using Xunit;

namespace sistemaStock.Tests
{
    public class AfipHealthMonitorTests
    {
        /// <summary>ARCA de prueba: devuelve los estados en el orden dado.</summary>
        private sealed class ArcaConEstados : IAfipService
        {
            private readonly Queue<AfipHealthStatus> _estados;

            /// <summary>
            /// Statuses come out in the order given. A check beyond the last one makes Dequeue
            /// throw InvalidOperationException.
            /// </summary>
            public ArcaConEstados(params AfipHealthStatus[] estados) => _estados = new Queue<AfipHealthStatus>(estados);

            public Task<AfipHealthStatus> ConsultarEstadoServiciosAsync(CancellationToken ct = default)
                => Task.FromResult(_estados.Dequeue());

            public Task<AfipFacturaResponse> EmitirFacturaAsync(AfipFacturaRequest req, CancellationToken ct = default) => throw new NotSupportedException();
            public Task<AfipFacturaResponse> EmitirNotaCreditoAsync(AfipFacturaRequest req, CancellationToken ct = default) => throw new NotSupportedException();
            public Task<AfipFacturaResponse> EmitirNotaDebitoAsync(AfipFacturaRequest req, CancellationToken ct = default) => throw new NotSupportedException();
            public Task<AfipComprobanteDetalle> ConsultarComprobanteAsync(int puntoVenta, int tipoComprobanteAfip, long numeroComprobante, CancellationToken ct = default) => throw new NotSupportedException();
            public Task PrefetchProximoComprobanteAsync(int tipoCbte, CancellationToken ct = default) => Task.CompletedTask;
        }

        /// <summary>
        /// Caido differs from Ok only in the second flag.
        /// </summary>
        private static AfipHealthStatus Ok() => new(true, true, true, DateTime.UtcNow);
        private static AfipHealthStatus Caido() => new(true, false, true, DateTime.UtcNow);

        [Fact]
        public async Task CorteYRecuperacion_SeInformanRecienConDosConsultasSeguidas()
        {
            // Un fallo aislado no avisa; dos seguidos sí. Sin red (null) no cambia nada.
            var monitor = new AfipHealthMonitorService(
                new ArcaConEstados(Caido(), Ok(), Caido(), null, Caido(), Ok(), Ok()),
                TimeSpan.Zero, TimeSpan.Zero);
            var avisos = new List<bool>();
            // Each notification's value is appended; true matches ServicioCaido becoming true.
            monitor.EstadoCambiado += avisos.Add;

            // Trace of the five checks: down (count 1), up (count reset), down (1), null (still
            // 1), down (2). The second consecutive failure raises the single true.
            for (int i = 0; i < 5; i++)
                await monitor.VerificarUnaVezAsync();
            Assert.Equal(new[] { true }, avisos);
            Assert.True(monitor.ServicioCaido);

            // One Ok after the outage is not enough to clear it.
            await monitor.VerificarUnaVezAsync();
            Assert.True(monitor.ServicioCaido);
            await monitor.VerificarUnaVezAsync();
            Assert.Equal(new[] { true, false }, avisos);
            Assert.False(monitor.ServicioCaido);
        }
    }
}
