/*
 * Loads scale-label barcode profiles once, lazily, from Assets/scale_label_barcode_profiles.json
 * under the application base directory, and serves them by id or as the first enabled one. Every
 * public lookup calls EnsureLoaded first. The loaded flag is set before the attempt, so a missing
 * file, bad JSON or null profile list leaves the list empty for the life of the instance. Profiles
 * without an id are dropped, ids and names are trimmed, and a missing rule list becomes empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Services
{
    public sealed class ScaleLabelBarcodeProfileService
    {
        private readonly List<ScaleLabelBarcodeProfile> _profiles = new();
        /// <summary>
        /// Set before reading, so a failed load is never retried.
        /// </summary>
        private bool _loaded;

        public IReadOnlyList<ScaleLabelBarcodeProfile> GetProfiles()
        {
            EnsureLoaded();
            // Returns the internal list itself, exposed only as read-only.
            return _profiles;
        }

        public ScaleLabelBarcodeProfile? FindById(string? id)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                return null;
            }

            EnsureLoaded();
            // The lookup is case-insensitive and trims the given id; stored ids were trimmed at
            // load.
            return _profiles.FirstOrDefault(p => string.Equals(p.Id, id.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        public ScaleLabelBarcodeProfile? GetFirstEnabledProfile()
        {
            EnsureLoaded();
            // "First" follows the order in the JSON file.
            return _profiles.FirstOrDefault(p => p.Enabled);
        }

        private void EnsureLoaded()
        {
            if (_loaded)
            {
                return;
            }

            _loaded = true;

            try
            {
                var path = Path.Combine(AppContext.BaseDirectory, "Assets", "scale_label_barcode_profiles.json");
                if (!File.Exists(path))
                {
                    AppLog.Advertencia("Perifericos", "PerfilesEtiquetaBalanza", "No se encontró el archivo de perfiles de etiquetas de balanza.", resultado: "NO_DISPONIBLE");
                    return;
                }

                var json = File.ReadAllText(path);
                var doc = JsonSerializer.Deserialize<ScaleLabelBarcodeProfilesDocument>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

                if (doc?.Profiles == null)
                {
                    return;
                }

                foreach (var profile in doc.Profiles)
                {
                    if (profile == null || string.IsNullOrWhiteSpace(profile.Id))
                    {
                        continue;
                    }

                    profile.Id = profile.Id.Trim();
                    profile.Name = (profile.Name ?? string.Empty).Trim();
                    // Guarantees a non-null Rules list, so the parser can enumerate it without
                    // checks.
                    profile.Rules ??= new List<ScaleLabelBarcodeRule>();
                    _profiles.Add(profile);
                }
            }
            catch (Exception ex)
            {
                // I/O and JSON errors are logged and swallowed, and the list keeps whatever it
                // held at that point.
                AppLog.Error("Perifericos", "PerfilesEtiquetaBalanza", "No se pudieron cargar los perfiles de etiquetas de balanza.", ex, resultado: "FALLA");
            }
        }
    }
}
