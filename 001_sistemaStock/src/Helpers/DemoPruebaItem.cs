namespace sistemaStock.Helpers;


/// <summary>
/// Opción del menú del modo prueba con el texto que se muestra.
/// </summary>
internal readonly record struct DemoPruebaItem(DemoPruebaOpcion Opcion, string Texto);
