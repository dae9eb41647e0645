namespace sistemaStock.Models
{
    /// <summary>Datos leídos de un código de etiqueta de balanza.</summary>
    public sealed class ScaleLabelParseResult
    {
        public string Kind { get; set; } = string.Empty;
        public string Mode { get; set; } = string.Empty;
        public string? Plu { get; set; }
        /// <summary>Importe de la etiqueta, ya con sus decimales.</summary>
        public decimal? Amount { get; set; }
        /// <summary>Peso o cantidad de la etiqueta, ya con sus decimales.</summary>
        public decimal? Quantity { get; set; }
        /// <summary>Dígitos del valor tal como venían.</summary>
        public string? RawValue { get; set; }
        public int? ItemsCount { get; set; }
        /// <summary>El código sin su dígito de control.</summary>
        public string RawPayload { get; set; } = string.Empty;
        public bool ChecksumValid { get; set; }
        public string? MatchedRuleId { get; set; }
    }
}
