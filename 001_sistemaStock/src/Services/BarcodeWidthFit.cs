namespace sistemaStock.Services;

/// <summary>
/// Resultado de medir unas etiquetas de muestra a un tamaño dado. InkNeeded: alguna todavía
/// necesita más lugar del que da la etiqueta (texto que no entra, precio más ancho que su bloque
/// o contenido más alto que la etiqueta).
/// </summary>
public sealed record BarcodeWidthFit(bool InkNeeded, IReadOnlyList<BarcodeFitIssue> Issues);
