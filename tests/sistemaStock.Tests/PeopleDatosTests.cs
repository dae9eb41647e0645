/*
 * Runs customer, current-account, supplier, user, permission and recovery operations against
 * DatabaseHelper on a temporary SQLite file. Each test opens the database through OpenAsync, which
 * first runs EnsureDatabaseSetupAsync so the schema exists. The constructor points the
 * recovery-code storage helper at the test directory, and Dispose resets it to null, clears the
 * pools and deletes the directory. Recovery codes are stored as BCrypt hashes, and the plain code
 * is what gets passed to the consume and verify calls.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using Xunit;

namespace sistemaStock.Tests
{
    /// <summary>
    /// Clientes, cuenta corriente, proveedores, usuarios y recuperación, por los mismos métodos que
    /// llaman sus pantallas, sobre DatabaseHelper con un archivo SQLite temporal.
    /// </summary>
    public sealed class PeopleDatosTests : IDisposable
    {
        private readonly string _dir = Directory.CreateTempSubdirectory("people-db-").FullName;

        /// <summary>
        /// The storage helper keeps a shared directory setting, which is why Dispose sets it back
        /// to null.
        /// </summary>
        public PeopleDatosTests() => AlmacenamientoCodigosRecuperacionHelper.UsarDirectorioDePruebas(_dir);

        private async Task<DatabaseHelper> OpenAsync()
        {
            // Uses a plain, unencrypted file path rather than a string produced by
            // EnsureMainDatabase.
            var db = new DatabaseHelper($"Data Source={Path.Combine(_dir, "stock.db")}", "SQLite");
            await db.EnsureDatabaseSetupAsync();
            return db;
        }

        public void Dispose()
        {
            AlmacenamientoCodigosRecuperacionHelper.UsarDirectorioDePruebas(null);
            System.Data.SQLite.SQLiteConnection.ClearAllPools();
            // An IOException during deletion is ignored so cleanup never fails a test.
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        [Fact]
        public async Task Cliente_SeGuarda_YSeEncuentraComoLoBuscaGestionClientes()
        {
            var db = await OpenAsync();
            await db.SaveClienteAsync(new Cliente { RazonSocial = "Almacén Norte", Nombre = "Almacén Norte", TipoDoc = "DNI", NroDoc = "30111222" }, false);
            await db.SaveClienteAsync(new Cliente { RazonSocial = "Kiosco Sur", Nombre = "Kiosco Sur" }, false);

            // The search "norte" is lower case while the name has "Norte", so the page must match
            // ignoring case and return only one of the two customers.
            var pagina = await db.GetClientesPageAsync(new ClientesPageRequest { Search = "norte" });
            var cliente = Assert.Single(pagina.Page.Items);
            Assert.Equal("30111222", cliente.NroDoc);

            // Looking the customer up by its exact name must give the same Id as the paged search.
            var porNombre = await db.GetClientePorRazonSocialAsync("Almacén Norte");
            Assert.Equal(cliente.Id, porNombre?.Id);
        }

        [Fact]
        public async Task MovimientosDeCuenta_CambianElSaldo_YAnularUnPagoLoDevuelve()
        {
            var db = await OpenAsync();
            var cliente = new Cliente { RazonSocial = "Cliente cuenta", Nombre = "Cliente cuenta" };
            await db.SaveClienteAsync(cliente, false);

            // Each movement gets a fresh idempotency key so the movements are distinct, and only
            // payments carry a payment method.
            MovimientoCuentaCorriente Mov(TipoMovimientoCuenta tipo, decimal importe) => new()
            {
                ClienteId = cliente.Id, Fecha = DateTime.Now, TipoMovimiento = tipo, Importe = importe,
                Descripcion = tipo.ToString(), IdempotencyKey = Guid.NewGuid().ToString("N"), MonedaId = "PES",
                MetodoPago = tipo == TipoMovimientoCuenta.Pago ? "Transferencia" : null
            };

            // The balance traces as an adjustment of +1000, then a payment of −400, giving 600.
            await db.RegistrarMovimientoCuentaCorrienteAsync(Mov(TipoMovimientoCuenta.AjusteManual, 1000m));
            long pagoId = await db.RegistrarMovimientoCuentaCorrienteAsync(Mov(TipoMovimientoCuenta.Pago, -400m));
            Assert.Equal(600m, await db.GetSaldoClienteAsync(cliente.Id));

            // Voiding the payment brings the balance back to 1000. A count of 3 after two
            // registrations shows that voiding adds a movement instead of deleting the payment.
            await db.AnularMovimientoCuentaCorrienteAsync(pagoId);
            Assert.Equal(1000m, await db.GetSaldoClienteAsync(cliente.Id));
            Assert.Equal(3, (await db.GetMovimientosCuentaCorrienteAsync(cliente.Id)).Count);

            // El límite que se edita en el detalle llega a Cobranza, que marca el exceso.
            await db.UpdateClienteLimiteCreditoAsync(cliente.Id, 800m);
            // A limit of 800 against a balance of 1000 must show an excess of 200.
            var enCartera = Assert.Single(await db.GetCarteraClientesAsync(null), c => c.ClienteId == cliente.Id);
            Assert.Equal(1000m, enCartera.Saldo);
            Assert.Equal(200m, enCartera.ExcesoSobreLimite);
        }

        [Fact]
        public async Task Proveedor_SeGuarda_SeEncuentra_YSeActualiza()
        {
            var db = await OpenAsync();
            // The first save passes false and the later one passes true after the contact changes.
            // A single supplier in the list afterwards shows the second save updated the record
            // instead of adding one.
            await db.SaveProveedorAsync(new Proveedor { Nombre = "Distribuidora Centro", Contacto = "Ana", Direccion = "Calle 1" }, false);

            var proveedor = await db.GetProveedorPorNombreAsync("Distribuidora Centro");
            Assert.NotNull(proveedor);
            proveedor!.Contacto = "Luis";
            await db.SaveProveedorAsync(proveedor, true);

            var todos = await db.GetAllProveedoresAsync();
            Assert.Equal("Luis", Assert.Single(todos).Contacto);
        }

        [Fact]
        public async Task Usuario_ConContrasenaHasheada_PasaElLogin_YTrasCambiarlaSoloValeLaNueva()
        {
            var db = await OpenAsync();
            // The user is added with a password that is already hashed, so the stored value must
            // differ from the plain text.
            await db.AddUserAsync(new User { Username = "cajero", PasswordHash = SecurityHelper.HashPassword("secreta1"), Role = "Empleado" });

            var usuario = await db.GetUserByUsernameAsync("cajero");
            Assert.NotEqual("secreta1", usuario.PasswordHash);
            Assert.True(SecurityHelper.VerifyPassword("secreta1", usuario.PasswordHash));
            Assert.False(SecurityHelper.VerifyPassword("otra", usuario.PasswordHash));

            // Modificar el usuario sin escribir contraseña conserva la que tenía.
            await db.UpdateUserAsync(usuario.Id, "cajero", "Empleado", null);
            Assert.True(SecurityHelper.VerifyPassword("secreta1", (await db.GetUserByUsernameAsync("cajero")).PasswordHash));

            // After the update the old password must fail, so the stored hash is replaced rather
            // than added.
            await db.UpdateUserPasswordAsync(usuario.Id, SecurityHelper.HashPassword("nueva123"));
            var cambiado = await db.GetUserByUsernameAsync("cajero");
            Assert.True(SecurityHelper.VerifyPassword("nueva123", cambiado.PasswordHash));
            Assert.False(SecurityHelper.VerifyPassword("secreta1", cambiado.PasswordHash));
        }

        [Fact]
        public async Task PermisosDelEmpleado_GuardadosPorConfigurarPermisos_GananAlDefecto()
        {
            var db = await OpenAsync();
            // Saved exceptions for role Empleado deny Clientes and grant Cobranza.
            await db.SavePermisosExcepcionesBatchAsync("Empleado", new[] { ("Contactos.Clientes", false), ("Contactos.Cobranza", true) });

            // The defaults grant Clientes and Proveedores to Empleado; Cobranza and
            // GestionUsuarios are not listed.
            var defaults = new AccessControlSettings { ["Contactos.Clientes"] = new() { "Empleado" }, ["Contactos.Proveedores"] = new() { "Empleado" } };
            var permisos = new PermissionService(db, Microsoft.Extensions.Options.Options.Create(defaults));
            var excepciones = await db.GetPermisosExcepcionesParaRolAsync("Empleado");

            // Clientes is allowed by default but the saved denial wins. Cobranza has no default,
            // yet the saved grant allows it. Proveedores follows its default, and GestionUsuarios
            // has neither, so it is denied.
            Assert.False(permisos.Resolver("Empleado", "Contactos.Clientes", excepciones));
            Assert.True(permisos.Resolver("Empleado", "Contactos.Cobranza", excepciones));
            Assert.True(permisos.Resolver("Empleado", "Contactos.Proveedores", excepciones));
            Assert.False(permisos.Resolver("Empleado", "GestionUsuarios", excepciones));
        }

        [Fact]
        public async Task CodigoDeRecuperacion_SeAceptaUnaSolaVez_YUnoErradoNo()
        {
            var db = await OpenAsync();
            await db.AddUserAsync(new User { Username = "admin", PasswordHash = SecurityHelper.HashPassword("admin123"), Role = "Administrador" });
            var admin = await db.GetUserByUsernameAsync("admin");
            // The plain list is kept so the codes can be tried, while only their hashes go into
            // the database.
            var codigos = SecurityHelper.GenerarCodigosRecuperacion();
            await db.InsertarCodigosRecuperacionAsync(admin.Id, codigos.Select(c => BCrypt.Net.BCrypt.HashPassword(c)));

            Assert.Null(await db.ConsumirCodigoRecuperacionAsync(admin.Id, "NO-EXISTE"));
            // The first code still works with spaces around it and in lower case, so input is
            // compared after trimming and ignoring case. Consuming the same code again returns
            // null.
            Assert.NotNull(await db.ConsumirCodigoRecuperacionAsync(admin.Id, " " + codigos[0].ToLowerInvariant() + " "));
            Assert.Null(await db.ConsumirCodigoRecuperacionAsync(admin.Id, codigos[0]));
            // One code is used, so one fewer remains unused.
            Assert.Equal(codigos.Count - 1, (await db.ObtenerCodigosRecuperacionSinUsarAsync(admin.Id)).Count);

            // Regenerarlos desde Gestión de usuarios deja sin valor a los anteriores.
            var nuevos = SecurityHelper.GenerarCodigosRecuperacion();
            // Replacing invalidates the whole old set: an unused old code fails while a new one
            // works.
            await db.ReemplazarCodigosRecuperacionAsync(admin.Id, nuevos.Select(c => BCrypt.Net.BCrypt.HashPassword(c)));
            Assert.Null(await db.ConsumirCodigoRecuperacionAsync(admin.Id, codigos[1]));
            Assert.NotNull(await db.ConsumirCodigoRecuperacionAsync(admin.Id, nuevos[0]));
        }

        [Fact]
        public async Task EmailDeRecuperacion_SeConfirmaConSuCodigo_YLuegoRecuperaConOtro()
        {
            var db = await OpenAsync();
            var alta = SecurityHelper.GenerarOtpNumerico();
            // The pending code is stored hashed, with a 15-minute expiry in UTC.
            await db.GuardarOtpEmailPendienteAsync("duenio@example.com", BCrypt.Net.BCrypt.HashPassword(alta), DateTime.UtcNow.AddMinutes(15));
            Assert.True(await db.ConfirmarEmailRecuperacionAsync(alta, "duenio@example.com"));
            var info = await db.ObtenerRecuperacionEmailAsync();
            Assert.True(info is { Email: "duenio@example.com", Verificado: true });

            var otp = SecurityHelper.GenerarOtpNumerico(6);
            await db.GuardarOtpRecuperacionEmailAsync(info!.Email, BCrypt.Net.BCrypt.HashPassword(otp), DateTime.UtcNow.AddMinutes(15), false);
            // Picks a six-digit code that is sure to differ from the real one, so the wrong-code
            // check cannot pass by chance.
            Assert.False(await db.VerificarOtpRecuperacionEmailAsync(otp == "000000" ? "111111" : "000000"));
            Assert.True(await db.VerificarOtpRecuperacionEmailAsync(otp));
            // A successful check consumes the code, so the same code fails the second time.
            Assert.False(await db.VerificarOtpRecuperacionEmailAsync(otp));
        }

        [Fact]
        public async Task CodigosPorEmail_SeLimitanACincoPorHora()
        {
            var db = await OpenAsync();
            var ahora = DateTime.UtcNow;
            // The limiter's clock is replaced with a controlled time so the one-hour window can be
            // crossed without waiting; Reiniciar in finally resets the limiter for other tests.
            RecuperacionEmailReenvioLimiter.UtcNow = () => ahora;
            try
            {
                // Fills the hourly quota for one address.
                for (int i = 0; i < RecuperacionEmailReenvioLimiter.MaxEnviosPorHora; i++)
                    await db.GuardarOtpEmailPendienteAsync("duenio@example.com", BCrypt.Net.BCrypt.HashPassword("12345" + i), ahora.AddMinutes(15));

                // The next send in the same hour is refused with
                // RecuperacionEmailReenvioLimiteException.
                await Assert.ThrowsAsync<RecuperacionEmailReenvioLimiteException>(() =>
                    db.GuardarOtpEmailPendienteAsync("duenio@example.com", BCrypt.Net.BCrypt.HashPassword("999999"), ahora.AddMinutes(15)));
                // With the limit of five named by the test, the last loop pass has i = 4 and so
                // stores "123454". Confirming with it shows the refused send did not replace the
                // pending code.
                Assert.True(await db.ConfirmarEmailRecuperacionAsync("123454", "duenio@example.com"));

                // One hour later a send is accepted again, here for a different address.
                ahora = ahora.AddHours(1);
                await db.GuardarOtpEmailPendienteAsync("nuevo@example.com", BCrypt.Net.BCrypt.HashPassword("555555"), ahora.AddMinutes(15));
            }
            finally
            {
                RecuperacionEmailReenvioLimiter.Reiniciar();
            }
        }
    }
}
