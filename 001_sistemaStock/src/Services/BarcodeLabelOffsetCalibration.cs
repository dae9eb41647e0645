using System.Printing;
using sistemaStock.Helpers;

namespace sistemaStock.Services
{
    /// <summary>
    /// Área imprimible de la impresora en milímetros.
    /// Cada campo se lee por nombre del <see cref="PageImageableArea"/> ya convertido a mm.
    /// </summary>
    internal readonly record struct ImageableAreaMm(
        double OriginX, double OriginY, double ExtentWidth, double ExtentHeight);

    /// <summary>Dónde imprimir el rótulo y a qué escala, para que no se salga del papel.</summary>
    internal readonly record struct LabelPlacement(
        double LeftMm, double TopMm, double Scale)
    {
        /// <summary>
        /// Neutral placement: no shift and unit scale.
        /// </summary>
        public static LabelPlacement None => new(0, 0, 1);
    }

    /// <summary>
    /// Desplazamiento de los rótulos sobre la etiqueta, en milímetros.
    ///
    /// Una impresora de etiquetas no parte nunca desde la esquina exacta de la hoja:
    /// el área imprimible puede quedar más chica que la etiqueta. Si el rótulo no entra
    /// en el ancho imprimible, la imagen se encoge hasta entrar.
    /// </summary>
    /// <remarks>
    /// Calculado aparte para que sea una función pura. El desplazamiento horizontal y
    /// vertical lo ajusta el operador a mano por impresora; nunca se agranda la imagen.
    /// </remarks>
    internal static class BarcodeLabelOffset
    {
        /// <param name="printableWidthMm">Ancho imprimible fijado a mano. Cuando viene,
        /// manda sobre lo que dice el área publicada del conductor
        /// (<see cref="IPrinterCapabilitiesSource.GetImageableArea"/>).</param>
        internal static LabelPlacement Compute(
            double labelWidthMm,
            ImageableAreaMm? area,
            double horizontalShiftMm,
            double verticalShiftMm,
            double? printableWidthMm)
        {
            // An explicit printable width wins only when positive; zero, negative or null falls
            // back to the driver's extent width, and a zero or missing extent leaves no width at
            // all.
            double? anchoImprimible = printableWidthMm is > 0
                ? printableWidthMm
                : area is { ExtentWidth: > 0 } a
                    ? a.ExtentWidth
                    : null;

            // Scale only ever shrinks: a 40 mm printable width on a 50 mm label gives 0.8, while a
            // width equal to or wider than the label keeps 1.
            double scale = anchoImprimible is { } ancho && ancho < labelWidthMm
                ? ancho / labelWidthMm
                : 1;

            // The operator's shifts pass through unscaled, so they stay in paper millimetres
            // regardless of the shrink factor.
            return new LabelPlacement(horizontalShiftMm, verticalShiftMm, scale);
        }

        /// <summary>
        /// Resuelve el desplazamiento y la escala vigentes para una impresora: la
        /// calibración guardada (<see cref="PrintHelpers.GetCalibrationMm"/>), la
        /// etiqueta efectiva y el área imprimible que el conductor publica bajo
        /// <paramref name="ticket"/>. Sin área publicada (<see cref="IPrinterCapabilitiesSource.GetImageableArea"/>
        /// devuelve <c>null</c>) y sin ancho calibrado, la escala queda en 1.
        /// </summary>
        internal static LabelPlacement Resolve(
            string? printerName,
            double labelWidthMm,
            IPrinterCapabilitiesSource capabilities,
            PrintTicket? ticket)
        {
            var (h, v, anchoImprimible) = PrintHelpers.GetCalibrationMm(printerName);
            // Missing horizontal or vertical calibration counts as no shift rather than blocking
            // placement.
            return Compute(labelWidthMm, capabilities.GetImageableArea(ticket), h ?? 0, v ?? 0, anchoImprimible);
        }
    }

    /// <summary>
    /// Lectura del área imprimible de una impresora por su <see cref="PrintQueue"/>.
    /// Se lee una sola vez; sin impresora, o si el conductor no responde, devuelve <c>null</c>.
    /// </summary>
    internal sealed class PrintQueueCapabilities : IPrinterCapabilitiesSource
    {
        private readonly PrintQueue? _queue;
        private bool _read;
        private ImageableAreaMm? _area;

        /// <param name="queue">Impresora a interrogar; con <c>null</c> (sin una instalada) no
        /// hay nada que leer y <see cref="GetImageableArea"/> devuelve <c>null</c>.</param>
        public PrintQueueCapabilities(PrintQueue? queue)
        {
            _queue = queue;
        }

        public ImageableAreaMm? GetImageableArea(PrintTicket? ticket)
        {
            // The first answer is cached, including a null one, so later tickets are ignored and a
            // failed driver query is not retried.
            if (_read) return _area;
            // Marked read before the query so a throwing driver still counts as read.
            _read = true;

            try
            {
                // With a ticket the driver reports the area under that ticket's settings; without
                // one it uses its defaults. A null queue leaves caps null.
                var caps = ticket is not null ? _queue?.GetPrintCapabilities(ticket) : _queue?.GetPrintCapabilities();
                if (caps?.PageImageableArea is { } a)
                    _area = new ImageableAreaMm(
                        BarcodePrintService.DiuToMm(a.OriginWidth),
                        BarcodePrintService.DiuToMm(a.OriginHeight),
                        BarcodePrintService.DiuToMm(a.ExtentWidth),
                        BarcodePrintService.DiuToMm(a.ExtentHeight));
            }
            catch
            {
                // el conductor no respondió: queda sin área.
            }

            return _area;
        }
    }

    /// <summary>
    /// Especificación de una hoja troquelada: columnas, filas, márgenes y separaciones en milímetros.
    /// </summary>
    internal readonly record struct SheetSpec(int Columns, int Rows, double MarginXMm, double MarginYMm, double GapXMm, double GapYMm);

    /// <summary>
    /// Grilla de una hoja: ancho y alto de la célula más los márgenes y separaciones
    /// del papel.
    /// </summary>
    internal readonly record struct SheetGeometry(
        int Columns,
        int Rows,
        double CellWidthMm,
        double CellHeightMm,
        double MarginLeftMm,
        double MarginTopMm,
        double GapXMm,
        double GapYMm)
    {
        public int CellsPerSheet => Columns * Rows;

        /// <summary>
        /// Cells are spaced by width plus gap, so column 2 with a 5 mm margin, 30 mm cells and 2 mm
        /// gaps starts at 5 + 2 × 32 = 69 mm. Columns are zero-based.
        /// </summary>
        public double CellLeftMm(int column) => MarginLeftMm + column * (CellWidthMm + GapXMm);

        /// <summary>
        /// Same spacing vertically; row 0 starts at the top margin.
        /// </summary>
        public double CellTopMm(int row) => MarginTopMm + row * (CellHeightMm + GapYMm);
    }

    /// <summary>
    /// Preset de una hoja troquelada: qué papel es, para qué operación y la grilla que define.
    /// </summary>
    internal sealed record SheetPreset(string Id, string Name, string Use, SheetSpec Spec);
}
