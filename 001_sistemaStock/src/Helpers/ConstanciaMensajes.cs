namespace sistemaStock.Helpers;

/// <summary>
/// Mensajes y títulos reutilizados por el diálogo (<c>ReceptorIvaConstanciaDialog</c>) y la
/// pantalla (<c>Constancia_ARCA</c>) de consulta de constancia ARCA (F. 215/960).
/// Centralizamos acá las cadenas más repetidas para que un cambio de redacción se haga en un
/// solo lugar.
/// </summary>
internal static class ConstanciaMensajes
{
    // Título usado al avisar que no hay credenciales ARCA cargadas en Ajustes.
    public const string SinCredencialesTitulo = "Servicio no disponible";

    /// <summary>
    /// This is the body shown under SinCredencialesTitulo.
    /// </summary>
    public const string SinCredenciales =
        "Configura tus credenciales en Ajustes → Datos ARCA para poder consultar ARCA.";

    /// <summary>
    /// The pairs below work as Title and body: each ...Titulo goes with the message of the same
    /// name.
    /// </summary>
    public const string DocumentoRequeridoTitulo = "Documento requerido";

    public const string DocumentoRequerido = "Ingresá un CUIT o DNI antes de realizar la búsqueda.";

    public const string SinResultadosTitulo = "Sin resultados";

    public const string SinResultados = "No se encontraron datos para el documento ingresado.";

    public const string RespuestaArcaTitulo = "Respuesta de ARCA";

    public const string ErrorConsultaTitulo = "Error al consultar ARCA";

    public const string AdvertenciasTitulo = "Advertencias de ARCA";

    /// <summary>
    /// Use this when the error has no detail to show, so the user still gets something to do next.
    /// </summary>
    public const string ErrorConsultaSinDetalle =
        "No se pudo consultar ARCA en este momento. Probá de nuevo en un rato o cargá los datos a mano.";
}
