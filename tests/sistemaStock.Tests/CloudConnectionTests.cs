/*
 * Tests the Cloud account status check against an HTTP handler inside the test that returns fixed
 * answers and records each URL requested. A 403 with a suspension code raises TenantSuspended with
 * the server's message. Other 403s do not. With no alias or with the heartbeat stopped, no request
 * is made.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using sistemaStock.Properties;
using sistemaStock.Services;
using Xunit;

namespace sistemaStock.Tests
{
    /// <summary>
    /// La consulta del estado de la cuenta en la Nube, con la API respondida acá mismo por un
    /// manejador HTTP propio (ninguna llamada sale de esta PC).
    /// </summary>
    public sealed class CloudConnectionTests : IDisposable
    {
        /// <summary>
        /// Settings.Default is shared by the whole process, so the alias in place before the test
        /// is saved here and restored on Dispose.
        /// </summary>
        private readonly string _aliasAnterior = Settings.Default.CloudAlias;

        public void Dispose() => Settings.Default.CloudAlias = _aliasAnterior;

        /// <summary>
        /// Returns the same status and JSON body for every request and records each request URI.
        /// </summary>
        private sealed class NubeLocal : HttpMessageHandler
        {
            private readonly HttpStatusCode _status;
            private readonly string _body;
            public List<Uri> Pedidos { get; } = new();

            public NubeLocal(HttpStatusCode status, string body)
            {
                _status = status;
                _body = body;
            }

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                Pedidos.Add(request.RequestUri!);
                return Task.FromResult(new HttpResponseMessage(_status)
                {
                    Content = new StringContent(_body, Encoding.UTF8, "application/json")
                });
            }
        }

        private sealed class Fabrica : IHttpClientFactory
        {
            private readonly HttpMessageHandler _handler;
            public Fabrica(HttpMessageHandler handler) => _handler = handler;
            /// <summary>
            /// disposeHandler: false keeps the shared handler, and its recorded requests, alive
            /// when a client is disposed.
            /// </summary>
            public HttpClient CreateClient(string name) => new(_handler, disposeHandler: false);
        }

        [Fact]
        public async Task Estado_CuentaSuspendida_AvisaConElMensajeDeLaNube()
        {
            // The surrounding spaces are trimmed and the inner space is escaped, giving
            // "mi%20tienda" in the request path.
            Settings.Default.CloudAlias = " mi tienda ";
            // The body carries the suspension error code and the message that the event is
            // expected to pass on.
            var nube = new NubeLocal(HttpStatusCode.Forbidden, "{\"error\":\"TENANT_SUSPENDED\",\"message\":\"Cuenta suspendida por falta de pago\"}");
            var servicio = new CloudConnectionService(new Fabrica(nube));
            string? aviso = null;
            servicio.TenantSuspended += (_, e) => aviso = e.Message;

            var estado = await servicio.GetStatusAsync();

            Assert.NotNull(estado);
            Assert.False(estado!.Success);
            Assert.Equal(403, estado.StatusCode);
            Assert.Equal("TENANT_SUSPENDED", estado.Error);
            Assert.Equal("Cuenta suspendida por falta de pago", aviso);
            // A single request is expected, so the status check does not retry after the 403.
            Assert.EndsWith("/api/v1/tenants/mi%20tienda/config", Assert.Single(nube.Pedidos).AbsoluteUri);
        }

        [Fact]
        public async Task Estado_OtroRechazo_NoSeTomaComoSuspension()
        {
            Settings.Default.CloudAlias = "tienda";
            // A 403 whose body is not JSON has no error code, so it is not treated as a
            // suspension.
            var servicio = new CloudConnectionService(new Fabrica(new NubeLocal(HttpStatusCode.Forbidden, "no es json")));
            var suspendida = false;
            servicio.TenantSuspended += (_, _) => suspendida = true;

            var estado = await servicio.GetStatusAsync();

            Assert.False(estado!.Success);
            Assert.Null(estado.Error);
            Assert.False(suspendida);
        }

        [Fact]
        public async Task Estado_SinCuentaOConLatidoDetenido_NoConsultaLaNube()
        {
            var nube = new NubeLocal(HttpStatusCode.OK, "{}");
            var servicio = new CloudConnectionService(new Fabrica(nube));

            // An empty alias returns null without sending anything.
            Settings.Default.CloudAlias = "";
            Assert.Null(await servicio.GetStatusAsync());

            Settings.Default.CloudAlias = "tienda";
            // Once the heartbeat is stopped, a valid alias also returns null and the service
            // reports itself as not registered. The recorded request list stays empty across both
            // checks.
            servicio.StopHeartbeat();
            Assert.Null(await servicio.GetStatusAsync());
            Assert.False(servicio.IsRegistered);
            Assert.Empty(nube.Pedidos);
        }
    }
}
