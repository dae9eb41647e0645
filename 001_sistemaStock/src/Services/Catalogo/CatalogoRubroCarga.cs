using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Services.Catalogo;

/// <summary>
/// Agrega al negocio los productos elegidos del catálogo de un rubro. Resuelve los que ya están cargados,
/// asigna los códigos internos, baja solo las fotos de los productos que se van a guardar y los carga por
/// el camino común de cualquier importación de productos.
/// </summary>
public sealed class CatalogoRubroCarga
{
    public const int FotosPorDelante = 4;

    private readonly IDatabaseHelper _db;
    private readonly Func<CatalogoProducto, CancellationToken, Task<byte[]>> _obtenerImagen;
    private readonly Func<byte[], string, CancellationToken, Task<ProductImageRef>> _guardarImagen;
    private readonly Func<ProductImageRef, Task> _descartarImagen;

    public CatalogoRubroCarga(
        IDatabaseHelper db,
        Func<CatalogoProducto, CancellationToken, Task<byte[]>> obtenerImagen,
        Func<byte[], string, CancellationToken, Task<ProductImageRef>> guardarImagen,
        Func<ProductImageRef, Task>? descartarImagen = null)
    {
        _db = db;
        _obtenerImagen = obtenerImagen;
        _guardarImagen = guardarImagen;
        // With no delegate given, unused photos are removed through ProductImageStore.
        _descartarImagen = descartarImagen ?? ProductImageStore.DiscardAsync;
    }

    /// <summary>
    /// Borra una foto preparada que no se va a usar. Nunca pisa la respuesta de la carga.
    /// </summary>
    private async Task DescartarAsync(ProductImageRef imagen)
    {
        // Errors are logged and swallowed so a cleanup failure inside the finally block never
        // replaces the import result or its exception.
        try
        {
            await _descartarImagen(imagen);
        }
        catch (Exception ex)
        {
            AppLog.Advertencia("Catalogo", "DescartarFoto",
                "No se pudo borrar una foto preparada que no se usó.", "WARN",
                extra: new Dictionary<string, string?> { ["ExceptionType"] = ex.GetType().Name });
        }
    }

    /// <summary>
    /// Nombres normalizados de los productos que ya están cargados en el negocio.
    /// </summary>
    public async Task<HashSet<string>> GetNombresCargadosAsync(CancellationToken ct)
    {
        var importador = new ImportarProductosService(_db);
        var nombres = await importador.GetNombresDeProductosAsync(ct);
        // Ordinal comparison after normalization: equal names must match by exact normalized text.
        return nombres.Select(CatalogoManifest.NormalizarNombre).ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Crea en el negocio los productos elegidos. Salta los que ya están cargados; un producto sin foto
    /// se guarda igual.
    /// </summary>
    public async Task<CatalogoCargaResultado> AgregarAsync(
        IReadOnlyList<CatalogoSeleccion> seleccion,
        bool generarCodigos,
        IProgress<ImportProgressInfo>? progress,
        CancellationToken ct)
    {
        var cargados = await GetNombresCargadosAsync(ct);
        var pendientes = new List<CatalogoSeleccion>();
        var yaCargados = 0;
        foreach (var item in seleccion)
        {
            // Add also records each new name, so a second selected item with the same normalized
            // name counts as already loaded instead of being created twice.
            if (cargados.Add(CatalogoManifest.NormalizarNombre(item.Producto.Nombre)))
                pendientes.Add(item);
            else
                yaCargados++;
        }

        var listas = PrecioListaHelper.NormalizeListas(await _db.GetListasPreciosAsync(ct));
        // Keyed by reference, not by Producto equality, so two products with equal values still
        // map to their own catalog entry and position.
        var origen = new Dictionary<Producto, CatalogoProducto>(ReferenceEqualityComparer.Instance);
        var indice = new Dictionary<Producto, int>(ReferenceEqualityComparer.Instance);

        // Los códigos en uso se leen una sola vez; los que se asignan en esta corrida se suman al mismo
        // conjunto porque todavía no están en la tabla.
        var codigosUsados = generarCodigos
            ? await GetCodigosInternosEnUsoAsync(ct)
            : new HashSet<string>(StringComparer.Ordinal);

        var productos = new List<Producto>(pendientes.Count);
        foreach (var item in pendientes)
        {
            string? codigoBarra = null;
            if (generarCodigos)
            {
                // The check only consults the in-memory set, so codes taken by another process
                // after the read are not seen here.
                codigoBarra = await CodigoBarraInterno.GenerarUnicoAsync(
                    candidato => Task.FromResult(codigosUsados.Contains(candidato)));
                // Added right away so the next product in this loop cannot draw the same code.
                codigosUsados.Add(codigoBarra);
            }

            var producto = CrearProducto(item, codigoBarra);
            PrecioListaHelper.CompletarListasDerivadas(producto, listas);
            origen[producto] = item.Producto;
            indice[producto] = productos.Count;
            productos.Add(producto);
        }

        // Las fotos se bajan por adelantado: mientras la importación guarda un producto, lo que ya tiene
        // foto preparada no espera a la red. Son WebP de hasta medio megabyte y cada una queda en memoria
        // más lo que haya descargado, así que el adelanto es chico y se apaga apenas termina la importación.
        using var fotosCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var fotos = new Dictionary<Producto, Task<ProductImageRef>>(ReferenceEqualityComparer.Instance);
        var siguienteFoto = 0;
        var sinFoto = 0;

        // Every download uses fotosCts, so it also stops when the import ends, not only when the
        // caller cancels.
        async Task<ProductImageRef> PrepararFotoAsync(CatalogoProducto catalogo)
        {
            var token = fotosCts.Token;
            // Task.Run: la descarga y el guardado no corren en el hilo que llama.
            return await Task.Run(async () =>
            {
                var data = await _obtenerImagen(catalogo, token);
                var nombre = $"catalogo-{catalogo.Id}-{Guid.NewGuid():N}.webp";
                return await _guardarImagen(data, nombre, token);
            });
        }

        Task<ProductImageRef> FotoPreparada(Producto producto)
        {
            // Starts downloads up to FotosPorDelante positions past the current product; with 10
            // products and FotosPorDelante 4, saving product 0 starts photos 0 to 3, and saving
            // product 8 stops at 10.
            var limite = Math.Min(productos.Count, indice[producto] + FotosPorDelante);
            while (siguienteFoto < limite)
            {
                var siguiente = productos[siguienteFoto];
                fotos[siguiente] = PrepararFotoAsync(origen[siguiente]);
                siguienteFoto++;
            }

            // A product whose photo was never started ahead, or was already taken, gets a fresh
            // download instead of failing.
            return fotos.Remove(producto, out var tarea) ? tarea : PrepararFotoAsync(origen[producto]);
        }

        var adjuntas = new List<(Producto Producto, ProductImageRef Imagen)>();
        async Task PrepararFotoAlGuardar(Producto producto)
        {
            var catalogo = origen[producto];
            try
            {
                var imagen = await FotoPreparada(producto);
                if (imagen == null)
                {
                    sinFoto++;
                    return;
                }

                // The photo fields are set before the product is saved, so the import stores them
                // together with it.
                producto.ImagenPath = imagen.ImagenPath;
                producto.ImagenUrl = imagen.ImagenUrl;
                producto.ImagenKey = imagen.ImagenKey;
                adjuntas.Add((producto, imagen));
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                sinFoto++;
                AppLog.Advertencia("Catalogo", "GuardarFoto",
                    "No se pudo guardar la foto de un producto del catálogo.", "WARN",
                    extra: new Dictionary<string, string?>
                        { ["Producto"] = catalogo.Id, ["ExceptionType"] = ex.GetType().Name });
            }
        }

        var importador = new ImportarProductosService(_db);
        ImportResult resultado;
        try
        {
            resultado = await importador.ImportarProductosAsync(
                productos, PrepararFotoAlGuardar, progress, ct);
        }
        finally
        {
            // Las fotos preparadas que nadie tomó se descartan.
            fotosCts.Cancel();
            foreach (var preparada in fotos.Values)
            {
                try
                {
                    // Every pending task is awaited so none is left running after the method
                    // returns and no file it writes goes unremoved.
                    var imagen = await preparada;
                    if (imagen != null) await DescartarAsync(imagen);
                }
                catch (Exception) { /* la descarga o el guardado falló: no hay archivo que borrar */ }
            }

            // Una foto ya adjunta en un producto guardado pertenece a él y no se toca; la de un producto
            // que no se guardó se descarta.
            foreach (var (producto, imagen) in adjuntas)
            {
                // An Id of zero or less means the import did not save this product, so nothing
                // else will ever point to this photo.
                if (producto.Id <= 0) await DescartarAsync(imagen);
            }
        }

        // Counts only products that received an Id, so products skipped by a failed or cancelled
        // import are not reported as added.
        var cargadosAhora = productos.Where(p => p.Id > 0).ToList();
        var resultadoFinal = new CatalogoCargaResultado(
            Agregados: cargadosAhora.Count,
            YaCargados: yaCargados,
            SinFoto: sinFoto,
            SinPrecio: cargadosAhora.Count(p => p.PrecioVenta <= 0m),
            Cancelado: ct.IsCancellationRequested,
            Errores: resultado.CriticalErrors.Concat(resultado.ValidationErrors).ToList(),
            RespaldoPath: resultado.BackupPath);

        AppLog.Info("Catalogo", "Agregar", "Se agregaron productos del catálogo.",
            resultadoFinal.Errores.Count == 0 && !resultadoFinal.Cancelado ? "OK" : "PARCIAL",
            extra: new Dictionary<string, string?>
            {
                ["Elegidos"] = seleccion.Count.ToString(),
                ["Agregados"] = resultadoFinal.Agregados.ToString(),
                ["YaCargados"] = yaCargados.ToString(),
                ["SinFoto"] = sinFoto.ToString(),
                ["Codigos"] = generarCodigos ? "1" : "0",
                ["Cancelado"] = resultadoFinal.Cancelado ? "1" : "0"
            });

        return resultadoFinal;
    }

    private async Task<HashSet<string>> GetCodigosInternosEnUsoAsync(CancellationToken ct)
    {
        var codigos = await _db.QueryReadAsync<string>(
            @"SELECT CodigoBarra FROM Productos WHERE CodigoBarra LIKE @Prefijo",
            new { Prefijo = "04%" }, ct,
            "GetCodigosInternosEnUsoAsync");
        return codigos.Where(c => !string.IsNullOrEmpty(c)).ToHashSet(StringComparer.Ordinal);
    }

    internal static Producto CrearProducto(CatalogoSeleccion item, string? codigoBarra)
    {
        // Null, zero and negative prices all become zero.
        var precio = item.Precio.HasValue && item.Precio.Value > 0 ? item.Precio.Value : 0m;
        return new Producto
        {
            Articulo = item.Producto.Nombre,
            Categoria = item.Producto.Categoria,
            CodigoBarra = codigoBarra,
            VentaPorPeso = item.PorPeso,
            UnidadMedida = item.PorPeso ? "kg" : null,
            ToleranciaPeso = item.PorPeso ? 0m : null,
            PrecioVenta = precio,
            Cantidad = 0m
        };
    }
}
