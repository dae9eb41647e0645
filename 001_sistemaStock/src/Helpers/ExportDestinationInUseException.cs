using System;
using System.IO;

namespace sistemaStock.Helpers
{
    /// <summary>El archivo de destino de una exportación está abierto en otro programa y no se pudo reemplazar.</summary>
    public sealed class ExportDestinationInUseException : IOException
    {
        public ExportDestinationInUseException(string path, Exception innerException)
            : base($"No se pudo reemplazar «{System.IO.Path.GetFileName(path)}»: el archivo está abierto en otro programa. Cerralo y volvé a exportar.", innerException)
        {
            Path = path;
        }

        public string Path { get; }
    }
}
