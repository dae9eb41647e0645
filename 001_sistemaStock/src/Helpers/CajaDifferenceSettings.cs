using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using sistemaStock.Models;

namespace sistemaStock.Helpers;

/// <summary>
/// Tolerancia de diferencias en los cierres de caja: se guarda entre las excepciones de permisos
/// del rol Empleado como la clave <c>__Caja.ToleranciaDiferencia:N</c>, y sirve para listar los
/// cierres cuya diferencia la supera.
/// </summary>
public sealed class CajaDifferenceSettings
{
    public const string RolConfigurado = "Empleado";
    public const string ClavePrefijo = "__Caja.ToleranciaDiferencia:";
    /// <summary>Tolerancia en pesos cuando nunca se guardó una.</summary>
    public const decimal ToleranciaPorDefecto = 100m;

    private readonly IDatabaseHelper _dbHelper;

    public CajaDifferenceSettings(IDatabaseHelper dbHelper)
    {
        _dbHelper = dbHelper ?? throw new ArgumentNullException(nameof(dbHelper));
    }

    public async Task<decimal> GetToleranciaAsync(CancellationToken cancellationToken = default)
    {
        var excepciones = await _dbHelper.GetPermisosExcepcionesParaRolAsync(RolConfigurado, cancellationToken).ConfigureAwait(false);
        return ParseTolerancia(excepciones);
    }

    /// <summary>
    /// Reescribe las excepciones del rol Empleado con la nueva tolerancia (redondeada hacia abajo a
    /// pesos enteros), conservando el resto.
    /// </summary>
    public async Task GuardarToleranciaAsync(decimal tolerancia, CancellationToken cancellationToken = default)
    {
        var excepciones = await _dbHelper.GetPermisosExcepcionesParaRolAsync(RolConfigurado, cancellationToken).ConfigureAwait(false);
        var permisos = WithTolerancia(excepciones.Select(kv => (kv.Key, kv.Value)), tolerancia);
        await _dbHelper.SavePermisosExcepcionesBatchAsync(RolConfigurado, permisos, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Cierres desde <paramref name="desdeUtc"/> (de la sucursal indicada, o de todas) cuya diferencia
    /// supera la tolerancia, del más reciente al más antiguo.
    /// </summary>
    public async Task<IReadOnlyList<CajaSesion>> GetCierresConDiferenciaAsync(
        DateTime desdeUtc,
        int? sucursalId,
        decimal tolerancia,
        CancellationToken cancellationToken = default)
    {
        var sesiones = await _dbHelper.GetCajaSesionesAsync(
            fechaDesde: desdeUtc,
            sucursalId: sucursalId,
            estado: "Cerrada",
            cancellationToken: cancellationToken).ConfigureAwait(false);

        return sesiones
            .Where(s => !s.EstaAbierta && SuperaTolerancia(s.DiferenciaCierre, tolerancia))
            .OrderByDescending(s => s.FechaCierre ?? s.FechaApertura)
            .ToList();
    }

    /// <summary>Una diferencia cuenta cuando su valor absoluto es mayor (no igual) que la tolerancia.</summary>
    public static bool SuperaTolerancia(decimal diferencia, decimal tolerancia) =>
        Math.Abs(diferencia) > Math.Max(0m, tolerancia);

    /// <summary>
    /// Suma por separado lo que faltó (diferencias negativas) y lo que sobró (positivas), ambos en positivo.
    /// </summary>
    public static (decimal Faltante, decimal Sobrante) Totalizar(IEnumerable<CajaSesion> cierres)
    {
        decimal faltante = 0m, sobrante = 0m;
        foreach (var cierre in cierres ?? Enumerable.Empty<CajaSesion>())
        {
            if (cierre.DiferenciaCierre < 0m)
                faltante += -cierre.DiferenciaCierre;
            else
                sobrante += cierre.DiferenciaCierre;
        }

        return (faltante, sobrante);
    }

    /// <summary>
    /// Tolerancia guardada en las excepciones (la clave activa con el valor más alto si hubiera
    /// varias); sin clave válida, <see cref="ToleranciaPorDefecto"/>.
    /// </summary>
    public static decimal ParseTolerancia(IEnumerable<KeyValuePair<string, bool>> excepciones)
    {
        decimal? tolerancia = null;
        foreach (var (clave, activa) in excepciones ?? Enumerable.Empty<KeyValuePair<string, bool>>())
        {
            if (!activa || clave is null || !clave.StartsWith(ClavePrefijo, StringComparison.OrdinalIgnoreCase))
                continue;

            if (decimal.TryParse(clave[ClavePrefijo.Length..].Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var valor)
                && valor >= 0m)
            {
                tolerancia = tolerancia is { } previa ? Math.Max(previa, valor) : valor;
            }
        }

        return tolerancia ?? ToleranciaPorDefecto;
    }

    /// <summary>
    /// Lista de permisos a guardar sin ninguna clave de tolerancia previa y con la nueva al final.
    /// </summary>
    public static List<(string Seccion, bool Permitido)> WithTolerancia(
        IEnumerable<(string Seccion, bool Permitido)> permisos,
        decimal tolerancia)
    {
        var resultado = (permisos ?? Enumerable.Empty<(string Seccion, bool Permitido)>())
            .Where(p => p.Seccion is null || !p.Seccion.StartsWith(ClavePrefijo, StringComparison.OrdinalIgnoreCase))
            .ToList();
        var pesos = Math.Floor(Math.Max(0m, tolerancia));
        resultado.Add((ClavePrefijo + pesos.ToString("0", CultureInfo.InvariantCulture), true));
        return resultado;
    }

    /// <summary>
    /// Lee la tolerancia que escribió el usuario: un importe de 0 en adelante, con coma o punto
    /// decimal; los centavos se descartan.
    /// </summary>
    public static bool TryParseToleranciaEntrada(string? texto, out decimal tolerancia)
    {
        tolerancia = 0m;
        var limpio = (texto ?? string.Empty).Replace("$", string.Empty).Trim();
        if (limpio.Length == 0)
            return false;

        if (!decimal.TryParse(limpio.Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var valor))
            return false;

        tolerancia = Math.Floor(valor);
        return true;
    }
}
