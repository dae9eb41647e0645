/*
 * Loads scale presets once, lazily, from Assets/scale_presets.json, which is read as a JSON array,
 * and serves them as a list or by id. A missing file or any error leaves the list empty without
 * logging, and because the flag is set first, the load is not retried.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using sistemaStock.Models;

namespace sistemaStock.Services
{
    public sealed class ScalePresetService
    {
        private readonly List<ScalePreset> _presets = new();
        private bool _loaded;

        public IReadOnlyList<ScalePreset> GetPresets()
        {
            EnsureLoaded();
            return _presets;
        }

        public ScalePreset? FindById(string? id)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                return null;
            }

            EnsureLoaded();
            // The id is compared case-insensitively but is not trimmed here, so " x " does not
            // match "x".
            return _presets.Find(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));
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
                var path = Path.Combine(AppContext.BaseDirectory, "Assets", "scale_presets.json");
                if (!File.Exists(path))
                {
                    return;
                }

                var json = File.ReadAllText(path);
                var items = JsonSerializer.Deserialize<List<ScalePreset>>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

                if (items != null)
                {
                    // Entries are added exactly as deserialized, with no filtering or trimming.
                    _presets.AddRange(items);
                }
            }
            catch (Exception)
            {
                // silent fallback, the list stays empty
            }
        }
    }
}
