/*
 * Runs AfipService.EmitirFacturaAsync end to end against an in-process HTTP listener that answers
 * WSFE SOAP calls with fixed envelopes. The constructor writes a fresh self-signed PFX and points
 * the process-wide Settings at it; Dispose restores the earlier values. The test saves a valid
 * login ticket in a temporary SQLite database through DbAfipTicketStore before building the
 * service. WsfeLocal stands in as the client factory, so every client talks to the local port. It
 * records each SOAPAction, so the test can check the order of calls as well as the number and CAE
 * returned.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Properties;
using sistemaStock.Services;
using sistemaStock.Services.Wsfe;
using Xunit;

namespace sistemaStock.Tests
{
    /// <summary>
    /// La emisión de una factura por AfipService contra un WSFE local (127.0.0.1); el ticket de
    /// acceso ya está en la base, así que no se llama a WSAA.
    /// </summary>
    [Collection("AfipSettings")]
    public class AfipEmisionServiceTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), $"afip-emision-{Guid.NewGuid():N}");
        /// <summary>
        /// Settings.Default is shared by the whole process, so the values found before the test are
        /// kept here and written back in Dispose.
        /// </summary>
        private readonly (string Ruta, string Clave, long Cuit) _previo;

        /// <summary>Base de datos sobre un SQLite temporal para el ticket de acceso.</summary>
        private sealed class BaseSqlite : NullDatabaseHelper, IDatabaseHelper
        {
            private readonly string _cs;
            /// <summary>
            /// Each transaction opens a new connection to the file. System.Data.SQLite creates the
            /// file on the first open by default.
            /// </summary>
            public BaseSqlite(string path) => _cs = $"Data Source={path}";

            /// <summary>
            /// The class re-implements IDatabaseHelper, so this hiding member runs only when it is
            /// called through the interface. A call typed as NullDatabaseHelper still reaches the
            /// base version.
            /// </summary>
            public new async Task<T> RunInTransactionAsync<T>(Func<DbConnection, DbTransaction, Task<T>> action, CancellationToken cancellationToken = default)
            {
                using var conn = new SQLiteConnection(_cs);
                await conn.OpenAsync(cancellationToken);
                using var tx = conn.BeginTransaction();
                var r = await action(conn, tx);
                // Commit runs only if the action completes. If it throws, the transaction is
                // disposed uncommitted and rolled back.
                tx.Commit();
                return r;
            }
        }

        /// <summary>WSFE local: responde según la operación pedida.</summary>
        private sealed class WsfeLocal : IWsfeClientFactory, IDisposable
        {
            private readonly HttpListener _listener = new();
            private readonly int _puerto;
            /// <summary>
            /// The listener loop fills this list on its own thread, so additions are taken under a
            /// lock on the list.
            /// </summary>
            public readonly List<string> Pedidos = new();

            public WsfeLocal()
            {
                // Binding to port 0 lets the operating system choose a free port. The TcpListener
                // is stopped at once so that HttpListener can take the same port.
                var libre = new TcpListener(IPAddress.Loopback, 0);
                libre.Start();
                _puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
                libre.Stop();
                _listener.Prefixes.Add($"http://127.0.0.1:{_puerto}/");
                _listener.Start();
                // The accept loop runs in the background with its task discarded. It ends when
                // Dispose closes the listener.
                _ = AtenderAsync();
            }

            /// <summary>
            /// The binding and address that AfipService passes are ignored. Every client uses a
            /// plain BasicHttpBinding aimed at the local port.
            /// </summary>
            public IWsfeClient Create(Binding binding, EndpointAddress address)
                => new WsfeClient(new BasicHttpBinding(), new EndpointAddress($"http://127.0.0.1:{_puerto}/wsfev1/service.asmx"));

            private async Task AtenderAsync()
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    // GetContextAsync throws once the listener is closed, and that ends the loop
                    // quietly.
                    try { ctx = await _listener.GetContextAsync(); } catch { return; }
                    string cuerpo;
                    using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                        cuerpo = await reader.ReadToEndAsync();
                    var accion = ctx.Request.Headers["SOAPAction"] ?? string.Empty;
                    // Quotes and the namespace prefix are stripped, leaving bare operation names
                    // such as FECAESolicitar for the assertion on call order.
                    lock (Pedidos) Pedidos.Add(accion.Trim('"').Replace("http://ar.gov.afip.dif.FEV1/", ""));
                    // The reply is chosen by the operation. The last authorized number is 41, and
                    // consulting 41 shows it approved. Any other action gets approval of voucher
                    // 42 with CAE 76123456789012, which is the 41 + 1 the test expects back.
                    string body = accion.Contains("FECompUltimoAutorizado")
                        ? "<FECompUltimoAutorizadoResponse xmlns=\"http://ar.gov.afip.dif.FEV1/\"><FECompUltimoAutorizadoResult><PtoVta>3</PtoVta><CbteTipo>6</CbteTipo><CbteNro>41</CbteNro></FECompUltimoAutorizadoResult></FECompUltimoAutorizadoResponse>"
                        : accion.Contains("FECompConsultar")
                            ? "<FECompConsultarResponse xmlns=\"http://ar.gov.afip.dif.FEV1/\"><FECompConsultarResult><ResultGet><CbteFch>20260318</CbteFch><CbteDesde>41</CbteDesde><CbteHasta>41</CbteHasta><Resultado>A</Resultado><PtoVta>3</PtoVta><CbteTipo>6</CbteTipo></ResultGet></FECompConsultarResult></FECompConsultarResponse>"
                            : "<FECAESolicitarResponse xmlns=\"http://ar.gov.afip.dif.FEV1/\"><FECAESolicitarResult><FeCabResp><Cuit>20123456786</Cuit><PtoVta>3</PtoVta><CbteTipo>6</CbteTipo><CantReg>1</CantReg><Resultado>A</Resultado></FeCabResp>" +
                              "<FeDetResp><FECAEDetResponse><Concepto>1</Concepto><DocTipo>99</DocTipo><DocNro>0</DocNro><CbteDesde>42</CbteDesde><CbteHasta>42</CbteHasta><CbteFch>20260320</CbteFch><Resultado>A</Resultado><CAE>76123456789012</CAE><CAEFchVto>20260330</CAEFchVto></FECAEDetResponse></FeDetResp></FECAESolicitarResult></FECAESolicitarResponse>";
                    // The body is wrapped in a SOAP 1.1 envelope. ContentLength64 is set to the
                    // exact UTF-8 byte count before the write.
                    var bytes = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" + body + "</soap:Body></soap:Envelope>");
                    ctx.Response.ContentType = "text/xml; charset=utf-8";
                    ctx.Response.ContentLength64 = bytes.Length;
                    await ctx.Response.OutputStream.WriteAsync(bytes);
                    ctx.Response.Close();
                }
            }

            public void Dispose() => _listener.Close();
        }

        public AfipEmisionServiceTests()
        {
            Directory.CreateDirectory(_dir);
            _previo = (Settings.Default.RutaCertificadoPfx, Settings.Default.PasswordCertificado, Settings.Default.CuitEmisor);
            using var rsa = RSA.Create(2048);
            // The subject's SERIALNUMBER carries the same CUIT that is set as CuitEmisor below.
            // AfipLoginTicketTests shows that a certificate with a different CUIT is refused
            // before signing.
            var pedido = new CertificateRequest("CN=prueba, SERIALNUMBER=CUIT 20123456786", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var cert = pedido.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
            var pfx = Path.Combine(_dir, "cert.pfx");
            File.WriteAllBytes(pfx, cert.Export(X509ContentType.Pfx, "clave"));
            Settings.Default.RutaCertificadoPfx = pfx;
            Settings.Default.PasswordCertificado = "clave";
            Settings.Default.CuitEmisor = 20123456786;
        }

        public void Dispose()
        {
            Settings.Default.RutaCertificadoPfx = _previo.Ruta;
            Settings.Default.PasswordCertificado = _previo.Clave;
            Settings.Default.CuitEmisor = _previo.Cuit;
            // ClearCachedTicket is static, so the ticket AfipService cached during this test would
            // otherwise outlive the instance and reach the next test.
            AfipService.ClearCachedTicket();
            // Pooled SQLite connections keep the database file open. Clearing the pools first lets
            // the directory delete succeed; any IOException left over is ignored.
            SQLiteConnection.ClearAllPools();
            try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
        }

        [Fact]
        public async Task Factura_TomaElProximoNumero_YDevuelveElCae()
        {
            // The cache is cleared again at the start, so a ticket left by an earlier test cannot
            // stand in for the one saved here.
            AfipService.ClearCachedTicket();
            var store = new DbAfipTicketStore(new BaseSqlite(Path.Combine(_dir, "base.db")));
            var vence = DateTime.UtcNow.AddHours(6);
            // The key follows AfipModoProduccion, so the ticket lands under the same environment
            // the service will read. The expiration appears both in the XML and as the argument,
            // six hours ahead, so the ticket counts as valid.
            await store.SaveAsync(Settings.Default.AfipModoProduccion ? "prod" : "homo", "wsfe",
                $"<loginTicketResponse><header><expirationTime>{vence:yyyy-MM-ddTHH:mm:ssZ}</expirationTime></header><credentials><token>T</token><sign>S</sign></credentials></loginTicketResponse>",
                vence);

            using var wsfe = new WsfeLocal();
            using var afip = new AfipService(store, wsfe);
            // The amounts are consistent: net 1000 plus IVA 210 gives the total of 1210. The
            // single IVA line carries the same 1000 base and 210 amount.
            var resp = await afip.EmitirFacturaAsync(new AfipFacturaRequest(
                77, 3, 6, 0, 1, 99, 0, null, null, null, null, 1210m, 1000m, 210m, 0m, 0m, 0m,
                new List<AlicIva> { new(5, 1000m, 210m) }, new DateTime(2026, 3, 20), null, null, null));

            Assert.True(resp.Ok, resp.ErrorMsg);
            Assert.Equal(42, resp.NumeroCbteGenerado);
            Assert.Equal(76123456789012, resp.Cae);
            Assert.Equal(new DateTime(2026, 3, 30), resp.VtoCae);
            // The service first asks for the last authorized number, then consults that voucher,
            // and only then requests the CAE.
            Assert.Equal(new[] { "FECompUltimoAutorizado", "FECompConsultar", "FECAESolicitar" }, wsfe.Pedidos);
        }
    }
}
