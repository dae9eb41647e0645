using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// Escribe una exportación primero en un temporal junto al destino y recién al final lo mueve
    /// sobre el archivo elegido: un error o un informe que dejó de estar vigente no deja el destino
    /// a medio escribir.
    /// </summary>
    internal static class ExportFileWriter
    {
        public static async Task WriteAsync(string path, Action<string> build, CancellationToken token, Func<bool>? isCurrent = null)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(path);
            ArgumentNullException.ThrowIfNull(build);

            var destino = Path.GetFullPath(path);
            var carpeta = Path.GetDirectoryName(destino)!;
            Directory.CreateDirectory(carpeta);
            var temporal = Path.Combine(carpeta,
                "." + Path.GetFileNameWithoutExtension(destino) + "." + Guid.NewGuid().ToString("N") + Path.GetExtension(destino));
            try
            {
                await Task.Run(() => build(temporal), token);
                token.ThrowIfCancellationRequested();
                // Un informe que ya no es el vigente (cambió la sesión o la sucursal) se descarta.
                if (isCurrent != null && !isCurrent())
                    return;
                try
                {
                    File.Move(temporal, destino, overwrite: true);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    throw new ExportDestinationInUseException(destino, ex);
                }
            }
            finally
            {
                try
                {
                    if (File.Exists(temporal))
                        File.Delete(temporal);
                }
                catch (IOException)
                {
                    // Un temporal que no se pudo borrar queda oculto en la carpeta; no tapa el error real.
                }
            }
        }
    }
}
