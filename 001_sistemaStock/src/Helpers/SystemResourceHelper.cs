using System;

namespace sistemaStock.Helpers
{
    /// <summary>Recursos del equipo que deciden si conviene trabajar en modo liviano.</summary>
    public static class SystemResourceHelper
    {
        private const long MinimumMemoryBytes = 4L * 1024 * 1024 * 1024;

        private static readonly Lazy<bool> LowEndHardware = new(() =>
            Environment.ProcessorCount <= 2
            || GC.GetGCMemoryInfo().TotalAvailableMemoryBytes is > 0 and < MinimumMemoryBytes);

        /// <summary>Dos núcleos o menos, o menos de 4 GB de memoria disponible.</summary>
        public static bool IsLowEndHardware => LowEndHardware.Value;
    }
}
