using System.Net.Http;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Services;

/// <summary>
/// Resultado de un lookup por código de barras para una línea de compra.
/// Los campos vacíos llegan como null y no pisan nada en el merge.
/// <see cref="Imagen"/> es referencia a una imagen ya guardada; el merge sólo la asigna.
/// </summary>
public sealed record ProductLookupInfo(
    string? Nombre,
    string? Marca,
    string? Categoria,
    string? Dato,
    string? UnidadMedida,
    ProductImageRef? Imagen);

public sealed record ProductImageRef(string? ImagenPath, string? ImagenUrl, string? ImagenKey);

/// <summary>Resumen del autocompletado; <see cref="NotFound"/> = total − completed − failed.</summary>
public sealed record InvoiceAutocompleteResult(int Total, int Completed, int Failed, bool Canceled)
{
    /// <summary>
    /// Clamped at zero: Completed counts only lines that actually changed, but with cancellation or
    /// overlap the subtraction could go negative. Example: Total 10, Completed 6, Failed 1 gives
    /// NotFound 3.
    /// </summary>
    public int NotFound => Math.Max(0, Total - Completed - Failed);
}

/// <summary>Autocompletado de productos de una factura de compra por código de barras (EAN).</summary>
public static class InvoiceProductAutocomplete
{
    // Sólo trade codes globales: evita lookups por códigos locales o de proveedor.
    public static bool IsEligible(FacturaCompraItem item)
    {
        if (item == null || item.EsDescuento || item.Producto == null)
        {
            return false;
        }

        // Lines already matched in any way are left alone; only unmatched lines are looked up.
        if (InvoiceProductMatcher.Classify(item.MatchTipo).Kind != InvoiceMatchKind.None)
        {
            return false;
        }

        return MarketProductIdentity.IsGlobalTradeCode(
            InvoiceProductMatcher.NormalizeCode(item.Producto.CodigoBarra));
    }

    public static IReadOnlyList<FacturaCompraItem> SelectEligible(
        IEnumerable<FacturaCompraItem> items) => items.Where(IsEligible).ToList();

    /// <summary>
    /// Aplica un resultado de lookup al producto matcheado:
    /// Marca/Categoria/UnidadMedida/Dato sólo si están vacíos; nombre sólo si el
    /// producto conserva su nombre de partida; imagen sólo si no tiene.
    /// Devuelve si cambió algo. Acepta ruta local y/o URL/key escritas por el store.
    /// </summary>
    public static bool Merge(Producto producto, string? nombreAlIniciar, ProductLookupInfo info)
    {
        bool changed = false;

        // The name is replaced only while the product still carries its starting name (null and
        // empty compare equal), and only if the trimmed new name differs.
        if (!string.IsNullOrWhiteSpace(info.Nombre)
            && string.Equals(producto.Articulo ?? string.Empty, nombreAlIniciar ?? string.Empty, StringComparison.Ordinal)
            && !string.Equals(producto.Articulo, info.Nombre.Trim(), StringComparison.Ordinal))
        {
            producto.Articulo = info.Nombre.Trim();
            changed = true;
        }

        if (Blank(producto.Marca) && !Blank(info.Marca))
        {
            producto.Marca = info.Marca!.Trim();
            changed = true;
        }

        if (Blank(producto.Categoria) && !Blank(info.Categoria))
        {
            producto.Categoria = info.Categoria!.Trim();
            changed = true;
        }

        if (Blank(producto.Dato) && !Blank(info.Dato))
        {
            producto.Dato = info.Dato!.Trim();
            changed = true;
        }

        if (Blank(producto.UnidadMedida) && !Blank(info.UnidadMedida))
        {
            producto.UnidadMedida = info.UnidadMedida!.Trim();
            changed = true;
        }

        var imagen = info.Imagen;
        // An existing image reference always wins; a ref with only a key and no path or URL is
        // ignored.
        if (imagen != null && !producto.TieneImagenReferencia
                           && (!Blank(imagen.ImagenPath) || !Blank(imagen.ImagenUrl)))
        {
            if (!Blank(imagen.ImagenPath))
            {
                producto.ImagenPath = imagen.ImagenPath;
            }

            if (!Blank(imagen.ImagenUrl))
            {
                producto.ImagenUrl = imagen.ImagenUrl;
            }

            if (!Blank(imagen.ImagenKey))
            {
                producto.ImagenKey = imagen.ImagenKey;
            }

            changed = true;
        }

        return changed;
    }

    private static bool Blank(string? s) => string.IsNullOrWhiteSpace(s);

    public const int DefaultConcurrency = 4;

    /// <summary>
    /// Corre el autocompletado sobre las líneas elegibles con cuota de concurrencia y
    /// cancelación. <paramref name="lookup"/> se inyecta para tests: si devuelve null no
    /// pisa nada (no-hit); si tira, cuenta failed (la línea mantiene los datos del CSV).
    /// Progreso reporta (procesados, total) al terminar cada línea.
    /// </summary>
    public static async Task<InvoiceAutocompleteResult> RunAsync(
        IEnumerable<FacturaCompraItem> items,
        Func<string, CancellationToken, Task<ProductLookupInfo?>> lookup,
        int concurrency,
        IProgress<(int Done, int Total)>? progress,
        CancellationToken cancellationToken)
    {
        var eligible = SelectEligible(items);
        int total = eligible.Count;
        int done = 0;
        int completed = 0;
        int failed = 0;
        bool canceled = false;

        if (total == 0)
        {
            return new InvoiceAutocompleteResult(0, 0, 0, false);
        }

        // A concurrency of zero or less is raised to one; otherwise no line could ever get a slot.
        using var gate = new SemaphoreSlim(Math.Max(1, concurrency));
        var tasks = eligible.Select(async item =>
        {
            try
            {
                // Cancellation while waiting for a slot returns before the try, so the finally
                // never releases a slot that was never taken.
                await gate.WaitAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Canceled lines report no progress, so Done may end below Total.
                canceled = true;
                return;
            }

            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                var producto = item.Producto;
                string ean = InvoiceProductMatcher.NormalizeCode(producto.CodigoBarra);
                // The name is captured before the await so Merge can tell whether the user renamed
                // the product meanwhile; a renamed product keeps its name.
                string? nombreAlIniciar = producto.Articulo;

                var info = await lookup(ean, cancellationToken);

                cancellationToken.ThrowIfCancellationRequested();

                // The ReferenceEquals check skips the merge if the line was re-matched to another
                // product during the lookup, so data for one EAN never lands on a different
                // product.
                if (info != null && ReferenceEquals(item.Producto, producto)
                    && Merge(producto, nombreAlIniciar, info))
                {
                    // A hit that changes nothing is not counted as completed, so it ends up in
                    // NotFound.
                    Interlocked.Increment(ref completed);
                }

                progress?.Report((Interlocked.Increment(ref done), total));
            }
            catch (OperationCanceledException)
            {
                // A cancel after the slot was taken still reaches finally, so the slot is
                // released.
                canceled = true;
            }
            catch (Exception ex)
            {
                Interlocked.Increment(ref failed);
                // A failed line still counts toward Done, so progress can reach Total even when
                // lookups throw.
                progress?.Report((Interlocked.Increment(ref done), total));

                // The logging has its own guard because a throw here would fault the task and,
                // through WhenAll, the whole batch.
                try
                {
                    AppLog.Advertencia(
                        "Facturas",
                        "CompletarProductos",
                        "No se pudo completar una línea por código de barras.",
                        "WARN",
                        extra: new Dictionary<string, string>
                        {
                            ["Detalle"] = ex.Message,
                        });
                }
                catch
                {
                    // El logging no debe romper el progreso del lote.
                }
            }
            finally
            {
                gate.Release();
            }
        });

        await Task.WhenAll(tasks);

        // Canceled is also true if the token fires after every line has finished.
        return new InvoiceAutocompleteResult(
            total, completed, failed, canceled || cancellationToken.IsCancellationRequested);
    }

    // Instancia propia con timeout por cliente.
    private static readonly HttpClient ImageHttp = CreateImageClient();

    private static HttpClient CreateImageClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0"); // algunos sitios bloquean User-Agent desconocidos (403)
        return client;
    }

    /// <summary>
    /// Lookup real para producción: <see cref="ProductBarcodeLookup"/> y, si hubo imagen
    /// para el EAN, la guarda con <see cref="ProductImageStore"/>. Una imagen que no se
    /// descarga ni se guarda no rompe el lookup (queda info con Imagen null).
    /// </summary>
    public static async Task<ProductLookupInfo?> DefaultLookupAsync(string ean, CancellationToken token)
    {
        var hit = await ProductBarcodeLookup.LookupAsync(ean, country: null, token);
        token.ThrowIfCancellationRequested();
        if (hit == null) return null;

        // With BuscarImagen false, no image is searched even if the hit carries a URL.
        var imageUrl = hit.BuscarImagen ? hit.ImagenUrl : null;
        if (hit.BuscarImagen && string.IsNullOrWhiteSpace(imageUrl))
        {
            (imageUrl, _) = await ProductBarcodeLookup.FindArgentineImageAsync(ean, token);
        }

        var imagen = string.IsNullOrWhiteSpace(imageUrl)
            ? null
            : await GuardarImagenAsync(ean, imageUrl, token);

        // The name is passed as is; Merge ignores a blank name.
        return new ProductLookupInfo(
            hit.Articulo,
            Blank(hit.Marca) ? null : hit.Marca,
            Blank(hit.Categoria) ? null : hit.Categoria,
            Blank(hit.Dato) ? null : hit.Dato,
            Blank(hit.UnidadMedida) ? null : hit.UnidadMedida,
            imagen);
    }

    private static async Task<ProductImageRef?> GuardarImagenAsync(
        string ean, string url, CancellationToken token)
    {
        try
        {
            // The file name is derived only from the EAN, so products sharing an EAN share one
            // image file.
            var fileName = ean + ".webp";
            // En modo local no se bajan los bytes si ya existe la imagen para el EAN.
            if (!ProductImageStore.IsCloudMode
                && File.Exists(Path.Combine(Producto.ImgDir, fileName)))
            {
                return new ProductImageRef(fileName, null, null);
            }

            // When the store cannot save, the image is skipped before any download.
            if (!ProductImageStore.CanStore) return null;

            var bytes = await ImageHttp.GetByteArrayAsync(url, token);
            return await ProductImageStore.SaveAsync(bytes, fileName, token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Cancellation is rethrown so the caller can mark the batch canceled, not count a
            // failure.
            throw;
        }
        catch (Exception ex)
        {
            AppLog.Advertencia(
                "Facturas",
                "CompletarProductos",
                "No se pudo guardar la imagen del producto.",
                "WARN",
                extra: new Dictionary<string, string>
                {
                    ["Detalle"] = ex.Message,
                });

            // Any other image error becomes null, so the product data from the lookup still gets
            // merged.
            return null;
        }
    }
}
