/*
 * Adds a JSON configuration source only after checking that the file parses, so a corrupt file is
 * logged and skipped instead of stopping startup.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Extensions.Configuration;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// Carga un JSON de configuración sin que un archivo dañado impida arrancar: un archivo que no
    /// es JSON válido se ignora y quedan los valores por defecto.
    /// </summary>
    public static class ProtectedJsonConfigurationExtensions
    {
        public static IConfigurationBuilder AddProtectedJsonFile(this IConfigurationBuilder builder, string path, bool optional)
        {
            var file = builder.GetFileProvider().GetFileInfo(path);
            // A missing optional file adds nothing, while a missing required file still throws.
            if (!file.Exists)
            {
                if (optional)
                    return builder;
                throw new FileNotFoundException("No se encontró el archivo de configuración.", path);
            }

            // The file is read once into memory, so the bytes validated here are the same bytes
            // given to the configuration.
            byte[] contenido;
            using (var stream = file.CreateReadStream())
            using (var memoria = new MemoryStream())
            {
                stream.CopyTo(memoria);
                contenido = memoria.ToArray();
            }

            try
            {
                using var _ = JsonDocument.Parse(contenido);
            }
            catch (JsonException ex)
            {
                AppLog.Advertencia("Configuracion", "JsonInvalido",
                    $"El archivo {path} no es JSON válido; se usan los valores por defecto.", "OMITIDO",
                    extra: new System.Collections.Generic.Dictionary<string, string> { ["Error"] = ex.Message });
                // No source is added, so values from sources added earlier, or code defaults,
                // remain in effect.
                return builder;
            }

            return builder.AddJsonStream(new MemoryStream(contenido));
        }
    }
}
