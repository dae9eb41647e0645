namespace sistemaStock.Helpers;

/// <summary>Qué rubro de ejemplos se carga al ofrecerle comercio de ejemplo a la demo.</summary>
public enum DemoEjemplosRubro
{
    /// <summary>
    /// Multirrubro is 0, so it is the default.
    /// </summary>
    Multirrubro = 0,
    Indumentaria = 1,
}
