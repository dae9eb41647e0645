namespace sistemaStock.Helpers;

/// <summary>Datos del equipo que deciden cargas más livianas en máquinas chicas.</summary>
public static class SystemResourceHelper
{
    private const long MemoriaMinimaBytes = 4L * 1024 * 1024 * 1024;

    private static readonly Lazy<bool> LowEnd = new(() =>
        Environment.ProcessorCount <= 2
        || GC.GetGCMemoryInfo().TotalAvailableMemoryBytes is > 0 and < MemoriaMinimaBytes);

    /// <summary>Dos núcleos o menos, o menos de 4 GB de memoria: se calcula una vez por proceso.</summary>
    public static bool IsLowEndHardware => LowEnd.Value;
}
