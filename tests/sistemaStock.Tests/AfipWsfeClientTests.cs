/*
 * Runs the SOAP clients WsfeClient and LoginCMSClient against an HttpListener on the loopback
 * address that answers one request with a canned envelope. Each test starts ServidorLocal with the
 * reply, calls the client, then awaits Atendido so the captured SOAPAction header and body are
 * complete. It then asserts on both the XML sent and the response parsed. The last test returns a
 * SOAP fault with status 500 and expects it to surface as a FaultException.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Text;
using System.Threading.Tasks;
using Arca.Wsfe;
using sistemaStock.Services.Wsfe;
using Wsaa;
using Xunit;

namespace sistemaStock.Tests
{
    /// <summary>
    /// Los clientes SOAP del programa contra un servidor local que hace de ARCA (127.0.0.1).
    /// </summary>
    public class AfipWsfeClientTests
    {
        /// <summary>
        /// Single-use fake server: the constructor starts listening and begins serving at once, and
        /// it handles exactly one request before Atendido completes.
        /// </summary>
        private sealed class ServidorLocal : IDisposable
        {
            private readonly HttpListener _listener = new();
            private readonly string _respuesta;
            /// <summary>
            /// HTTP status for the reply; 500 lets a test return a SOAP fault.
            /// </summary>
            private readonly int _estado;

            public ServidorLocal(string respuesta, int estado = 200)
            {
                _respuesta = respuesta;
                _estado = estado;
                // A TcpListener on port 0 lets the OS pick a free port, which is read back and
                // released so the HttpListener can take it.
                var libre = new TcpListener(IPAddress.Loopback, 0);
                libre.Start();
                Puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
                libre.Stop();
                // The prefix ends in a slash as HttpListener requires. It covers any path on that
                // port, so clients can post to /wsfev1/service.asmx or /ws/services/LoginCms.
                _listener.Prefixes.Add($"http://127.0.0.1:{Puerto}/");
                _listener.Start();
                // Started from the constructor so the listener is already waiting when the client
                // sends.
                Atendido = AtenderAsync();
            }

            public int Puerto { get; }
            /// <summary>
            /// SoapAction and Cuerpo are set only once the request arrives, so read them after
            /// awaiting Atendido.
            /// </summary>
            public string SoapAction { get; private set; }
            public string Cuerpo { get; private set; }
            public Task Atendido { get; }

            private async Task AtenderAsync()
            {
                // Waits for a single request; a second call would get no answer.
                var ctx = await _listener.GetContextAsync();
                SoapAction = ctx.Request.Headers["SOAPAction"];
                using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                    Cuerpo = await reader.ReadToEndAsync();
                var bytes = Encoding.UTF8.GetBytes(_respuesta);
                ctx.Response.StatusCode = _estado;
                ctx.Response.ContentType = "text/xml; charset=utf-8";
                // Setting the length up front lets the reply go out with a fixed size instead of
                // chunked.
                ctx.Response.ContentLength64 = bytes.Length;
                await ctx.Response.OutputStream.WriteAsync(bytes);
                // Closing the response sends it and ends the exchange for the client.
                ctx.Response.Close();
            }

            /// <summary>
            /// Closing the listener releases the port taken in the constructor.
            /// </summary>
            public void Dispose() => _listener.Close();
        }

        /// <summary>
        /// SOAP 1.1 envelope, and string.Format puts each test's body element at {0}.
        /// </summary>
        private const string Sobre = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>{0}</soap:Body></soap:Envelope>";

        [Fact]
        public async Task FECAESolicitar_EnviaElComprobante_YLeeElCae()
        {
            using var servidor = new ServidorLocal(string.Format(Sobre,
                "<FECAESolicitarResponse xmlns=\"http://ar.gov.afip.dif.FEV1/\"><FECAESolicitarResult>" +
                "<FeCabResp><Cuit>20123456786</Cuit><PtoVta>3</PtoVta><CbteTipo>6</CbteTipo><FchProceso>20260320120000</FchProceso><CantReg>1</CantReg><Resultado>A</Resultado></FeCabResp>" +
                "<FeDetResp><FECAEDetResponse><Concepto>1</Concepto><DocTipo>99</DocTipo><DocNro>0</DocNro><CbteDesde>42</CbteDesde><CbteHasta>42</CbteHasta>" +
                "<CbteFch>20260320</CbteFch><Resultado>A</Resultado><Observaciones><Obs><Code>10217</Code><Msg>Aviso</Msg></Obs></Observaciones>" +
                "<CAE>76123456789012</CAE><CAEFchVto>20260330</CAEFchVto></FECAEDetResponse></FeDetResp>" +
                "</FECAESolicitarResult></FECAESolicitarResponse>"));
            // BasicHttpBinding speaks SOAP 1.1 over plain HTTP, matching the envelope the server
            // returns.
            using var cliente = new WsfeClient(new BasicHttpBinding(), new EndpointAddress($"http://127.0.0.1:{servidor.Puerto}/wsfev1/service.asmx"));

            var respuesta = await cliente.FECAESolicitarAsync(
                new FEAuthRequest { Token = "tok", Sign = "firma", Cuit = 20123456786 },
                new FECAERequest
                {
                    FeCabReq = new FECAECabRequest { CantReg = 1, PtoVta = 3, CbteTipo = 6 },
                    FeDetReq = new[]
                    {
                        new FECAEDetRequest
                        {
                            Concepto = 1, DocTipo = 99, DocNro = 0, CbteDesde = 42, CbteHasta = 42, CbteFch = "20260320",
                            ImpTotal = 1210, ImpNeto = 1000, ImpIVA = 210, MonId = "PES", MonCotiz = 1, CondicionIVAReceptorId = 5,
                            Iva = new[] { new AlicIva { Id = 5, BaseImp = 1000, Importe = 210 } }
                        }
                    }
                });
            // Awaited after the call so the captured header and body are complete before the
            // asserts.
            await servidor.Atendido;

            // The SOAPAction header arrives in double quotes and joins the FEV1 namespace with the
            // operation name.
            Assert.Equal("\"http://ar.gov.afip.dif.FEV1/FECAESolicitar\"", servidor.SoapAction);
            Assert.Contains("<FECAESolicitar xmlns=\"http://ar.gov.afip.dif.FEV1/\">", servidor.Cuerpo);
            Assert.Contains("<CbteDesde>42</CbteDesde>", servidor.Cuerpo);
            Assert.Contains("<Iva><AlicIva><Id>5</Id><BaseImp>1000</BaseImp><Importe>210</Importe></AlicIva></Iva>", servidor.Cuerpo);
            // CbtesAsoc was never set, so the serializer must leave the element out entirely.
            Assert.DoesNotContain("CbtesAsoc", servidor.Cuerpo);

            var detalle = Assert.Single(respuesta.Body.FECAESolicitarResult.FeDetResp);
            Assert.Equal("A", detalle.Resultado);
            Assert.Equal("76123456789012", detalle.CAE);
            Assert.Equal("20260330", detalle.CAEFchVto);
            // Observaciones holding one Obs is read as a single entry with code 10217.
            Assert.Equal(10217, Assert.Single(detalle.Observaciones).Code);
        }

        [Fact]
        public async Task FECompUltimoAutorizado_LeeElNumeroYLosErrores()
        {
            using var servidor = new ServidorLocal(string.Format(Sobre,
                "<FECompUltimoAutorizadoResponse xmlns=\"http://ar.gov.afip.dif.FEV1/\"><FECompUltimoAutorizadoResult>" +
                "<PtoVta>3</PtoVta><CbteTipo>6</CbteTipo><CbteNro>41</CbteNro>" +
                "<Errors><Err><Code>602</Code><Msg>Sin Resultados</Msg></Err></Errors>" +
                "</FECompUltimoAutorizadoResult></FECompUltimoAutorizadoResponse>"));
            using var cliente = new WsfeClient(new BasicHttpBinding(), new EndpointAddress($"http://127.0.0.1:{servidor.Puerto}/wsfev1/service.asmx"));

            // Point of sale 3 and type 6 go as plain parameters after the credentials, and appear
            // in that order in the body.
            var respuesta = await cliente.FECompUltimoAutorizadoAsync(new FEAuthRequest { Token = "t", Sign = "s", Cuit = 1 }, 3, 6);
            await servidor.Atendido;

            Assert.Contains("<PtoVta>3</PtoVta><CbteTipo>6</CbteTipo>", servidor.Cuerpo);
            Assert.Equal(41, respuesta.Body.FECompUltimoAutorizadoResult.CbteNro);
            // Errors are read alongside a valid CbteNro, so a caller has to look at both.
            Assert.Equal(602, Assert.Single(respuesta.Body.FECompUltimoAutorizadoResult.Errors).Code);
        }

        [Fact]
        public async Task LoginCms_DevuelveElTicket()
        {
            // Ticket XML that the server returns as escaped text inside loginCmsReturn.
            const string ticket = "<loginTicketResponse><header><expirationTime>2026-03-21T03:00:00-03:00</expirationTime></header><credentials><token>T</token><sign>S</sign></credentials></loginTicketResponse>";
            using var servidor = new ServidorLocal(string.Format(Sobre,
                "<ns1:loginCmsResponse xmlns:ns1=\"http://wsaa.view.sua.dvadac.desein.afip.gov\"><ns1:loginCmsReturn>"
                + WebUtility.HtmlEncode(ticket) + "</ns1:loginCmsReturn></ns1:loginCmsResponse>"));
            var cliente = new LoginCMSClient(new BasicHttpBinding(), new EndpointAddress($"http://127.0.0.1:{servidor.Puerto}/ws/services/LoginCms"));

            var respuesta = await cliente.loginCmsAsync("Q01TRklSTUFETw==");
            await servidor.Atendido;
            // The client is not in a using, so Abort tears down its channel without a graceful
            // close.
            cliente.Abort();

            // The argument is sent unchanged as the in0 element.
            Assert.Contains("<in0>Q01TRklSTUFETw==</in0>", servidor.Cuerpo);
            var parsed = sistemaStock.Helpers.LoginTicket.Parse(respuesta.loginCmsReturn);
            Assert.Equal("T", parsed.Token);
            Assert.Equal("S", parsed.Sign);
        }

        [Fact]
        public async Task LoginCms_ConTicketVigente_LlegaComoFallaSoapConSuMensaje()
        {
            // Status 500 with a soap:Fault body is how the service reports that a valid ticket
            // already exists.
            using var servidor = new ServidorLocal(string.Format(Sobre,
                "<soap:Fault xmlns:ns1=\"http://wsaa.view.sua.dvadac.desein.afip.gov\"><faultcode>ns1:coe.alreadyAuthenticated</faultcode>" +
                "<faultstring>El CEE ya posee un TA valido para el acceso al WSN solicitado</faultstring></soap:Fault>"), 500);
            var cliente = new LoginCMSClient(new BasicHttpBinding(), new EndpointAddress($"http://127.0.0.1:{servidor.Puerto}/ws/services/LoginCms"));

            // ThrowsAnyAsync also accepts types derived from FaultException.
            var falla = await Assert.ThrowsAnyAsync<FaultException>(() => cliente.loginCmsAsync("Q01T"));
            await servidor.Atendido;
            cliente.Abort();

            Assert.Contains("ya posee un TA valido", falla.Message);
        }
    }
}
