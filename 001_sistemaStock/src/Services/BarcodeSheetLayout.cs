using System.Globalization;

namespace sistemaStock.Services
{
    /// <summary>
    /// Grillas de hojas A4 troqueladas (210 × 297 mm): presets comunes, grillas personalizadas,
    /// cómo se guardan en Settings.BarcodeA4Grid y en qué celda cae cada etiqueta.
    /// </summary>
    internal static class BarcodeSheetLayout
    {
        public const double SheetWidthMm = 210;
        public const double SheetHeightMm = 297;

        /// <summary>Una etiqueta tiene que medir al menos esto de ancho y de alto.</summary>
        public const double MinCellMm = 5;

        private const string PresetPrefix = "preset:";
        private const string CustomPrefix = "custom:";

        public static IReadOnlyList<SheetPreset> Presets { get; } = new[]
        {
            new SheetPreset("a4-3x7", "3 × 7 (63,5 × 38,1 mm)", "Góndola y productos en general", new SheetSpec(3, 7, 7.2, 15.15, 2.5, 0)),
            new SheetPreset("a4-3x8", "3 × 8 (63,5 × 33,9 mm)", "Productos chicos y estantes", new SheetSpec(3, 8, 7.2, 12.9, 2.5, 0)),
            new SheetPreset("a4-2x7", "2 × 7 (99,1 × 38,1 mm)", "Cajas y bultos", new SheetSpec(2, 7, 4.65, 15.15, 2.5, 0)),
            new SheetPreset("a4-4x10", "4 × 10 (48,5 × 25,4 mm)", "Precios de estante", new SheetSpec(4, 10, 8, 21.5, 0, 0)),
            new SheetPreset("a4-5x13", "5 × 13 (38,1 × 21,2 mm)", "Bijouterie y productos muy chicos", new SheetSpec(5, 13, 4.75, 10.7, 2.5, 0)),
        };

        /// <summary>
        /// "preset:&lt;id&gt;" o "custom:columnas,filas,margenX,margenY,separaciónX,separaciónY" (mm, cultura
        /// invariante). Vacío o ilegible: null.
        /// </summary>
        public static SheetChoice? ParseChoice(string? stored)
        {
            var text = stored?.Trim();
            if (string.IsNullOrEmpty(text))
                return null;

            if (text.StartsWith(PresetPrefix, StringComparison.OrdinalIgnoreCase))
            {
                var id = text.Substring(PresetPrefix.Length).Trim();
                var preset = Presets.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));
                return preset == null ? null : new SheetChoice(preset.Id, preset.Spec);
            }

            if (!text.StartsWith(CustomPrefix, StringComparison.OrdinalIgnoreCase))
                return null;

            var parts = text.Substring(CustomPrefix.Length).Split(',');
            if (parts.Length != 6
                || !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var columns)
                || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var rows))
                return null;

            var mm = new double[4];
            for (int i = 0; i < 4; i++)
            {
                if (!double.TryParse(parts[i + 2], NumberStyles.Float, CultureInfo.InvariantCulture, out mm[i]))
                    return null;
            }

            var spec = new SheetSpec(columns, rows, mm[0], mm[1], mm[2], mm[3]);
            return TryFromSpec(spec, out _) ? SheetChoice.ForCustom(spec) : null;
        }

        public static string Serialize(SheetChoice choice)
        {
            if (!choice.IsCustom)
                return PresetPrefix + choice.PresetId;

            var s = choice.Spec;
            return CustomPrefix + string.Join(",",
                s.Columns.ToString(CultureInfo.InvariantCulture),
                s.Rows.ToString(CultureInfo.InvariantCulture),
                s.MarginXMm.ToString("0.###", CultureInfo.InvariantCulture),
                s.MarginYMm.ToString("0.###", CultureInfo.InvariantCulture),
                s.GapXMm.ToString("0.###", CultureInfo.InvariantCulture),
                s.GapYMm.ToString("0.###", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// La grilla entra en la hoja cuando, con márgenes iguales a ambos lados, cada celda mide al
        /// menos <see cref="MinCellMm"/>.
        /// </summary>
        public static bool TryFromSpec(SheetSpec spec, out SheetGeometry sheet)
        {
            sheet = default;
            if (spec.Columns < 1 || spec.Rows < 1
                || spec.MarginXMm < 0 || spec.MarginYMm < 0 || spec.GapXMm < 0 || spec.GapYMm < 0)
                return false;

            var cellWidth = (SheetWidthMm - 2 * spec.MarginXMm - (spec.Columns - 1) * spec.GapXMm) / spec.Columns;
            var cellHeight = (SheetHeightMm - 2 * spec.MarginYMm - (spec.Rows - 1) * spec.GapYMm) / spec.Rows;
            if (cellWidth < MinCellMm || cellHeight < MinCellMm)
                return false;

            sheet = new SheetGeometry(spec.Columns, spec.Rows, cellWidth, cellHeight,
                spec.MarginXMm, spec.MarginYMm, spec.GapXMm, spec.GapYMm);
            return true;
        }

        public static SheetSpec SpecOf(SheetGeometry sheet)
            => new(sheet.Columns, sheet.Rows, sheet.MarginLeftMm, sheet.MarginTopMm, sheet.GapXMm, sheet.GapYMm);

        /// <summary>
        /// La grilla guardada; sin grilla válida, tantas etiquetas del tamaño dado como entren en la
        /// hoja, centradas, con la separación dada entre ellas.
        /// </summary>
        public static SheetGeometry Resolve(string? stored, double labelWidthMm, double labelHeightMm, double gapMm)
        {
            var choice = ParseChoice(stored);
            if (choice != null && TryFromSpec(choice.Spec, out var sheet))
                return sheet;

            var width = Math.Clamp(labelWidthMm, MinCellMm, SheetWidthMm);
            var height = Math.Clamp(labelHeightMm, MinCellMm, SheetHeightMm);
            var gap = Math.Max(0, gapMm);
            int columns = Math.Max(1, (int)Math.Floor((SheetWidthMm + gap) / (width + gap)));
            int rows = Math.Max(1, (int)Math.Floor((SheetHeightMm + gap) / (height + gap)));
            var marginX = Math.Max(0, (SheetWidthMm - columns * width - (columns - 1) * gap) / 2);
            var marginY = Math.Max(0, (SheetHeightMm - rows * height - (rows - 1) * gap) / 2);
            return new SheetGeometry(columns, rows, width, height, marginX, marginY, gap, gap);
        }

        /// <summary>Celda de arranque entre 1 y las celdas de una hoja.</summary>
        public static int ClampStart(int start, int cellsPerSheet)
            => Math.Clamp(start, 1, Math.Max(1, cellsPerSheet));

        /// <summary>Hojas que ocupan <paramref name="labels"/> etiquetas arrancando en la celda dada.</summary>
        public static int SheetCount(int labels, int startCell, int cellsPerSheet)
        {
            if (labels <= 0)
                return 0;
            var cells = Math.Max(1, cellsPerSheet);
            var offset = ClampStart(startCell, cells) - 1;
            return (offset + labels + cells - 1) / cells;
        }

        /// <summary>
        /// Qué celdas de la hoja <paramref name="sheetIndex"/> llevan etiqueta: la primera (desde 0) y
        /// cuántas.
        /// </summary>
        public static (int First, int Take) FilledCells(int sheetIndex, int labels, int startCell, int cellsPerSheet)
        {
            var cells = Math.Max(1, cellsPerSheet);
            var offset = ClampStart(startCell, cells) - 1;
            var sheetStart = sheetIndex * cells;
            var first = Math.Max(offset, sheetStart);
            var end = Math.Min(offset + Math.Max(0, labels), sheetStart + cells);
            return end <= first ? (0, 0) : (first - sheetStart, end - first);
        }

        /// <summary>
        /// Lugar de cada etiqueta, en orden, de izquierda a derecha y de arriba abajo; las celdas
        /// antes de <paramref name="startCell"/> de la primera hoja quedan vacías.
        /// </summary>
        public static IEnumerable<SheetSlot> Place(int total, int startCell, SheetGeometry sheet)
        {
            var cells = Math.Max(1, sheet.CellsPerSheet);
            var columns = Math.Max(1, sheet.Columns);
            var offset = ClampStart(startCell, cells) - 1;
            for (int i = 0; i < total; i++)
            {
                var global = offset + i;
                var cell = global % cells;
                yield return new SheetSlot(global / cells, cell % columns, cell / columns);
            }
        }
    }
}
