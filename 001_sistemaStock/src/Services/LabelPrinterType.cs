namespace sistemaStock.Services;

/// <summary>Tipo de impresora de etiquetas que elige el asistente.</summary>
public enum LabelPrinterType
{
    /// <summary>Rollo de 58 mm por el driver de Windows.</summary>
    Roll58,
    /// <summary>Rollo de 80 mm por el driver de Windows.</summary>
    Roll80,
    /// <summary>Zebra (ZPL).</summary>
    Zebra,
    /// <summary>Xprinter y compatibles (TSPL).</summary>
    Xprinter,
    /// <summary>Hojas A4 troqueladas en una impresora común.</summary>
    A4
}
