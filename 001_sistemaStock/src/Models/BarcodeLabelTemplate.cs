using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;

namespace sistemaStock.Models
{
    /// <summary>
    /// Un bloque de la etiqueta de indumentaria, colgante o precio grande.
    /// El orden de la lista es el orden de impresión vertical.
    /// </summary>
    public sealed class BarcodeLabelBlock
    {
        /// <summary>
        /// Parameterless constructor for serializers and object initializers. Bold stays false
        /// here; it does not take DefaultBold.
        /// </summary>
        public BarcodeLabelBlock()
        {
        }

        /// <param name="bold">
        /// Si es null se toma el valor por defecto del bloque.
        /// </param>
        public BarcodeLabelBlock(BarcodeBlockKind kind, bool visible, double size,
            bool? bold = null, bool uppercase = false)
        {
            Kind = kind;
            Visible = visible;
            Size = size;
            // Bold falls back to the per-kind default only when null is passed. An explicit false
            // is kept.
            Bold = bold ?? BarcodeLabelLayouts.DefaultBold(kind);
            Uppercase = uppercase;
        }

        public BarcodeBlockKind Kind { get; set; }
        public bool Visible { get; set; } = true;
        public double Size { get; set; } = 12;
        public bool Bold { get; set; }
        /// <summary>Solo texto (BarcodeLabelLayouts.SupportsUppercase); nunca aplica a código de barras.</summary>
        public bool Uppercase { get; set; }
    }

    /// <summary>
    /// Formato de presentación de un bloque de texto: negrita y mayúsculas.
    /// </summary>
    public readonly record struct BarcodeBlockFormat(
        bool Bold,
        bool Uppercase);

    /// <summary>
    /// Label model names, defaults and the compact text format stored in preferences. Model
    /// comparisons are ordinal after NormalizeModelo has mapped the input to one of the four
    /// constants.
    /// </summary>
    public static class BarcodeLabelLayouts
    {
        public const string ModeloClasica = "Clasica";
        public const string ModeloIndumentaria = "Indumentaria";
        public const string ModeloPrecioGrande = "PrecioGrande";
        public const string ModeloColgante = "Colgante";

        /// <summary>
        /// Prefijo del segmento de formato al final del string serializado.
        /// Separado por '|' igual que cada bloque, con sus pares <c>Kind</c>=<c>bits{B,U}</c>
        /// separados por ','. Ausente en etiquetas que no modificaron el formato por defecto.
        /// </summary>
        public const string FormatSegmentPrefix = "Fmt:";

        /// <summary>
        /// Estilo del bloque de talle: "Recuadro" o "Simple".
        /// </summary>
        public const string TalleEstiloRecuadro = "Recuadro";
        public const string TalleEstiloSimple = "Simple";

        /// <summary>
        /// Colgante counts as an apparel label, so it gets the apparel default block list.
        /// </summary>
        public static bool EsIndumentaria(string? modelo)
        {
            var modeloNormalizado = NormalizeModelo(modelo);
            return string.Equals(modeloNormalizado, ModeloIndumentaria, StringComparison.Ordinal)
                || string.Equals(modeloNormalizado, ModeloColgante, StringComparison.Ordinal);
        }

        public static bool EsPrecioGrande(string? modelo) =>
            string.Equals(NormalizeModelo(modelo), ModeloPrecioGrande, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Matching is case-insensitive and trims spaces. Any unknown, null or empty value becomes
        /// Clasica, so the result is always one of the four constants.
        /// </summary>
        public static string NormalizeModelo(string? modelo)
        {
            var valor = modelo?.Trim();
            if (string.Equals(valor, ModeloColgante, StringComparison.OrdinalIgnoreCase))
                return ModeloColgante;
            if (string.Equals(valor, ModeloIndumentaria, StringComparison.OrdinalIgnoreCase))
                return ModeloIndumentaria;
            if (string.Equals(valor, ModeloPrecioGrande, StringComparison.OrdinalIgnoreCase))
                return ModeloPrecioGrande;
            return ModeloClasica;
        }

        /// <summary>
        /// Resuelve el modelo efectivo desde la preferencia guardada,
        /// complementando con el comportamiento histórico cuando el campo está vacío.
        /// </summary>
        /// <param name="stored">Valor guardado en preferencias (puede ser null o vacío).</param>
        /// <param name="isApparelMode">True si las categorías de ropa están activadas en el negocio.</param>
        /// <param name="variantsEnabled">True si el módulo de variantes está activo.</param>
        public static string ResolveModelo(string? stored, bool isApparelMode, bool variantsEnabled)
        {
            // With nothing stored, the model follows the business setting: apparel mode picks
            // Indumentaria.
            if (string.IsNullOrWhiteSpace(stored))
                return isApparelMode ? ModeloIndumentaria : ModeloClasica;

            // Colgante resolves to Indumentaria. Indumentaria drops back to Clasica when variants
            // are off. Unknown text has already become Clasica through NormalizeModelo.
            return NormalizeModelo(stored) switch
            {
                ModeloColgante => ModeloIndumentaria,
                ModeloIndumentaria => variantsEnabled ? ModeloIndumentaria : ModeloClasica,
                ModeloPrecioGrande => ModeloPrecioGrande,
                _ => ModeloClasica
            };
        }

        /// <summary>
        /// Indica si el campo guardado en preferencias tiene un valor que podemos usar directamente.
        /// </summary>
        public static bool IsExplicitModelo(string? stored) =>
            !string.IsNullOrWhiteSpace(stored);

        /// <summary>
        /// Normaliza el valor guardado de <see cref="BarcodeLabelTemplate.TalleEstilo"/>.
        /// </summary>
        public static string NormalizeTalleEstilo(string? estilo)
            => string.Equals(estilo?.Trim(), TalleEstiloSimple, StringComparison.OrdinalIgnoreCase)
                ? TalleEstiloSimple
                : TalleEstiloRecuadro;

        /// <summary>
        /// Negrita inicial de cada bloque cuando la etiqueta no trae formato guardado.
        /// </summary>
        public static bool DefaultBold(BarcodeBlockKind kind) =>
            kind is BarcodeBlockKind.Marca or BarcodeBlockKind.Talle or BarcodeBlockKind.Precio;

        /// <summary>
        /// Todos los bloques menos el código de barras aceptan mayúsculas sostenidas.
        /// </summary>
        public static bool SupportsUppercase(BarcodeBlockKind kind) =>
            kind != BarcodeBlockKind.CodigoBarras;

        public static string DisplayName(BarcodeBlockKind kind) => kind switch
        {
            BarcodeBlockKind.Marca => "Marca",
            BarcodeBlockKind.Articulo => "Artículo",
            BarcodeBlockKind.Color => "Color",
            BarcodeBlockKind.Talle => "Talle",
            BarcodeBlockKind.Precio => "Precio",
            BarcodeBlockKind.CodigoBarras => "Código de barras",
            BarcodeBlockKind.Impuestos => "Impuestos",
            BarcodeBlockKind.PrecioUnidad => "Precio por unidad",
            _ => kind.ToString()
        };

        /// <summary>
        /// Each Default* call returns a new list, so callers may modify the result freely. The list
        /// order is the print order.
        /// </summary>
        public static List<BarcodeLabelBlock> DefaultClasica() =>
            new List<BarcodeLabelBlock>
            {
                new(BarcodeBlockKind.Precio, true, 20),
                new(BarcodeBlockKind.CodigoBarras, true, 11),
                new(BarcodeBlockKind.Articulo, true, 12),
                new(BarcodeBlockKind.Impuestos, true, 9),
                new(BarcodeBlockKind.PrecioUnidad, true, 9)
            };

        /// <summary>
        /// Impuestos and PrecioUnidad are present but hidden by default on apparel labels.
        /// </summary>
        public static List<BarcodeLabelBlock> DefaultIndumentaria() =>
            new List<BarcodeLabelBlock>
            {
                new(BarcodeBlockKind.Marca, true, 14),
                new(BarcodeBlockKind.Articulo, true, 12),
                new(BarcodeBlockKind.Color, true, 12),
                new(BarcodeBlockKind.Talle, true, 24),
                new(BarcodeBlockKind.Precio, true, 20),
                new(BarcodeBlockKind.CodigoBarras, true, 11),
                new(BarcodeBlockKind.Impuestos, false, 9),
                new(BarcodeBlockKind.PrecioUnidad, false, 9)
            };

        /// <summary>
        /// Etiqueta de precio grande: el precio destacado y datos de acompañamiento
        /// ocultos por defecto.
        /// </summary>
        public static List<BarcodeLabelBlock> DefaultPrecioGrande() =>
            new List<BarcodeLabelBlock>
            {
                new(BarcodeBlockKind.Marca, false, 10),
                new(BarcodeBlockKind.Articulo, true, 12),
                new(BarcodeBlockKind.Color, false, 10),
                new(BarcodeBlockKind.Precio, true, 30),
                new(BarcodeBlockKind.Impuestos, true, 9),
                new(BarcodeBlockKind.CodigoBarras, true, 10),
                new(BarcodeBlockKind.PrecioUnidad, false, 9)
            };

        /// <summary>Defaults ordenados para el modelo indicado.</summary>
        public static List<BarcodeLabelBlock> DefaultFor(string? modelo) =>
            EsIndumentaria(modelo) ? DefaultIndumentaria()
            : EsPrecioGrande(modelo) ? DefaultPrecioGrande()
            : DefaultClasica();

        /// <summary>
        /// Parsea el string guardado en preferencias ("Precio:1:20|CodigoBarras:1:11|...").
        /// Tipos desconocidos o ausentes se completan con el default del modelo.
        /// </summary>
        public static List<BarcodeLabelBlock> Parse(string? serialized, string? modelo)
        {
            // Computed first so every early return still yields a complete layout for the model.
            var defaults = DefaultFor(modelo);
            if (string.IsNullOrWhiteSpace(serialized))
                return defaults;

            var parsed = new List<BarcodeLabelBlock>();
            var seen = new HashSet<BarcodeBlockKind>();
            // El formato se aplica después de completar los bloques, sin importar dónde aparezca el segmento.
            Dictionary<BarcodeBlockKind, BarcodeBlockFormat>? formatos = null;

            // Empty pieces from "||" or a trailing '|' are skipped. If several Fmt: segments
            // appear, the last one wins.
            foreach (var raw in serialized.Split('|', StringSplitOptions.RemoveEmptyEntries))
            {
                if (raw.StartsWith(FormatSegmentPrefix, StringComparison.Ordinal))
                {
                    formatos = ParseFormats(raw[FormatSegmentPrefix.Length..]);
                    continue;
                }

                // Each block must be exactly Kind:visible:size. Any other shape drops that entry
                // only, not the whole string.
                var pieces = raw.Split(':', StringSplitOptions.None);
                if (pieces.Length != 3) continue;
                // Enum.TryParse also accepts numeric text, so "3:1:12" is read as the kind whose
                // value is 3.
                if (!Enum.TryParse<BarcodeBlockKind>(pieces[0].Trim(), out var kind)) continue;
                // On a duplicate kind the first occurrence wins and later ones are ignored.
                if (seen.Contains(kind)) continue;
                // Any nonzero integer counts as visible, so "2" behaves like "1".
                if (!int.TryParse(pieces[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var visible)) continue;
                if (!double.TryParse(pieces[2].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var size))
                    continue;
                // Rejects NaN, infinity, zero, negative sizes and anything above 1024. For example
                // "Precio:1:0" is discarded and Precio then comes from the defaults.
                if (!double.IsFinite(size) || size <= 0 || size > 1024)
                    continue;

                // Parsed blocks start with the default bold for their kind. The Fmt segment may
                // override it further down.
                seen.Add(kind);
                parsed.Add(new BarcodeLabelBlock(kind, visible != 0, size));
            }

            // Kinds missing from the string are appended after the stored ones, in default order
            // and with default visibility and size.
            foreach (var fallback in defaults)
            {
                if (!seen.Add(fallback.Kind)) continue;
                parsed.Add(new BarcodeLabelBlock(fallback.Kind, fallback.Visible, fallback.Size));
            }

            // Formats apply only to kinds present in the segment. Other blocks keep their default
            // bold and no uppercase.
            if (formatos is not null)
            {
                foreach (var bloque in parsed)
                {
                    if (formatos.TryGetValue(bloque.Kind, out var formato))
                    {
                        bloque.Bold = formato.Bold;
                        bloque.Uppercase = formato.Uppercase;
                    }
                }
            }

            return parsed.Count > 0 ? parsed : defaults;
        }

        /// <summary>
        /// Lee <c>TipoBloque=bu</c> separados por ',' (<c>b</c>/<c>u</c> = negrita/mayúsculas,
        /// ambos 1 o 0). Pares mal formados o con <c>Kind</c> desconocido se omiten sin invalidar los demás.
        /// </summary>
        private static Dictionary<BarcodeBlockKind, BarcodeBlockFormat> ParseFormats(string texto)
        {
            var resultado = new Dictionary<BarcodeBlockKind, BarcodeBlockFormat>();
            foreach (var par in texto.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                var partes = par.Split('=', StringSplitOptions.None);
                // The value must be exactly two characters, bold then uppercase. For example
                // "Precio=10" means bold and not uppercase.
                if (partes.Length != 2 || partes[1].Length != 2) continue;
                var nombreClave = partes[0].Trim();
                // Round-tripping the name through ToString rejects numeric keys such as "3=10",
                // which Enum.TryParse would otherwise accept.
                if (!Enum.TryParse<BarcodeBlockKind>(nombreClave, out var kind)
                    || kind.ToString() != nombreClave)
                    continue;
                if (!partes[1].All(ch => ch is '0' or '1')) continue;

                // If a kind repeats, the last pair overwrites the earlier one.
                resultado[kind] = new BarcodeBlockFormat(
                    Bold: partes[1][0] == '1', Uppercase: partes[1][1] == '1');
            }
            return resultado;
        }

        /// <summary>
        /// El segmento de formato sale al final solo cuando al menos un bloque guardado se
        /// desvía del formato por defecto de su tipo —o sea, cuando hay algo que recordar—:
        /// una etiqueta que nunca tocó la negrita ni las mayúsculas sigue guardándose en el
        /// formato de siempre, sin un segmento nuevo que no aporta nada.
        /// </summary>
        public static string Serialize(IEnumerable<BarcodeLabelBlock> blocks)
        {
            // Materialised once because the sequence is enumerated twice below.
            var lista = blocks.ToList();
            // Size uses up to two decimals with invariant culture, so 12.345 is written as "12.35"
            // and 20.0 as "20". Parse reads it back with invariant culture as well.
            var principal = string.Join("|", lista.Select(b =>
                $"{b.Kind}:{(b.Visible ? 1 : 0)}:{b.Size.ToString("0.##", CultureInfo.InvariantCulture)}"));

            // A block is written only when its bold differs from the kind default, or when
            // uppercase is on. An unmodified Precio (bold by default) produces no entry.
            var modificados = lista
                .Where(b => b.Bold != DefaultBold(b.Kind) || b.Uppercase)
                .Select(b => $"{b.Kind}={(b.Bold ? 1 : 0)}{(b.Uppercase ? 1 : 0)}")
                .ToList();
            if (modificados.Count == 0) return principal;

            return $"{principal}|{FormatSegmentPrefix}" + string.Join(",", modificados);
        }
    }

    /// <summary>
    /// Estilo visual de la etiqueta de código de barras y el orden de sus bloques.
    /// </summary>
    public class BarcodeLabelTemplate
    {
        public FontFamily? FontFamily { get; set; }
        public Brush? Foreground { get; set; }
        public bool ShowName { get; set; }
        public bool ShowPrice { get; set; }
        public bool ShowTalle { get; set; }
        public bool ShowColor { get; set; }
        public bool ShowMarca { get; set; }

        /// <summary>
        /// The getter is true if either flag is set. The setter overwrites both, so setting false
        /// also hides a color shown alone.
        /// </summary>
        public bool ShowTalleColor
        {
            get => ShowTalle || ShowColor;
            set
            {
                ShowTalle = value;
                ShowColor = value;
            }
        }

        public string Modelo { get; set; } = BarcodeLabelLayouts.ModeloClasica;

        /// <summary>
        /// The default order matches DefaultClasica and the default Modelo, Clasica.
        /// </summary>
        public List<BarcodeBlockKind> OrdenBloques { get; set; } = new List<BarcodeBlockKind>
        {
            BarcodeBlockKind.Precio,
            BarcodeBlockKind.CodigoBarras,
            BarcodeBlockKind.Articulo,
            BarcodeBlockKind.Impuestos,
            BarcodeBlockKind.PrecioUnidad
        };

        public string TalleEstilo { get; set; } = BarcodeLabelLayouts.TalleEstiloRecuadro;
        public bool DigitosEspaciados { get; set; } = true;
        public Thickness Margin { get; set; } = new Thickness(0);
        public TextAlignment TextAlignment { get; set; } = TextAlignment.Center;
        public HorizontalAlignment ImageAlignment { get; set; } = HorizontalAlignment.Center;
        public double ImageWidth { get; set; } = 150;
        public double ImageHeight { get; set; } = 50;
        public double Spacing { get; set; } = 2;
        public double PriceFontSize { get; set; } = 20;
        public double CodeFontSize { get; set; } = 11;
        public double NameFontSize { get; set; } = 12;
        public double DetailsFontSize { get; set; } = 9;
        public double MarcaFontSize { get; set; } = 14;
        public double TalleFontSize { get; set; } = 24;
        public double ColorFontSize { get; set; } = 12;

        /// <summary>Formato guardado por bloque; los tipos ausentes usan el formato por defecto.</summary>
        public Dictionary<BarcodeBlockKind, BarcodeBlockFormat>? FormatoBloques { get; set; }

        /// <summary>
        /// With no stored format for the kind, it returns the kind's default bold and no uppercase.
        /// </summary>
        public BarcodeBlockFormat FormatOf(BarcodeBlockKind kind)
        {
            if (FormatoBloques == null || !FormatoBloques.TryGetValue(kind, out var formato))
                return new BarcodeBlockFormat(BarcodeLabelLayouts.DefaultBold(kind), false);
            return formato;
        }

        /// <summary>
        /// The barcode block is never upper-cased, even when its stored format says so.
        /// ToUpperInvariant keeps the result independent of the current culture.
        /// </summary>
        public string ApplyCase(BarcodeBlockKind kind, string text)
        {
            if (!BarcodeLabelLayouts.SupportsUppercase(kind) || !FormatOf(kind).Uppercase)
                return text;
            return text.ToUpperInvariant();
        }

        /// <summary>
        /// A file whose content is the JSON literal null yields a default template instead of null.
        /// </summary>
        public static BarcodeLabelTemplate LoadFromJson(string path) =>
            JsonSerializer.Deserialize<BarcodeLabelTemplate>(File.ReadAllText(path)) ?? new BarcodeLabelTemplate();

        public static BarcodeLabelTemplate LoadFromXaml(string path)
        {
            using var stream = File.OpenRead(path);
            // The cast throws if the XAML root is not a BarcodeLabelTemplate.
            return (BarcodeLabelTemplate)XamlReader.Load(stream);
        }
    }

    /// <summary>
    /// Perfil regional del negocio: país de las reglas fiscales de la aplicación y si el
    /// operador confirmó que usa AFIP (WSFEv1) para emitir comprobantes. Registro único
    /// (<see cref="SingletonId"/>).
    /// </summary>
    public class BusinessRegionalProfile
    {
        /// <summary>Id fijo del registro único de perfil.</summary>
        public const int SingletonId = 1;

        /// <summary>Id del registro único de perfil regional.</summary>
        public int Id { get; set; } = SingletonId;

        /// <summary>Código ISO-3166 alpha-2 del país del negocio: "AR" o "UY".</summary>
        public string? CountryCode { get; set; }

        /// <summary>True cuando el operador confirmó usar AFIP (WSFEv1) para facturar.</summary>
        public bool Confirmed { get; set; }

        /// <summary>True solo con país AR o UY confirmado.</summary>
        public bool IsConfigured => Confirmed && CountryCode is "AR" or "UY";
    }
}
