namespace sistemaStock.Helpers;

/// <summary>
/// Lugar de un producto en su familia de variantes, según VariantModeHelper.Classify.
/// </summary>
public enum ProductoVariantFamilyState
{
    /// <summary>Producto sin padre, sin hijos y sin talle/color.</summary>
    Simple,
    /// <summary>Producto padre: tiene hijos y no se vende por sí mismo.</summary>
    Parent,
    /// <summary>Hijo de un padre.</summary>
    Variant,
    /// <summary>Producto suelto con talle o color propio.</summary>
    UniqueVariant,
    /// <summary>Combinación que no corresponde a ninguno de los anteriores.</summary>
    Inconsistent
}
