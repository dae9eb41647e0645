namespace sistemaStock.Helpers;

using System.Globalization;
using sistemaStock.Models;

/// <summary>Borrado de los ejemplos de la última corrida.</summary>
/// <param name="Borrados">Borrados con éxito.</param>
/// <param name="Quedaron">Ejemplos que siguen en la base.</param>
/// <param name="Errores">Ejemplos que no se pudieron borrar.</param>
internal sealed record DemoEjemplosBorrado(int Borrados, int Quedaron, int Errores);

/// <summary>Resumen de la prueba: productos, ventas y país del negocio.</summary>
/// <param name="Productos">Productos principales (sin variantes) contados como propios.</param>
/// <param name="Ventas">Ventas registradas ahora.</param>
/// <param name="TotalVentas">Suma de lo vendido hasta ahora.</param>
/// <param name="Pais">País del negocio en código ISO, o <c>null</c> si no está cargado.</param>
internal sealed record DemoResumenPrueba(int Productos, int Ventas, decimal TotalVentas, string? Pais);

/// <summary>
/// Persistencia y negocio de todo lo referido a los <em>ejemplos</em> (modo prueba).
/// Sin UI ni rutas locales; sólo <see cref="IDatabaseHelper"/>, Ajustes y el log.
/// </summary>
internal static class DemoEjemplosStore {
    /// <summary>
    /// Ids que el modo prueba tiene recordados, una clave interna de Ajustes.
    /// No mira si siguen en la base.
    /// </summary>
    internal static async Task<IReadOnlyList<int>> LeerIdsAsync(
        IDatabaseHelper db, CancellationToken cancellationToken = default)
        => DemoEjemplosPolicy.ParsearIds(
            await db.GetAjusteNegocioAsync("demo.ejemplos_ids", cancellationToken));

    /// <summary>Guarda la lista vigente de ids en Ajustes, a nombre del usuario.</summary>
    internal static Task GuardarIdsAsync(
        IDatabaseHelper db,
        IEnumerable<int> ids,
        string usuario,
        CancellationToken cancellationToken = default)
        => db.SaveAjusteNegocioAsync(
            "demo.ejemplos_ids",
            DemoEjemplosPolicy.SerializarIds(ids),
            usuario,
            cancellationToken);

    /// <summary>
    /// Ids recordados menos los que ya no existen: el botón <em>Borrar ejemplos</em>
    /// no reacciona a los datos de la base, así que entre una carga y el clic el usuario
    /// puede haberlos borrado a mano o por la papelera.
    /// </summary>
    /// <remarks>
    /// Si la lista cambió, la recortada se guarda en Ajustes: el recuerdo
    /// nunca promete más de lo que el botón puede cumplir.
    /// </remarks>
    internal static async Task<IReadOnlyList<int>> LeerVigentesAsync(
        IDatabaseHelper db, string usuario, CancellationToken cancellationToken = default) {
        // Nothing is remembered, so the empty list is returned without asking the database about
        // zero ids.
        IReadOnlyList<int> recordados = await LeerIdsAsync(db, cancellationToken);
        if (recordados.Count == 0) {
            return recordados;
        }

        var existentes = (await db.GetProductosPorIdsAsync(recordados, cancellationToken))
            .Select(static p => p.Id);
        // Only remembered ids that came back from the database survive; ids the user already
        // deleted are dropped here.
        IReadOnlyList<int> vigentes = DemoEjemplosPolicy.IdsExistentes(recordados, existentes);
        // The trimmed list is written only when something was dropped, so an unchanged list costs
        // no write.
        if (vigentes.Count != recordados.Count) {
            try {
                await GuardarIdsAsync(db, vigentes, usuario, cancellationToken);
            } catch (Exception ex) when (ex is not OperationCanceledException) {
                // El recorte es mantenimiento: si no se guarda, la próxima lectura lo hace.
                AppLog.Advertencia("DemoEjemplos", "PodarFallo",
                    "No se pudo actualizar la lista de productos de ejemplo.", resultado: "FALLA",
                    extra: new Dictionary<string, string> { ["Error"] = ex.GetType().Name + ": " + ex.Message });
            }
        }

        return vigentes;
    }

    /// <summary>
    /// Resumen de la prueba bajo un tope de espera para que la ventana no se quede en blanco más de lo debido.
    /// </summary>
    /// <remarks>
    /// La lectura se cancela al vencer el tope, pero la ventana no espera a que la cancelación
    /// llegue: si la lectura no terminó a tiempo, su posible falla se observa en segundo plano
    /// y se devuelve <c>null</c>.
    /// </remarks>
    internal static async Task<DemoResumenPrueba?> LeerResumenPruebaAsync(
        IDatabaseHelper db, TimeSpan espera) {
        // The token makes the read stop at the same limit that the wait below uses.
        using var cts = new CancellationTokenSource(espera);
        Task<DemoResumenPrueba> lectura = LeerResumenAsync(db, cts.Token);
        // The delay gives the wait its own end, so the window does not depend on the read noticing
        // the cancellation.
        if (await Task.WhenAny(lectura, Task.Delay(espera)) != lectura) {
            // Reading t.Exception marks a later failure of the abandoned read as observed, so it
            // is not left as an unobserved task exception.
            _ = lectura.ContinueWith(static t => t.Exception,
                TaskContinuationOptions.OnlyOnFaulted);
            AppLog.Advertencia("DemoEjemplos", "ResumenLento",
                "El resumen de la prueba tardó demasiado y no se muestra.", resultado: "OMITIDO");
            return null;
        }

        try {
            return await lectura;
        } catch (OperationCanceledException) {
            // The limit ran out right as the read finished, so this counts as slow too and nothing
            // is shown.
            return null;
        }
    }

    /// <summary>
    /// Límite inferior del rango de ventas del resumen; el superior es mañana, así que
    /// cubre todas las ventas registradas.
    /// </summary>
    private static readonly DateTime PrimeraVentaPosible = new(2000, 1, 1);

    /// <summary>Lee los contadores y el país; cada consulta falla sola sin afectar a las otras.</summary>
    private static async Task<DemoResumenPrueba> LeerResumenAsync(
        IDatabaseHelper db, CancellationToken cancellationToken) {
        // Each counter starts at zero, so a failed query shows zero instead of hiding the whole
        // summary.
        int productos = 0;
        try {
            // Remembered example ids are passed along so ContarPropios can leave them out of the
            // user's own product count.
            IReadOnlyList<int> ejemplos = await LeerIdsAsync(db, cancellationToken);
            // Only Id and PadreID are asked for, since the count needs nothing else.
            List<Producto> todos = await db.GetAllProductosAsync(
                ["Id", "PadreID"], cancellationToken: cancellationToken);
            // "is not > 0" keeps null, zero and negative PadreID, so only main products are
            // counted and their variants are left out.
            productos = DemoEjemplosPolicy.ContarPropios(
                todos.Where(static p => p.PadreID is not > 0).Select(static p => p.Id), ejemplos);
        } catch (Exception ex) when (ex is not OperationCanceledException) {
            productos = 0;
            AppLog.Advertencia("DemoEjemplos", "ResumenProductosFallo",
                "No se pudieron contar los productos de la prueba.", resultado: "FALLA",
                extra: new Dictionary<string, string> { ["Error"] = ex.GetType().Name + ": " + ex.Message });
        }

        int ventas = 0;
        decimal total = 0m;
        try {
            // The window runs from the fixed lower bound to the start of tomorrow, exclusive, so
            // sales entered later today still count.
            VentasCabeceraSummary summary = await db.GetVentasCabeceraSummaryAsync(
                fechaDesde: PrimeraVentaPosible,
                fechaHasta: DateTime.Now.AddDays(1),
                cancellationToken: cancellationToken);
            ventas = summary.Count;
            total = summary.TotalNeto;
        } catch (Exception ex) when (ex is not OperationCanceledException) {
            AppLog.Advertencia("DemoEjemplos", "ResumenVentasFallo",
                "No se pudieron contar las ventas de la prueba.", resultado: "FALLA",
                extra: new Dictionary<string, string> { ["Error"] = ex.GetType().Name + ": " + ex.Message });
        }

        string? pais = null;
        try {
            BusinessRegionalProfile profile = await db.GetBusinessRegionalProfileAsync(cancellationToken);
            // A profile that is missing or not configured leaves the country as null, which the
            // summary shows as not loaded.
            if (profile is not null && profile.IsConfigured) {
                pais = profile.CountryCode;
            }
        } catch (Exception ex) when (ex is not OperationCanceledException) {
            AppLog.Advertencia("DemoEjemplos", "ResumenPaisFallo",
                "No se pudo leer el país del negocio para el resumen de la prueba.", resultado: "FALLA",
                extra: new Dictionary<string, string> { ["Error"] = ex.GetType().Name + ": " + ex.Message });
        }

        return new DemoResumenPrueba(productos, ventas, total, pais);
    }

    /// <summary>Pasa un ejemplo al modelo de guardado, con las variantes por rubro.</summary>
    internal static Producto ToProducto(DemoEjemploProducto ejemplo, DemoEjemplosRubro rubro, bool uruguay = false) {
        // Only the clothing trade names the two variant attributes; every other trade leaves both
        // names null.
        bool indumentaria = rubro == DemoEjemplosRubro.Indumentaria;
        return new Producto {
            // Sólo Uruguay usa el 22%; el resto queda sin IVA de gestión.
            IvaGestionPorcentaje = uruguay ? 22m : null,
            Articulo = ejemplo.Articulo,
            Marca = ejemplo.Marca,
            CodigoBarra = ejemplo.CodigoBarra,
            Categoria = ejemplo.Categoria,
            Talle = ejemplo.Talle,
            Color = ejemplo.Color,
            VarianteAtributo1Nombre = indumentaria ? "Talle" : null,
            VarianteAtributo2Nombre = indumentaria ? "Color" : null,
            Precio = ejemplo.Costo,
            PrecioUnitario = ejemplo.Costo,
            PrecioVenta = ejemplo.PrecioVenta,
            Cantidad = ejemplo.Stock,
            ImagenUrl = ejemplo.ImagenUrl
        };
    }

    /// <summary>
    /// Carga el rubro entero y recuerda los ids de lo que se pudo guardar.
    /// </summary>
    /// <param name="progreso">Avance: cantidad de productos ya intentados.</param>
    internal static async Task<DemoEjemplosCarga> CargarAsync(
        IDatabaseHelper db,
        DemoEjemplosRubro rubro,
        string usuario,
        CancellationToken cancellationToken = default,
        bool uruguay = false,
        IProgress<int>? progreso = null) {
        IReadOnlyList<DemoEjemploProducto> ejemplos = DemoEjemplosPolicy.Productos(rubro, uruguay);
        var creados = new List<int>(ejemplos.Count);
        int intentados = 0;
        foreach (DemoEjemploProducto ejemplo in ejemplos) {
            // Cancellation is checked before each save; products already created are removed
            // before the cancellation is raised.
            if (cancellationToken.IsCancellationRequested) {
                await QuitarSinRecordarAsync(db, creados);
                cancellationToken.ThrowIfCancellationRequested();
            }
            // The reported value is the count before this attempt, so the first report is 0 and
            // the last equals the total minus 1.
            progreso?.Report(intentados++);
            try {
                int id = await db.SaveProductoAsync(
                    ToProducto(ejemplo, rubro, uruguay), isUpdate: false, cancellationToken: cancellationToken);
                // A non-positive id is treated as nothing created and is not remembered.
                if (id > 0) {
                    creados.Add(id);
                }
            } catch (Exception ex) when (ex is not OperationCanceledException) {
                // Se corta la carga en el primer error; el log dice cuántos quedaron y por qué.
                AppLog.Advertencia("DemoEjemplos", "CargaFallo",
                    "No se pudo guardar un producto de ejemplo; se corta la carga.", resultado: "FALLA",
                    extra: new Dictionary<string, string> {
                        ["Producto"] = ejemplo.Articulo,
                        ["Creados"] = creados.Count.ToString(CultureInfo.InvariantCulture),
                        ["Error"] = ex.GetType().Name + ": " + ex.Message
                    });
                // Later examples are skipped, but the ones already created still go on to be
                // remembered below.
                break;
            } catch (OperationCanceledException) {
                await QuitarSinRecordarAsync(db, creados);
                throw;
            }
        }

        // Nothing was created, so nothing is written, which leaves any earlier remembered list as
        // it was.
        if (creados.Count == 0) {
            return new DemoEjemplosCarga(ejemplos.Count, 0);
        }

        try {
            // This overwrites the setting with this run's ids, so ids remembered from an earlier
            // load are no longer listed.
            await GuardarIdsAsync(db, creados, usuario, cancellationToken);
        } catch (OperationCanceledException) {
            await QuitarSinRecordarAsync(db, creados);
            throw;
        } catch (Exception ex) when (ex is not OperationCanceledException) {
            // Productos creados sin recuerdo no se podrían borrar después como ejemplos:
            // se quitan.
            AppLog.Advertencia("DemoEjemplos", "RecordarFallo",
                "No se pudieron recordar los productos de ejemplo; se quitan.", resultado: "FALLA",
                extra: new Dictionary<string, string> { ["Error"] = ex.GetType().Name + ": " + ex.Message });
            // No cancellation token is passed, so the rollback runs all the way even when the load
            // itself was cancelled.
            await QuitarSinRecordarAsync(db, creados);
            // Reports zero created because the rollback is meant to leave none, even if some
            // removals fail.
            return new DemoEjemplosCarga(ejemplos.Count, 0);
        }

        AppLog.Info("DemoEjemplos", "Cargados", "Se cargaron productos de ejemplo.",
            resultado: "OK", extra: new Dictionary<string, string> {
                ["Rubro"] = DemoEjemplosPolicy.NombreRubro(rubro),
                ["Creados"] = creados.Count.ToString(CultureInfo.InvariantCulture),
                ["Pedidos"] = ejemplos.Count.ToString(CultureInfo.InvariantCulture)
            });
        return new DemoEjemplosCarga(ejemplos.Count, creados.Count);
    }

    /// <summary>
    /// Quita productos recién creados que no se pudieron recordar. Es la inversa de una
    /// operación que falló a la mitad: no pierde nada porque los creados recién no
    /// tienen ventas. Lo que no se pudo quitar queda sin recordar.
    /// </summary>
    private static async Task QuitarSinRecordarAsync(IDatabaseHelper db, IEnumerable<int> ids) {
        foreach (int id in ids) {
            try {
                // Each removal fails on its own, so one failure does not stop the rest from being
                // removed.
                await db.DeleteProductoConVariantesAsync(id);
            } catch (Exception ex) {
                AppLog.Advertencia("DemoEjemplos", "QuitarFallo",
                    "No se pudo quitar un producto de ejemplo que no quedó recordado.", resultado: "FALLA",
                    extra: new Dictionary<string, string> {
                        ["ProductoId"] = id.ToString(CultureInfo.InvariantCulture),
                        ["Error"] = ex.GetType().Name + ": " + ex.Message
                    });
            }
        }
    }

    /// <summary>
    /// Borra los productos recordados que sigan sin ventas y libera el recuerdo.
    /// </summary>
    internal static async Task<DemoEjemplosBorrado> BorrarAsync(
        IDatabaseHelper db, IReadOnlyList<int> ids, string usuario, CancellationToken cancellationToken = default) {
        // Ids that no longer exist do not come back here and are not counted as deleted or as
        // errors.
        List<Producto> actuales = await db.GetProductosPorIdsAsync(ids, cancellationToken);
        var conError = new List<int>();
        foreach (Producto producto in actuales) {
            cancellationToken.ThrowIfCancellationRequested();
            try {
                // A product with no parent (null or non-positive PadreID) takes its variants with
                // it; a variant is deleted alone.
                if (producto.PadreID is null or <= 0) {
                    await db.DeleteProductoConVariantesAsync(producto.Id, cancellationToken);
                } else {
                    await db.DeleteProductoAsync(producto.Id, cancellationToken);
                }
            } catch (Exception ex) when (ex is not OperationCanceledException) {
                conError.Add(producto.Id);
                AppLog.Advertencia("DemoEjemplos", "BorrarFallo", "No se pudo borrar un producto de ejemplo.",
                    resultado: "FALLA", extra: new Dictionary<string, string> {
                        ["ProductoId"] = producto.Id.ToString(CultureInfo.InvariantCulture),
                        ["Error"] = ex.GetType().Name + ": " + ex.Message
                    });
            }
        }

        // Se vuelve a leer lo que quedó en vez de asumir que el borrado pasó: un
        // producto que no se pudo borrar tiene que seguir recordado.
        List<int> siguen = actuales.Count == 0
            ? new List<int>()
            : (await db.GetProductosPorIdsAsync(actuales.Select(static p => p.Id), cancellationToken))
                .Select(static p => p.Id).ToList();

        // El recuerdo vuelve a decir lo que realmente hay: los ejemplos que quedaron
        // siguen recordados y se pueden volver a borrar.
        IReadOnlyList<int> pendientes = DemoEjemplosPolicy.IdsPendientesTrasBorrar(ids, siguen, conError);
        // Saved even when every delete failed, so the remembered list always matches what is left.
        await GuardarIdsAsync(db, pendientes, usuario, cancellationToken);

        // Example: 5 found, 1 still there afterward, gives Borrados 4 and Quedaron 1.
        var resultado = new DemoEjemplosBorrado(
            Borrados: actuales.Count - siguen.Count, Quedaron: siguen.Count, Errores: conError.Count);

        AppLog.Info("DemoEjemplos", "Borrados", "Se borraron productos de ejemplo.",
            resultado: resultado.Errores == 0 ? "OK" : "PARCIAL", extra: new Dictionary<string, string> {
                ["Borrados"] = resultado.Borrados.ToString(CultureInfo.InvariantCulture),
                ["Quedaron"] = resultado.Quedaron.ToString(CultureInfo.InvariantCulture),
                ["Errores"] = resultado.Errores.ToString(CultureInfo.InvariantCulture)
            });
        return resultado;
    }
}
