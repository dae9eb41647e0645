namespace sistemaStock.Helpers;

/// <summary>Secciones con consejo propio de la guía inicial (se guardan por nombre).</summary>
internal enum GuiaSeccion
{
    Precios,
    Informes,
    Notas,
    Gemini,
}
