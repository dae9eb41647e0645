using System;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// Fallo durante el lanzamiento del instalador descargado.
    /// </summary>
    internal sealed class InstallerLaunchIntegrityException : InvalidOperationException
    {
        /// <summary>
        /// Deriving from InvalidOperationException means existing handlers for that type also catch
        /// installer launch failures.
        /// </summary>
        public InstallerLaunchIntegrityException(string message) : base(message)
        {
        }
    }
}
