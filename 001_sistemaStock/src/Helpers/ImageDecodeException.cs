using System;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// El archivo elegido no se pudo leer como imagen (formato no soportado o archivo dañado). El
    /// mensaje ya está escrito para mostrarlo tal cual.
    /// </summary>
    public sealed class ImageDecodeException : Exception
    {
        public ImageDecodeException(string message, Exception? innerException = null)
            : base(message, innerException)
        {
        }
    }
}
