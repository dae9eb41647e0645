using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using Xunit;

namespace sistemaStock.Tests
{
    /// <summary>
    /// El cobro de una venta sobre un SQLite temporal, con los pasos que da Ventas al cobrar:
    /// el carrito reserva el stock, la operación de la venta lo toma, la venta se guarda con sus
    /// ítems y pagos y la operación queda completada con la venta.
    /// </summary>
    public sealed class SalesVentaCobroTests : IDisposable
    {
        private readonly string _dir = Directory.CreateTempSubdirectory("sales-cobro-").FullName;

        public void Dispose()
        {
            System.Data.SQLite.SQLiteConnection.ClearAllPools();
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        private async Task<DatabaseHelper> OpenAsync()
        {
            var db = new DatabaseHelper($"Data Source={Path.Combine(_dir, "ventas.db")}", "SQLite");
            await db.EnsureDatabaseSetupAsync();
            return db;
        }

        private static async Task<Cliente> NuevoClienteAsync(DatabaseHelper db, string nombre, string documento)
        {
            await db.SaveClienteAsync(new Cliente { RazonSocial = nombre, Nombre = nombre, TipoDoc = "DNI", NroDoc = documento }, false);
            return (await db.GetClientePorNroDocAsync(documento))!;
        }

        [Fact]
        public async Task Cobro_BajaElStock_GuardaLosPagos_YCargaLaCuentaCorriente()
        {
            var db = await OpenAsync();
            // El producto ya cargado en stock (guardarlo desde la ficha avisa a App del precio).
            int productoId;
            using (var conexion = new System.Data.SQLite.SQLiteConnection($"Data Source={Path.Combine(_dir, "ventas.db")}"))
            {
                conexion.Open();
                using var insertar = new System.Data.SQLite.SQLiteCommand(
                    "INSERT INTO Productos (Articulo, Marca, CodigoBarra, Cantidad, PrecioUnitario, PrecioVenta, AlicuotaIva) " +
                    "VALUES ('Yerba', 'Prueba', '7790000000017', 10, 500, 1000, 21); SELECT last_insert_rowid();", conexion);
                productoId = Convert.ToInt32(insertar.ExecuteScalar());
            }
            var cliente = await NuevoClienteAsync(db, "Juan Pérez", "30111222");

            // El carrito reserva 3 unidades al agregarlas.
            await db.UpdateStocksForCartAsync(new[] { (productoId, -3m) });
            // Al cobrar, la operación de la venta toma esa reserva.
            string operacion = VentaOperacionIdentidad.Nueva();
            await db.CreateVentaStockOperationAsync(operacion, new[] { (productoId, -3m) });
            await db.MarkVentaStockOperationAppliedAsync(operacion);
            // Los pagos como los guarda la confirmación: efectivo y el resto a cuenta corriente.
            string metodoPago = JsonSerializer.Serialize(new[]
            {
                new { Metodo = "Efectivo", Monto = 2000m },
                new { Metodo = "Cuenta Corriente", Monto = 1000m }
            });
            long ventaId = await db.InsertVentaConItemsAsync(
                metodoPago, 0m, 3000m, null, "80", null, null, null, null, null, 96, 30111222, "Juan Pérez", "Consumidor Final", null,
                null, null, "PES", 1m, 3000m, 0m, 0m, null, null, null, null, null, null, null, null, null,
                new[] { new VentaItemInsertRequest { ProductoId = productoId, Articulo = "Yerba", Cantidad = 3m, PrecioVentaUnitario = 1000m, CostoUnitarioAlVender = 500m } },
                clienteId: cliente.Id,
                offlineSyncId: operacion);
            await db.CompleteVentaStockOperationAsync(operacion, ventaId);

            Assert.Equal(7m, await db.GetStockAsync(productoId));
            var (venta, items) = await db.GetVentaCompletaAsync(ventaId);
            Assert.NotNull(venta);
            Assert.Equal(metodoPago, venta!.MetodoPago);
            Assert.Equal(3m, Assert.Single(items).Cantidad);
            // Sólo la parte a cuenta corriente queda como deuda del cliente.
            var movimientos = await db.GetMovimientosCuentaCorrienteAsync(cliente.Id);
            Assert.Equal(1000m, Assert.Single(movimientos).Importe);
            // Si se pierde la confirmación del guardado, la venta se encuentra por su operación,
            // escrita en cualquier formato de GUID.
            Assert.Equal(ventaId, await db.GetVentaIdPorOperacionAsync(
                VentaOperacionIdentidad.NormalizarComoId(Guid.ParseExact(operacion, "N").ToString("D").ToUpperInvariant())));
            // Completada, la operación ya no devuelve el stock.
            await db.ReleaseVentaStockOperationAsync(operacion);
            Assert.Equal(7m, await db.GetStockAsync(productoId));
        }

        [Fact]
        public async Task Carrito_AgregarYQuitarLoReservado_VuelveAVerElStockDeLaBase()
        {
            // Sobre la base local cifrada el carrito reserva en memoria y escribe después.
            string datos = Directory.CreateDirectory(Path.Combine(_dir, "cifrada")).FullName;
            var db = new DatabaseHelper(SecureSqliteDatabase.EnsureMainDatabase(
                datos, Path.Combine(datos, "database.db"), Path.Combine(datos, "database.db.enc"),
                Path.Combine(datos, "dbkey.dat"), Enumerable.Repeat((byte)7, 32).ToArray()), "SQLite");
            await db.EnsureDatabaseSetupAsync();
            int productoId = await db.SaveProductoAsync(new Producto
            {
                Articulo = "Fideos", Marca = "Prueba", Cantidad = 5m, PrecioUnitario = 50m, PrecioVenta = 100m, AlicuotaIva = 21m
            }, false);
            Assert.True(CartStockReservationBuffer.IsSupported(db));

            // Se agregan 2 al carrito y se quitan: no queda nada por escribir.
            Assert.Equal(3m, CartStockReservationBuffer.Enqueue(db, productoId, 5m, -2m, "Fideos", "Prueba", "", ""));
            Assert.Equal(5m, CartStockReservationBuffer.Enqueue(db, productoId, 5m, 2m, "Fideos", "Prueba", "", ""));
            // Entran 4 unidades: el carrito ve el stock de la base, no el que quedó en memoria.
            await db.UpdateStockAsync(productoId, 4m);
            Assert.Equal(9m, CartStockReservationBuffer.GetEffectiveStock(productoId, await db.GetStockAsync(productoId)));
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        }

        [Fact]
        public async Task ClienteDeLaVenta_PorDocumento_PreguntaSiEstaCargadoAOtroNombre()
        {
            var db = await OpenAsync();
            var cliente = await NuevoClienteAsync(db, "Juan Pérez", "30111222");
            int preguntas = 0;
            Func<Cliente, string, ClienteExistenteDecision> responder(ClienteExistenteDecision decision) => (_, _) =>
            {
                preguntas++;
                return decision;
            };

            // Mismo nombre en otro orden y sin tildes: es la misma ficha, sin preguntar.
            var mismo = await ClienteVentaResolver.ResolverAsync(db, null, "30.111.222", "PEREZ JUAN", responder(ClienteExistenteDecision.Cancelar), CancellationToken.None);
            Assert.Equal(cliente.Id, mismo.Existente?.Id);
            Assert.Equal(0, preguntas);

            var otra = await ClienteVentaResolver.ResolverAsync(db, null, "30111222", "Ana Gómez", responder(ClienteExistenteDecision.OtraPersona), CancellationToken.None);
            Assert.Null(otra.Existente);
            Assert.Equal(cliente.Id, otra.Encontrado?.Id);
            Assert.False(otra.Cancelado);

            var revisar = await ClienteVentaResolver.ResolverAsync(db, null, "30111222", "Ana Gómez", responder(ClienteExistenteDecision.Cancelar), CancellationToken.None);
            Assert.True(revisar.Cancelado);
            Assert.Equal(2, preguntas);

            var nuevo = await ClienteVentaResolver.ResolverAsync(db, null, "20999888", "Ana Gómez", responder(ClienteExistenteDecision.Cancelar), CancellationToken.None);
            Assert.Null(nuevo.Existente);
            Assert.False(nuevo.Cancelado);
        }

        // Ventas es una pantalla WPF: en Linux no se puede cargar (el inicio de PresentationCore necesita Windows).
        [WindowsFact]
        public void FacturaC_ComoLaArmaVentas_NoLlevaAlicuotasDeIva()
        {
            // Las alícuotas que Ventas manda a ARCA (también en el borrador de Mercado Pago): 1 × 121 al 21 %.
            var ventas = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(typeof(sistemaStock.Ventanas.Ventas));
            var construir = typeof(sistemaStock.Ventanas.Ventas).GetMethod("ConstruirAlicuotasAfip", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
            var calculo = IvaCalculationHelper.Calcular(new[] { new IvaCalculationHelper.LineaInput(1m, 121m, 21m) }, 0m);

            Assert.Empty((List<AlicIva>)construir.Invoke(ventas, new object[] { calculo, 11 }));
            Assert.Single((List<AlicIva>)construir.Invoke(ventas, new object[] { calculo, 6 }));
        }
    }
}
