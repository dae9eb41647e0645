/*
 * Holds the outcome of a stock import: counters, categorized messages and file paths, plus a
 * summary of short codes found before import and an immutable progress snapshot. The three Add
 * methods ignore blank text and put each message in Errors as well as its own category list, so
 * Errors collects every category in the order added. The Has flags read each category list's
 * count.
 */
using System;
using System.Collections.Generic;

namespace sistemaStock.Services;

public class ImportResult
{
    public int Imported { get; set; }
    public int Replaced { get; set; }
    public int Added { get; set; }
    public int AddedWithPriceUpdate { get; set; }
    public int Skipped { get; set; }
    public int ImagesLinked { get; set; }
    public List<string> Errors { get; } = new();
    public List<string> ValidationErrors { get; } = new();
    public List<string> CriticalErrors { get; } = new();
    public List<string> Warnings { get; } = new();

    public bool HasCriticalErrors => CriticalErrors.Count > 0;
    public bool HasValidationErrors => ValidationErrors.Count > 0;
    public bool HasWarnings => Warnings.Count > 0;

    // Rutas relevantes del proceso de importación
    public string? LogPath { get; set; }
    public string? BackupPath { get; set; }
    public string? ReplacedSnapshotPath { get; set; }
    public bool ReplacedSnapshotUsedFallback { get; set; }

    public string CountersSummary()
                                                {
                                                        return $"Importados: {Imported}\nReemplazados: {Replaced}\nSumados: {Added}\nOmitidos: {Skipped}\nImágenes vinculadas: {ImagesLinked}";
                                                }

    /// <summary>
    /// A null, empty or whitespace-only message is dropped from both lists, so the two lists never
    /// disagree about blank entries.
    /// </summary>
    public void AddValidationError(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        Errors.Add(message);
        ValidationErrors.Add(message);
    }

    public void AddCriticalError(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        Errors.Add(message);
        CriticalErrors.Add(message);
    }

    public void AddWarning(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        Errors.Add(message);
        Warnings.Add(message);
    }
}

public sealed class CodigosCortosPreimportacion
{
    public int Filas { get; init; }
    public int MinimoRequerido { get; init; }
    public IReadOnlyList<string> Ejemplos { get; init; } = Array.Empty<string>();
    /// <summary>
    /// True only when Filas is positive; zero or a negative count reads as no short codes.
    /// </summary>
    public bool HayCodigosCortos => Filas > 0;
}

public sealed class ImportProgressInfo
{
    public ImportProgressInfo(string stage, int processed, int total)
    {
        // A null stage becomes an empty string, so Stage is never null.
        Stage = stage ?? string.Empty;
        Processed = processed;
        Total = total;
    }

    public string Stage { get; }
    public int Processed { get; }
    public int Total { get; }
}
