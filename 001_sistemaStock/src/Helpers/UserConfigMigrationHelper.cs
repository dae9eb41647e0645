/*
 * Finds and merges settings from an earlier per-user configuration into the current one. The
 * yes/no checks use the recorded previous version, whether a config was copied, and a marker file
 * beside the current config. Earlier configs are filtered by version, checked for being an
 * untouched default, scored by which settings they fill and then ranked against each other. The
 * merge copies the winner's non-default values only into current settings that are missing or
 * still default. Once written, the marker stops further migration unless the current config is
 * still missing or a placeholder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace sistemaStock.Helpers
{
    internal static class UserConfigMigrationHelper
    {
        /// <summary>
        /// Marker file name, always resolved in the same directory as the current config file
        /// through MigrationMarkerPath.
        /// </summary>
        internal const string MigrationMarkerFileName = "prirato-config-migrated.txt";

        /// <summary>
        /// All three conditions must hold; for example a blank lastVersion returns false whatever
        /// the other two flags are.
        /// </summary>
        internal static bool ShouldUpgradeFromPreviousConfig(
            string lastVersion,
            bool copiedConfig,
            bool currentMissingOrPlaceholder)
        {
            return !string.IsNullOrWhiteSpace(lastVersion)
                && !copiedConfig
                && currentMissingOrPlaceholder;
        }

        internal static string MigrationMarkerPath(string currentConfigPath)
        {
            // A path with no directory part gives an empty directory, so the result is the bare
            // marker file name.
            return Path.Combine(
                Path.GetDirectoryName(currentConfigPath) ?? string.Empty,
                MigrationMarkerFileName);
        }

        internal static bool HasMigrationMarker(string currentConfigPath)
        {
            return File.Exists(MigrationMarkerPath(currentConfigPath));
        }

        internal static bool ShouldMigrateFromPreviousConfigs(
            bool markerExists,
            bool currentMissingOrPlaceholder)
        {
            // A marker blocks migration only while the current config is usable, so a missing or
            // placeholder config is still recovered even after an earlier migration.
            return !markerExists || currentMissingOrPlaceholder;
        }

        internal static bool TryWriteMigrationMarker(string currentConfigPath, string version)
        {
            try
            {
                string markerPath = MigrationMarkerPath(currentConfigPath);
                // Creates the folder first so the write does not fail when the config directory
                // does not exist yet.
                Directory.CreateDirectory(Path.GetDirectoryName(markerPath)!);
                File.WriteAllText(markerPath, $"Configuración migrada para la versión {version}.");
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the trimmed name plus its space-to-underscore and underscore-to-space variants,
        /// with duplicates removed case-insensitively; "Mi Empresa" gives "Mi Empresa" and
        /// "Mi_Empresa". Null or whitespace input gives an empty list.
        /// </summary>
        public static IReadOnlyList<string> GetPackagedCompanyDirectoryNames(string companyDirName)
        {
            var directoryNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            static void Add(string candidate, HashSet<string> collection)
            {
                if (string.IsNullOrWhiteSpace(candidate)) return;
                collection.Add(candidate.Trim());
            }

            Add(companyDirName, directoryNames);
            if (!string.IsNullOrWhiteSpace(companyDirName))
            {
                Add(companyDirName.Replace(' ', '_'), directoryNames);
                Add(companyDirName.Replace('_', ' '), directoryNames);
            }

            return directoryNames.ToArray();
        }

        public static bool ShouldIncludeCandidateVersion(
            Version candidateVersion,
            Version currentVersion,
            bool allowCurrentVersion)
        {
            // Older versions are kept, equal ones only when allowCurrentVersion is set, and newer
            // ones are never kept; 1.2 against 1.3 gives a comparison below zero and is included.
            int comparison = candidateVersion.CompareTo(currentVersion);
            return comparison < 0 || (allowCurrentVersion && comparison == 0);
        }

        /// <summary>
        /// A null or empty dictionary returns false, so a config that cannot be read is not treated
        /// as an untouched default.
        /// </summary>
        public static bool IsLikelyFreshDefaultConfig(IReadOnlyDictionary<string, string> settings)
        {
            if (settings == null || settings.Count == 0)
                return false;

            bool missingBusinessName = IsMissingOrDefault(settings, "BusinessName", "Nombre de mi negocio");
            bool missingBusinessAddress = IsMissingOrDefault(settings, "BusinessAddress", "Dirección de mi negocio");
            int meaningfulSignals = 0;

            if (!missingBusinessName)
                meaningfulSignals++;
            if (!missingBusinessAddress)
                meaningfulSignals++;

            if (HasValue(settings, "LicenseKey"))
                meaningfulSignals++;
            if (HasValue(settings, "DbPassword") || HasValue(settings, "LocalDbPassword"))
                meaningfulSignals++;
            if (HasValue(settings, "CloudAlias") || HasValue(settings, "CloudApiKey") || HasValue(settings, "CloudSignApiKey"))
                meaningfulSignals++;
            if (HasValue(settings, "PrinterName"))
                meaningfulSignals++;
            if (HasValue(settings, "LastExecutedVersion"))
                meaningfulSignals++;

            // Fresh means no signal fired: name and address are missing or default, and every
            // other checked key is absent or blank.
            return meaningfulSignals == 0 && missingBusinessName && missingBusinessAddress;
        }

        /// <summary>
        /// The business name outweighs everything else; for example name, license key and printer
        /// give 100 + 40 + 15 = 155. A null or empty dictionary scores 0.
        /// </summary>
        public static int GetCandidateCompletenessScore(IReadOnlyDictionary<string, string> settings)
        {
            if (settings == null || settings.Count == 0)
                return 0;

            int score = 0;

            if (!IsMissingOrDefault(settings, "BusinessName", "Nombre de mi negocio"))
                score += 100;
            if (!IsMissingOrDefault(settings, "BusinessAddress", "Dirección de mi negocio"))
                score += 20;
            if (HasValue(settings, "LicenseKey"))
                score += 40;
            if (HasValue(settings, "DbPassword") || HasValue(settings, "LocalDbPassword"))
                score += 30;
            if (HasValue(settings, "CloudAlias") || HasValue(settings, "CloudApiKey") || HasValue(settings, "CloudSignApiKey"))
                score += 30;
            if (HasValue(settings, "PrinterName"))
                score += 15;
            if (HasValue(settings, "LastExecutedVersion"))
                score += 10;
            if (HasValue(settings, "AutoBackupFolder"))
                score += 5;

            return score;
        }

        public static bool IsBetterCandidate(
            Version candidateVersion,
            bool candidateIsFreshDefault,
            int candidateScore,
            Version? bestVersion,
            bool bestIsFreshDefault,
            int bestScore)
        {
            // A non-fresh candidate beats a fresh one whatever its version, so real data is
            // preferred over a newer default.
            if (candidateIsFreshDefault != bestIsFreshDefault)
                return !candidateIsFreshDefault;

            // The first candidate seen becomes the best when there is none yet.
            if (bestVersion is null)
                return true;

            int versionComparison = candidateVersion.CompareTo(bestVersion);
            if (versionComparison != 0)
                return versionComparison > 0;

            // Equal versions are decided by score, and a tie keeps the existing best because the
            // comparison is strict.
            return candidateScore > bestScore;
        }

        public static Dictionary<string, string> MergeMissingOrDefaultSettings(
            IReadOnlyDictionary<string, string> currentSettings,
            IReadOnlyDictionary<string, string> candidateSettings,
            IReadOnlyDictionary<string, string> defaultSettings,
            out List<string> mergedKeys)
        {
            // Starts from a copy of the current settings with case-insensitive keys, so keys that
            // are not merged keep their current values.
            var merged = new Dictionary<string, string>(currentSettings, StringComparer.OrdinalIgnoreCase);
            mergedKeys = new List<string>();

            foreach (var candidate in candidateSettings)
            {
                string key = candidate.Key;
                string candidateValue = candidate.Value;

                defaultSettings.TryGetValue(key, out string? defaultValue);
                // A candidate value that is missing or equal to its default has nothing worth
                // copying.
                if (IsValueMissingOrDefault(candidateValue, defaultValue))
                {
                    continue;
                }

                currentSettings.TryGetValue(key, out string? currentValue);
                // A current value that is already set to something other than the default is never
                // overwritten.
                if (!IsValueMissingOrDefault(currentValue, defaultValue))
                {
                    continue;
                }

                // Stores the trimmed value and records the key in mergedKeys; for example a
                // default BusinessName replaced by the candidate's real name appears there.
                merged[key] = candidateValue?.Trim()!;
                mergedKeys.Add(key);
            }

            return merged;
        }

        public static bool IsValueMissingOrDefault(string? value, string? defaultValue)
        {
            return BusinessDataDefaults.IsMissingOrDefault(value, defaultValue);
        }

        private static bool HasValue(IReadOnlyDictionary<string, string> settings, string key)
        {
            // An absent key and a blank or whitespace value both count as no value.
            return settings.TryGetValue(key, out string? value) && !string.IsNullOrWhiteSpace(value);
        }

        private static bool IsMissingOrDefault(IReadOnlyDictionary<string, string> settings, string key, string defaultValue)
        {
            // An absent key passes null as the value to the default check.
            settings.TryGetValue(key, out string? value);
            return BusinessDataDefaults.IsMissingOrDefault(value, defaultValue);
        }
    }
}
