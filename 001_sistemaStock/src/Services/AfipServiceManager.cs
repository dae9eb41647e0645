/*
 * Puts the electronic invoicing service behind one IAfipService that callers keep, while the real
 * instance underneath is built lazily, swapped and disposed. Each public call goes through
 * GetCurrent, which reuses the cached instance only while BusinessRegion.CountryCode is unchanged
 * and otherwise builds a new one with CreateService. When fiscal invoicing is off or construction
 * throws, a NullAfipService takes its place and LastInitializationError holds the reason.
 * ReloadAsync drops the instance, optionally clearing cached and stored tickets first, and
 * rebuilds it.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services.Wsfe;

namespace sistemaStock.Services;

public sealed class AfipServiceManager : IAfipService
{
    private readonly DbAfipTicketStore _ticketStore;
    private readonly IWsfeClientFactory _wsfeClientFactory;
    /// <summary>
    /// Guards _current and _currentCountryCode together, so an instance and the country code it was
    /// built for are read and replaced as a pair.
    /// </summary>
    private readonly object _sync = new();

    private IAfipService? _current;
    /// <summary>
    /// Compared ordinally with BusinessRegion.CountryCode in GetCurrent; any difference, including
    /// a change to or from null, triggers a rebuild.
    /// </summary>
    private string? _currentCountryCode;
    private bool _disposed;

    public AfipServiceManager(DbAfipTicketStore ticketStore)
    {
        _ticketStore = ticketStore ?? throw new System.ArgumentNullException(nameof(ticketStore));
        _wsfeClientFactory = new WsfeClientFactory();
    }

    public string? LastInitializationError { get; private set; }

    /// <summary>
    /// Reading this may build the service as a side effect, because it goes through GetCurrent.
    /// </summary>
    public bool IsAvailable => GetCurrent() is not NullAfipService;

    public async Task ReloadAsync(string reason, CancellationToken ct = default, bool limpiarTicket = true)
    {
        // With fiscal invoicing off, the instance is only dropped and not rebuilt here; the next
        // GetCurrent call then creates a NullAfipService.
        if (!BusinessRegion.FiscalEnabled)
        {
            IAfipService? oldService;
            lock (_sync)
            {
                oldService = _current;
                _current = null;
            }

            DisposeService(oldService);
            LastInitializationError = "La facturación electrónica argentina no está disponible para este negocio.";
            AppLog.Advertencia("AFIP", "Reload", "Se omite la recarga del servicio ARCA: el negocio no factura electrónicamente en Argentina.", "OMITIDO",
                extra: new Dictionary<string, string?> { ["Motivo"] = reason });
            return;
        }

        AppLog.Info("AFIP", "Reload", "Se recarga el servicio de facturación AFIP.", "INICIO");

        // Clears both the in-memory ticket and the persisted ones, so no ticket from before the
        // reload remains in either place.
        if (limpiarTicket)
        {
            AfipService.ClearCachedTicket();
            await ClearStoredTicketsAsync(ct);
        }

        IAfipService? current;
        lock (_sync)
        {
            current = _current;
            _current = null;
        }

        // The old instance is disposed outside the lock, and the replacement is built at once, so
        // a configuration error is recorded in LastInitializationError during the reload rather
        // than on the next call.
        DisposeService(current);
        GetCurrent();
    }

    public Task<AfipFacturaResponse> EmitirFacturaAsync(AfipFacturaRequest req, CancellationToken ct = default)
    {
        // Only the emission methods check the region here; the query methods pass straight to the
        // current instance, which is a NullAfipService when fiscal invoicing is off.
        BusinessRegion.RequireArgentinaFiscal("emisión de comprobantes fiscales");
        return GetCurrent().EmitirFacturaAsync(req, ct);
    }

    public Task<AfipFacturaResponse> EmitirNotaCreditoAsync(AfipFacturaRequest req, CancellationToken ct = default)
    {
        BusinessRegion.RequireArgentinaFiscal("emisión de notas fiscales");
        return GetCurrent().EmitirNotaCreditoAsync(req, ct);
    }

    public Task<AfipFacturaResponse> EmitirNotaDebitoAsync(AfipFacturaRequest req, CancellationToken ct = default)
    {
        BusinessRegion.RequireArgentinaFiscal("emisión de notas fiscales");
        return GetCurrent().EmitirNotaDebitoAsync(req, ct);
    }

    public Task<AfipComprobanteDetalle?> ConsultarComprobanteAsync(int puntoVenta, int tipoComprobanteAfip,
        long numeroComprobante, CancellationToken ct = default)
        => GetCurrent().ConsultarComprobanteAsync(puntoVenta, tipoComprobanteAfip, numeroComprobante, ct);

    public Task<AfipUltimoComprobante?> ConsultarUltimoComprobanteAsync(int puntoVenta, int tipoComprobanteAfip, CancellationToken ct = default)
        => GetCurrent().ConsultarUltimoComprobanteAsync(puntoVenta, tipoComprobanteAfip, ct);

    public Task PrefetchProximoComprobanteAsync(int tipoCbte, CancellationToken ct = default)
        => GetCurrent().PrefetchProximoComprobanteAsync(tipoCbte, ct);

    public Task<AfipHealthStatus?> ConsultarEstadoServiciosAsync(CancellationToken ct = default)
    {
        if (!IsAvailable)
            return Task.FromResult<AfipHealthStatus?>(null);
        return GetCurrent().ConsultarEstadoServiciosAsync(ct);
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;

        IAfipService? current;
        lock (_sync)
        {
            current = _current;
            _current = null;
        }

        DisposeService(current);
    }

    /// <summary>
    /// CreateService runs while the lock is held, so concurrent callers wait for one construction
    /// instead of each building an instance; the displaced instance is disposed after the lock is
    /// released.
    /// </summary>
    private IAfipService GetCurrent()
    {
        IAfipService? oldService = null;
        IAfipService current;

        lock (_sync)
        {
            if (_current != null
                && string.Equals(_currentCountryCode, BusinessRegion.CountryCode, System.StringComparison.Ordinal))
                return _current;

            oldService = _current;
            _current = CreateService();
            _currentCountryCode = BusinessRegion.CountryCode;
            current = _current;
        }

        if (oldService != null)
            DisposeService(oldService);

        return current;
    }

    /// <summary>
    /// Always returns an instance: each failure path stores its message in LastInitializationError
    /// and returns a NullAfipService carrying that same message, so construction exceptions never
    /// reach callers of GetCurrent.
    /// </summary>
    private IAfipService CreateService()
    {
        if (!BusinessRegion.FiscalEnabled)
        {
            LastInitializationError = "La facturación electrónica argentina no está disponible para este negocio.";
            return new NullAfipService(LastInitializationError);
        }

        try
        {
            // Cleared before construction so a previous failure message does not outlive a
            // successful rebuild.
            LastInitializationError = null;
            return new AfipService(_ticketStore, _wsfeClientFactory);
        }
        catch (AfipConfigurationException ex)
        {
            LastInitializationError = ex.Message;
            AppLog.Advertencia("AFIP", "ConfiguracionIncompleta", ex.Message, "REQUIERE_CONFIGURACION",
                extra: new Dictionary<string, string?> { ["ConfigurationCode"] = ex.Code, ["InnerExceptionType"] = ex.InnerException?.GetType().Name ?? "N/A" });
            return new NullAfipService(ex.Message);
        }
        catch (System.Exception ex)
        {
            LastInitializationError = ex.Message;
            AppLog.Error("AFIP", "Inicializacion", "AFIP no está disponible.", ex, "FALLA");
            return new NullAfipService(ex.Message);
        }
    }

    /// <summary>
    /// Failures are logged and swallowed so a database error does not stop the reload; if the first
    /// delete throws, the second is skipped.
    /// </summary>
    private async Task ClearStoredTicketsAsync(CancellationToken ct)
    {
        try
        {
            await _ticketStore.DeleteAsync("prod", "wsfe", ct);
            await _ticketStore.DeleteAsync("homo", "wsfe", ct);
        }
        catch (System.Exception ex)
        {
            AppLog.Error("AFIP", "LimpiarTickets", "No se pudieron limpiar los tickets AFIP almacenados.", ex, "FALLA");
        }
    }

    /// <summary>
    /// Null and non-disposable services are no-ops; exceptions from Dispose are logged so a failing
    /// old instance cannot break the swap.
    /// </summary>
    private static void DisposeService(IAfipService? service)
    {
        try
        {
            if (service is System.IDisposable d)
                d.Dispose();
        }
        catch (System.Exception ex)
        {
            AppLog.Error("AFIP", "Dispose", "No se pudo liberar correctamente la instancia anterior de AFIP.", ex, "FALLA");
        }
    }
}
