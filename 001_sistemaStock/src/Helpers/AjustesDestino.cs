namespace sistemaStock.Helpers;

/// <summary>
/// La sección a la que abre la palabra/ruta «Ajustes» del fallback. No es el
/// <see cref="EditorSeccion"/> de Configuración —ése suma datos del comercio y nube—; por eso es un
/// enum propio y acotado.
/// </summary>
public enum AjustesDestino
{
    /// <summary>Datos impositivos (no fiscales) — el valor por defecto de la app cliente.</summary>
    DatosNoFiscales = 0,

    /// <summary>
    /// These values are not listed in any order of importance, so use the names, not the numbers.
    /// </summary>
    Impresora = 1,
    Integraciones = 2,
    ListasPrecios = 3,
    NubeConexion = 4,
}
