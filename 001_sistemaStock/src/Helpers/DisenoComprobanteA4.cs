namespace sistemaStock.Helpers;

/// <summary>
/// Elige qué diseño de papel A4 imprimir. <see cref="Moderno"/> es el actual de siempre; <see cref="Clasico"/>
/// es el diseño clásico (<c>Ventanas/DisenoConsulta_clasico.xaml</c>).
/// </summary>
public enum DisenoComprobanteA4
{
    /// <summary>El diseño moderno de siempre, sin cambios.</summary>
    Moderno = 0,

    /// <summary>El diseño clásico: cabecera con recuadro, sello fiscal con firma y categorías aparte.</summary>
    Clasico = 1,
}
