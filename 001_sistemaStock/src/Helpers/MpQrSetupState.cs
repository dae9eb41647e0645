using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Helpers;

/// <summary>
/// Reglas de la configuración del cobro con QR en esta PC: cuándo se ofrece, qué sucursal y caja
/// se proponen, cómo se arma el alta de la sucursal y cómo queda guardada la caja.
/// </summary>
public static class MpQrSetupState
{
    /// <summary>
    /// Sin país configurado no se muestra; sin cuenta vinculada pide vincular; una cuenta de otro
    /// país se informa; sin QR habilitado en la cuenta no se muestra.
    /// </summary>
    public static MpQrVisibility GetVisibility(bool isUruguay, bool regionConfigured, bool linked, bool qrEnabled, string? accountCurrency)
    {
        if (!regionConfigured)
            return MpQrVisibility.Hidden;
        if (!linked)
            return MpQrVisibility.NeedsLink;
        if (MpQrCheckoutRules.IsAccountCurrencyMismatch(accountCurrency, MpQrCheckoutRules.CurrencyFor(isUruguay)))
            return MpQrVisibility.WrongAccountCountry;
        return qrEnabled ? MpQrVisibility.Available : MpQrVisibility.Hidden;
    }

    public static string DescribeNeedsLink() =>
        "Para cobrar con QR vinculá primero tu cuenta de Mercado Pago en Mercado Pago Point (arriba).";

    public static string DescribeError(Exception ex) => ex switch
    {
        PointBackendException backend when !string.IsNullOrWhiteSpace(backend.Message) => backend.Message,
        OperationCanceledException => "Se canceló la operación con Mercado Pago.",
        HttpRequestException or TimeoutException => "No se pudo conectar con Mercado Pago. Revisá la conexión a Internet e intentá de nuevo.",
        _ => "No se pudo completar la operación con Mercado Pago. Intentá de nuevo."
    };

    /// <summary>"Sucursal · Caja" de lo guardado en esta PC.</summary>
    public static string DescribeCaja(MpQrLocalConfig config)
    {
        var partes = new[] { config?.StoreName, config?.CajaName }
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => p!.Trim());
        return string.Join(" · ", partes);
    }

    /// <summary>Hay una caja guardada (con su identificador externo) que se puede volver a usar.</summary>
    public static bool CanReuseSavedCaja(MpQrLocalConfig config) =>
        config is not null
        && !string.IsNullOrWhiteSpace(config.StoreId)
        && !string.IsNullOrWhiteSpace(config.CajaExternalId);

    public static MpQrLocalConfig TurnOn(MpQrLocalConfig config) => Copy(config, enabled: true);

    public static MpQrLocalConfig TurnOff(MpQrLocalConfig config) => Copy(config, enabled: false);

    public static MpQrLocalConfig WithPrintedQr(MpQrLocalConfig config, bool usarQrImpreso)
    {
        var copia = Copy(config, config?.Enabled ?? false);
        copia.UsarQrImpreso = usarQrImpreso;
        return copia;
    }

    /// <summary>Guarda la sucursal y la caja elegidas y deja el cobro con QR encendido.</summary>
    public static MpQrLocalConfig ApplyCaja(MpQrLocalConfig config, MpQrStoreDto sucursal, MpQrCajaDto caja)
    {
        ArgumentNullException.ThrowIfNull(sucursal);
        ArgumentNullException.ThrowIfNull(caja);
        var nueva = Copy(config, enabled: true);
        nueva.StoreId = sucursal.Id;
        nueva.StoreName = string.IsNullOrWhiteSpace(sucursal.Name) ? sucursal.Id : sucursal.Name!.Trim();
        nueva.CajaId = caja.Id;
        nueva.CajaExternalId = caja.ExternalId;
        nueva.CajaName = caja.Name;
        nueva.PrintUrl = caja.PrintUrl;
        nueva.ImageUrl = caja.ImageUrl;
        return nueva;
    }

    /// <summary>
    /// La sucursal guardada si sigue existiendo; si la cuenta no tiene ninguna, una nueva; si tiene
    /// una sola, esa; con varias y ninguna guardada, que elija el titular.
    /// </summary>
    public static MpQrStoreSelection SelectInitialStore(IReadOnlyList<MpQrStoreDto> sucursales, string? sucursalGuardada)
    {
        var lista = (sucursales ?? Array.Empty<MpQrStoreDto>()).Where(s => s is not null && !string.IsNullOrWhiteSpace(s.Id)).ToList();
        var guardada = string.IsNullOrWhiteSpace(sucursalGuardada)
            ? null
            : lista.FirstOrDefault(s => string.Equals(s.Id, sucursalGuardada.Trim(), StringComparison.Ordinal));
        if (guardada is not null)
            return new MpQrStoreSelection(MpQrStoreSelectionKind.Existing, guardada);
        if (lista.Count == 0)
            return new MpQrStoreSelection(MpQrStoreSelectionKind.New, null);
        if (lista.Count == 1)
            return new MpQrStoreSelection(MpQrStoreSelectionKind.Existing, lista[0]);
        return new MpQrStoreSelection(MpQrStoreSelectionKind.None, null);
    }

    /// <summary>
    /// "Caja {PC}", con un número al final si ya hay una caja con ese nombre en la cuenta.
    /// </summary>
    public static string SuggestCajaName(string nombreDePc, IReadOnlyList<MpQrCajaDto> cajas)
    {
        var pc = string.IsNullOrWhiteSpace(nombreDePc) ? "PC" : nombreDePc.Trim();
        var usados = new HashSet<string>(
            (cajas ?? Array.Empty<MpQrCajaDto>()).Where(c => !string.IsNullOrWhiteSpace(c?.Name)).Select(c => c.Name!.Trim()),
            StringComparer.OrdinalIgnoreCase);
        var nombre = "Caja " + pc;
        for (var n = 2; usados.Contains(nombre); n++)
            nombre = $"Caja {pc} {n}";
        return nombre;
    }

    public static string SuggestStoreName(string? businessName) =>
        string.IsNullOrWhiteSpace(businessName) ? "Mi negocio" : businessName.Trim();

    /// <summary>La provincia de facturación con el nombre de la lista, o vacío si no se reconoce.</summary>
    public static string SuggestProvince(string? provinciaFacturacion) =>
        ArgentinaProvinceCentroids.TryFind(provinciaFacturacion, out var provincia) ? provincia.Name : string.Empty;

    /// <summary>La calle y altura del domicilio comercial, sin la localidad que sigue a la coma.</summary>
    public static string SuggestStreet(string? domicilioComercial) =>
        (domicilioComercial ?? string.Empty).Split(',')[0].Trim();

    public static string? DescribeUruguayLocationProblem(string departamento, string? localidad)
    {
        if (!UruguayLocations.TryFindDepartment(departamento ?? string.Empty, out _))
            return "Elegí el departamento de la lista.";
        if (!UruguayLocations.TryResolve(departamento, localidad ?? string.Empty, out _))
            return "Elegí la localidad de la lista del departamento.";
        return null;
    }

    /// <summary>Alta de sucursal en Uruguay: ubicada en el centro de la localidad del catálogo.</summary>
    public static MpQrStoreRequestDto BuildStoreRequest(string nombre, UyStoreLocation ubicacion, string? calle)
    {
        ArgumentNullException.ThrowIfNull(ubicacion);
        var (departamento, localidad, latitud, longitud) = ubicacion;
        return NuevaSolicitud(nombre, calle, localidad, departamento, latitud, longitud);
    }

    /// <summary>Alta de sucursal en Argentina: ubicada con la dirección o el centro de la localidad que resolvió GeoRef.</summary>
    public static MpQrStoreRequestDto BuildStoreRequest(string nombre, ProvinceInfo provincia, string? localidad, string? calle, GeoResolution resolucion)
    {
        ArgumentNullException.ThrowIfNull(provincia);
        ArgumentNullException.ThrowIfNull(resolucion);
        return NuevaSolicitud(nombre, calle, localidad, provincia.MpStateName, resolucion.Latitude, resolucion.Longitude);
    }

    private static MpQrStoreRequestDto NuevaSolicitud(string nombre, string? calle, string? localidad, string estado, double latitud, double longitud)
    {
        var (nombreCalle, altura) = SepararCalle(calle);
        return new MpQrStoreRequestDto
        {
            Name = (nombre ?? string.Empty).Trim(),
            StreetName = nombreCalle,
            StreetNumber = altura,
            CityName = (localidad ?? string.Empty).Trim(),
            StateName = (estado ?? string.Empty).Trim(),
            Latitude = latitud,
            Longitude = longitud
        };
    }

    /// <summary>"Av. Mitre 1234" → ("Av. Mitre", "1234"); sin número al final, la altura queda vacía.</summary>
    private static (string? Calle, string? Altura) SepararCalle(string? calle)
    {
        var texto = (calle ?? string.Empty).Trim();
        if (texto.Length == 0)
            return (null, null);

        var corte = texto.LastIndexOf(' ');
        if (corte > 0 && texto[(corte + 1)..].All(char.IsDigit))
            return (texto[..corte].Trim(), texto[(corte + 1)..]);
        return (texto, null);
    }

    private static MpQrLocalConfig Copy(MpQrLocalConfig config, bool enabled) => new()
    {
        Enabled = enabled,
        StoreId = config?.StoreId,
        StoreName = config?.StoreName,
        CajaId = config?.CajaId,
        CajaExternalId = config?.CajaExternalId,
        CajaName = config?.CajaName,
        PrintUrl = config?.PrintUrl,
        ImageUrl = config?.ImageUrl,
        UsarQrImpreso = config?.UsarQrImpreso ?? false
    };
}
