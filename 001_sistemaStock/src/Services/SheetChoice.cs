namespace sistemaStock.Services
{
    /// <summary>
    /// Grilla A4 elegida: un preset por su id o una grilla personalizada ("custom").
    /// </summary>
    internal sealed record SheetChoice(string PresetId, SheetSpec Spec)
    {
        public const string CustomId = "custom";

        public bool IsCustom => PresetId == CustomId;

        public static SheetChoice ForCustom(SheetSpec spec) => new(CustomId, spec);

        /// <summary>Un id que no es de ningún preset toma el primero de la lista.</summary>
        public static SheetChoice ForPreset(string id)
        {
            var preset = BarcodeSheetLayout.Presets.FirstOrDefault(p => p.Id == id) ?? BarcodeSheetLayout.Presets[0];
            return new SheetChoice(preset.Id, preset.Spec);
        }
    }
}
