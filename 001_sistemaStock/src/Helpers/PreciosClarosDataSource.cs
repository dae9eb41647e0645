using System;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.Sqlite;
using System.IO;
using System.Security.Cryptography;

namespace sistemaStock.Helpers;

public static class PreciosClarosDataSource
{
    private const string SourceDbRelativePath = @"Assets\PreciosClaros.sicodb";
    private const string LegacySourceDbRelativePath = @"Assets\PreciosClaros.db";
    private static readonly string LocalDbDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "JalraFen",
        "PRIRATO");
    private static readonly string LocalDbPath = Path.Combine(LocalDbDir, "PreciosClaros.sicodb");
    private static readonly string LegacyLocalDbPath = Path.Combine(LocalDbDir, "PreciosClaros.db");

    /// <summary>
    /// Cadena de conexión a la copia local cifrada, construida con
    /// <see cref="SecureSqliteDatabase.BuildConnectionString"/>.
    /// </summary>
    private static string GetLocalConnectionString()
    {
        return SecureSqliteDatabase.BuildConnectionString(LocalDbPath, GetPreciosClarosKey());
    }

    /// <summary>
    /// Copia la BD fuente a la copia local en LocalAppData si esta falta o difiere.
    /// Si no hay fuente cifrada, intenta crear la copia local a partir de la fuente
    /// legacy en claro. Los fallos de copia se ignoran para no cerrar el proceso del UI.
    /// </summary>
    public static void EnsureDbCopied()
    {
        // The encrypted bundled file is preferred. The plain legacy file is used only when the
        // encrypted one is missing.
        var sourcePath = ResolveSourcePath(SourceDbRelativePath);
        if (!File.Exists(sourcePath))
        {
            if (TryCreateLocalCipherFromLegacySource())
            {
                return;
            }

            CustomMessageBox.ShowInfo($"Error critico: No se encontro el archivo fuente '{SourceDbRelativePath}' en la ubicacion esperada ({sourcePath}).\n" +
                                      $"La funcionalidad de autocompletado de Precios Claros no estara disponible.", "Archivo Fuente Faltante");
            return;
        }

        // The copy is skipped when the size matches and the source is not newer. This avoids
        // rewriting on every start.
        if (ShouldCopySource(sourcePath))
        {
            try
            {
                Directory.CreateDirectory(LocalDbDir);
                File.Copy(sourcePath, LocalDbPath, true);
            }
            catch (IOException)
            {
                // Si no se pudo copiar (ej. archivo bloqueado), evitar crash.
            }
            catch (Exception)
            {
                // Capturar cualquier excepción no deseada para no cerrar el proceso del UI.
            }
        }

        // This runs even when no copy was needed, so a plain local copy left over from before is
        // removed.
        DeleteLegacyLocalPlain();
    }

    /// <summary>
    /// Busca en la copia local de PreciosClaros por código GTIN/EAN.
    /// Devuelve valores nulos si la base no está disponible o la consulta falla.
    /// </summary>
    public static async Task<(string? Nombre, string? Marca, string? Contenido, string? UnidadMedida)> QueryByGtinAsync(string gtin)
    {
        // Si la copia local no existe, intentar la copia/migración una vez
        // antes de consultar.
        if (!File.Exists(LocalDbPath))
        {
            // If the local copy is missing, the copy or migration is tried once. If it still
            // fails, the result is all nulls with no exception.
            EnsureDbCopied();
            if (!File.Exists(LocalDbPath))
            {
                return (null, null, null, null);
            }
        }

        try
        {
            await using var cn = SecureSqliteDatabase.CreateConnection(GetLocalConnectionString());
            await cn.OpenAsync();
            // When no row matches, the result is a default tuple with all four values null.
            var result = await cn.QueryFirstOrDefaultAsync<(string, string, string, string)>(
                @"SELECT Articulo, Marca, Dato, UnidadMedida
                                     FROM PreciosClaros
                                     WHERE CodigoBarra = @CodigoABuscar
                                     LIMIT 1",
                new { CodigoABuscar = gtin });
            LogSanitizer.MaskValue(gtin);
            return result;
        }
        catch (SqliteException)
        {
            return (null, null, null, null);
        }
        catch (Exception)
        {
            return (null, null, null, null);
        }
    }

    /// <summary>
    /// Resuelve una ruta relativa al directorio de la aplicación.
    /// </summary>
    private static string ResolveSourcePath(string relativePath)
    {
        try
        {
            return Path.Combine(AppContext.BaseDirectory, relativePath);
        }
        catch
        {
            // If the base directory cannot be resolved, the working directory is used instead.
            return Path.Combine(Directory.GetCurrentDirectory(), relativePath);
        }
    }

    /// <summary>
    /// Compara tamaño y LastWriteTimeUtc de la fuente con la copia local para
    /// decidir si sincronizar. Ante un error, copia.
    /// </summary>
    private static bool ShouldCopySource(string sourceDbPath)
    {
        if (!File.Exists(LocalDbPath))
        {
            return true;
        }

        try
        {
            var src = new FileInfo(sourceDbPath);
            var dst = new FileInfo(LocalDbPath);
            if (src.Length != dst.Length)
            {
                return true;
            }

            if (src.LastWriteTimeUtc > dst.LastWriteTimeUtc)
            {
                return true;
            }

            return false;
        }
        catch (Exception)
        {
            // When the files cannot be compared, the copy runs again, since a needless copy is the
            // lesser risk.
            return true;
        }
    }

    private static bool TryCreateLocalCipherFromLegacySource()
    {
        var legacySourcePath = ResolveSourcePath(LegacySourceDbRelativePath);
        if (!File.Exists(legacySourcePath))
        {
            return false;
        }

        try
        {
            Directory.CreateDirectory(LocalDbDir);
            SecureSqliteDatabase.ExportPlainToEncryptedDatabase(
                legacySourcePath,
                LocalDbPath,
                GetPreciosClarosKey(),
                deletePlain: true,
                quarantinePrefix: "preciosclaros");
            // The plain file and its -wal and -shm side files are all removed, so no unencrypted
            // data stays in LocalAppData.
            DeleteLegacyLocalPlain();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Clave de la copia local cifrada de PreciosClaros.
    /// </summary>
    private static byte[] GetPreciosClarosKey()
    {
        return Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=");
    }

    private static void DeleteLegacyLocalPlain()
    {
        try
        {
            if (File.Exists(LegacyLocalDbPath))
            {
                File.Delete(LegacyLocalDbPath);
            }

            if (File.Exists(LegacyLocalDbPath + "-wal"))
            {
                File.Delete(LegacyLocalDbPath + "-wal");
            }

            if (File.Exists(LegacyLocalDbPath + "-shm"))
            {
                File.Delete(LegacyLocalDbPath + "-shm");
            }
        }
        catch (Exception)
        {
            // Best-effort: se reintenta en el próximo arranque.
        }
    }
}
