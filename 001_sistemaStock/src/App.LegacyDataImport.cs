/*
 * Carries data from earlier installs into the current one and supplies the key for the local
 * database. CopyNewestLegacyFile picks, per file name, the newest copy among candidate folders and
 * copies it only over a missing, empty or older destination; ImportLegacyDatabaseArtifacts chooses
 * those folders. EnsureDatabaseKey caches in _dbKey what RecoverKeyOrReset returns: the key, a
 * recovery exception when existing data can't be opened, or a new key with an empty encrypted
 * database when no data exists. User settings move forward by scanning sibling version folders for
 * user.config, read through ReadUserSettingsFromConfig, then copying or merging, and a similar
 * scan restores a lost cloud branch.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using sistemaStock.Controls;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Xml.Linq;

namespace sistemaStock;

public partial class App : Application
{
    /// <summary>
    /// Picks the best copy of fileName among the candidate folders: the newest by LastWriteTimeUtc,
    /// with a tie broken by the larger size, so of two copies written at the same instant with 4096
    /// and 8192 bytes the 8192-byte one wins. A full tie keeps the folder met first. Every failure,
    /// while probing a folder or while copying, is swallowed, so the caller cannot tell a copy from
    /// a skip.
    /// </summary>
    private static void CopyNewestLegacyFile(IEnumerable<string> candidateDirs, string fileName, string destinationPath)
    {
        // bestUtc and bestSize only matter once bestFile is set; the null check on bestFile makes
        // the first file found win whatever their starting values are.
        string bestFile = null;
        DateTime bestUtc = DateTime.MinValue;
        long bestSize = -1;

        foreach (var dir in candidateDirs)
        {
            // An unreadable folder or file is skipped by the empty catch so the remaining
            // candidates are still examined.
            try
            {
                var candidate = Path.Combine(dir, fileName);
                if (!File.Exists(candidate))
                    continue;

                var fi = new FileInfo(candidate);
                var lastUtc = fi.LastWriteTimeUtc;
                var size = fi.Length;

                if (bestFile == null || lastUtc > bestUtc || (lastUtc == bestUtc && size > bestSize))
                {
                    bestFile = candidate;
                    bestUtc = lastUtc;
                    bestSize = size;
                }
            }
            catch (Exception)
            {
                // ignored
            }
        }

        if (bestFile == null)
            return;

        try
        {
            // Both paths are made absolute and compared ignoring case so a candidate that already
            // is the destination is never copied onto itself.
            var sourceFull = Path.GetFullPath(bestFile);
            var destinationFull = Path.GetFullPath(destinationPath);
            if (string.Equals(sourceFull, destinationFull, StringComparison.OrdinalIgnoreCase))
                return;

            Directory.CreateDirectory(Path.GetDirectoryName(destinationFull));
            // An existing destination is replaced only when it is empty or older than the chosen
            // source; one written later, or at the same instant, is kept, so repeated starts do
            // not overwrite data written since the last import. If the destination's details can't
            // be read, copying is chosen.
            var shouldCopy = !File.Exists(destinationFull);
            if (!shouldCopy)
            {
                try
                {
                    var dstInfo = new FileInfo(destinationFull);
                    if (dstInfo.Length == 0 || dstInfo.LastWriteTimeUtc < bestUtc)
                        shouldCopy = true;
                }
                catch
                {
                    shouldCopy = true;
                }
            }

            if (shouldCopy)
                File.Copy(sourceFull, destinationFull, true);
        }
        catch (Exception)
        {
            // ignored
        }
    }

    /// <summary>
    /// Fills dbDirectory with database files and a key from other install locations, doing nothing
    /// when no other candidate folder exists. When database.sicodb already sits in dbDirectory only
    /// dbkey.dat may be brought over, and only if keyPath is absent; otherwise the plain and
    /// encrypted database, its -wal and -shm companions and the key are each copied. Any exception
    /// is swallowed, so a failed import leaves startup to go on with whatever files are present.
    /// </summary>
    private static void ImportLegacyDatabaseArtifacts(string dbDirectory, string decryptedPath, string encryptedPath, string keyPath)
    {
        try
        {
            var targetFull = Path.GetFullPath(dbDirectory);
            var targetSicodbPath = Path.Combine(dbDirectory, "database.sicodb");
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var candidates = new List<string>();
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Adds a folder to candidates only if it exists, is not the target directory itself
            // and was not added before; visited compares full paths ignoring case, so the three
            // spellings below that differ only by case add at most one folder.
            void AddCandidates(string path)
            {
                if (string.IsNullOrWhiteSpace(path))
                    return;
                try
                {
                    var full = Path.GetFullPath(path);
                    if (!Directory.Exists(full))
                        return;
                    if (string.Equals(full, targetFull, StringComparison.OrdinalIgnoreCase))
                        return;
                    if (!visited.Add(full))
                        return;
                    candidates.Add(full);
                }
                catch
                {
                    // ignored
                }
            }

            // candidates keeps insertion order, and both later selection steps keep the earlier
            // folder when nothing else separates two candidates, so this order decides ties.
            AddCandidates(AppContext.BaseDirectory);
            AddCandidates(Path.Combine(localAppData, "prirato"));
            AddCandidates(Path.Combine(localAppData, "Prirato"));
            AddCandidates(Path.Combine(localAppData, "PRIRATO"));

            // Every direct subfolder of this folder becomes a candidate; a failure while listing
            // them only drops these subfolders and keeps the folders already added.
            var jalrafenDir = Path.Combine(localAppData, "JalraFen");
            if (Directory.Exists(jalrafenDir))
            {
                try
                {
                    foreach (var dir in Directory.GetDirectories(jalrafenDir))
                        AddCandidates(dir);
                }
                catch (Exception)
                {
                    // ignored
                }
            }

            // With no candidate there is nothing to copy from, so nothing is touched, not even a
            // missing key.
            if (candidates.Count == 0)
                return;

            // Si ya hay una base real .sicodb, no importar artefactos legacy.
            // Solo conservar una clave legacy si todavia no existe la clave actual.
            if (File.Exists(targetSicodbPath))
            {
                if (!File.Exists(keyPath))
                    CopyNewestLegacyFile(candidates, "dbkey.dat", keyPath);
                return;
            }

            // Legacy puro: database.db/.db.enc/dbkey.
            // All files come from the single folder holding the newest database, so they match.
            var legacyDbNames = new[] { "database.db", "database.db.enc" };
            // Ranks each folder holding database.db or database.db.enc by the later write time of
            // whichever of the two it has; a folder whose database.db was written after another
            // folder's database.db.enc wins even if that other folder also holds an older
            // database.db. OrderByDescending is stable, so equal times keep the earlier candidate.
            var sourceDir = candidates
                .Where(dir => legacyDbNames.Any(name => File.Exists(Path.Combine(dir, name))))
                .OrderByDescending(dir => legacyDbNames
                    .Select(name => Path.Combine(dir, name))
                    .Where(File.Exists)
                    .Max(File.GetLastWriteTimeUtc))
                .FirstOrDefault();
            // When no candidate holds either database file, sourceDirs falls back to all
            // candidates, so the -wal, -shm and key files are then each chosen independently from
            // whichever folder has the newest copy.
            var sourceDirs = sourceDir != null ? new List<string> { sourceDir } : candidates;
            CopyNewestLegacyFile(sourceDirs, "database.db", decryptedPath);
            CopyNewestLegacyFile(sourceDirs, "database.db.enc", encryptedPath);
            // The -wal and -shm copies are placed beside decryptedPath with the suffixes SQLite
            // appends to a database name, so a copied write-ahead log sits next to the copied
            // database.
            CopyNewestLegacyFile(sourceDirs, "database.db-wal", decryptedPath + "-wal");
            CopyNewestLegacyFile(sourceDirs, "database.db-shm", decryptedPath + "-shm");
            CopyNewestLegacyFile(sourceDirs, "dbkey.dat", keyPath);
        }
        catch (Exception)
        {
            // ignored
        }
    }

    /// <summary>
    /// Encrypts the SQLite file at sqlitePath into encryptedPath with key, returning false without
    /// writing when a path is blank, the source is missing, or TryCheckpointWal fails and
    /// HasPendingWalChanges still reports unsaved changes. A failed checkpoint with no pending
    /// changes does not stop it. Exceptions from the encryption step are not caught and reach the
    /// caller, and the WAL artifacts are deleted only after that step returns.
    /// </summary>
    private bool TryEncryptSqliteDatabase(string sqlitePath, string encryptedPath, byte[] key, bool allowSkipOnWalFailure = true)
    {
        if (string.IsNullOrWhiteSpace(sqlitePath) || string.IsNullOrWhiteSpace(encryptedPath))
            return false;
        if (!File.Exists(sqlitePath))
            return false;

        // Intentar dejar toda la data pendiente en el .db antes de cifrar.
        if (!TryCheckpointWal(sqlitePath, 3))
        {
            if (HasPendingWalChanges(sqlitePath))
                return false;
        }

        // Pooled connections are cleared before encrypting because an idle pooled connection can
        // keep the database file open; WaitForFileReady is then given the file before it is read.
        SQLiteConnection.ClearAllPools();
        WaitForFileReady(sqlitePath, 30000);
        DatabaseEncryption.EncryptFileSafe(sqlitePath, encryptedPath, key);
        DeleteWalArtifacts(sqlitePath);
        return true;
    }


    /// <summary>
    /// Returns the key for the local database or stops with an exception when existing data can't
    /// be opened with it. Existing data means database.sicodb in the folder of encryptedPath, the
    /// encrypted file or the decrypted file; with any of them present, a missing or unusable key is
    /// never replaced. Only when none exists is a key failure handled by setting the key file
    /// aside, getting a new key and writing a fresh empty encrypted database.
    /// </summary>
    private static byte[] RecoverKeyOrReset(string keyPath, string encryptedPath, string decryptedPath)
    {
        string sicodbPath = Path.Combine(Path.GetDirectoryName(encryptedPath) ?? string.Empty, "database.sicodb");
        bool hasExistingEncryptedDb = File.Exists(sicodbPath) || File.Exists(encryptedPath) || File.Exists(decryptedPath);
        // A missing key with existing data throws: with a .sicodb file it raises
        // SqliteRecoveryRequiredException with the key-mismatch message, otherwise the exception
        // returned by PreserveLegacyEvidenceAndFail with the "clave_faltante" tag is thrown here.
        if (!File.Exists(keyPath) && hasExistingEncryptedDb)
        {
            var ex = new CryptographicException("No se encontró dbkey.dat para una base local existente.");
            if (File.Exists(sicodbPath))
                throw new SqliteRecoveryRequiredException(SqliteCorruptionHelper.BuildKeyMismatchError(), sicodbPath, SqliteDatabaseRole.MainLocal, null, false);
            throw PreserveLegacyEvidenceAndFail(ex, "clave_faltante", encryptedPath, decryptedPath);
        }

        try
        {
            AppLog.Info("CifradoDB", "RecoverKeyOrReset", "Intentando cargar/crear clave de base.", "OK", null, null, null, null, new Dictionary<string, string>
            {
                ["KeyFile"] = Path.GetFileName(keyPath),
                ["EncryptedFile"] = Path.GetFileName(encryptedPath)
            });
            // Only a CryptographicException from GetOrCreateKey is handled below; any other
            // exception type passes straight to the caller.
            return DatabaseEncryption.GetOrCreateKey(keyPath);
        }
        catch (CryptographicException ex)
        {
            var keyDirectory = Path.GetDirectoryName(keyPath) ?? string.Empty;
            // All four conditions are needed to report data protected on another PC or Windows
            // profile: existing data, the IsDpapiInvalidData check on the exception, unreadable
            // cloud secrets in the key folder, and a .sicodb file. The last argument true sets
            // this exception apart from the key-mismatch ones, which pass false.
            if (hasExistingEncryptedDb &&
                LocalDataPortability.IsDpapiInvalidData(ex) &&
                LocalDataPortability.HasUnreadableCloudSecrets(keyDirectory) &&
                File.Exists(sicodbPath))
            {
                AppLog.Advertencia("DatosLocales", "DiagnosticoPortabilidad", "Los datos locales tienen el patrón de una copia creada en otra PC o perfil de Windows.", "REQUIERE_REVISION", null, null, null, null, new Dictionary<string, string>
                {
                    ["Clave"] = "No legible en este equipo",
                    ["Secretos"] = "No legibles en este equipo",
                    ["Base"] = "Preservada"
                });
                throw new SqliteRecoveryRequiredException(
                    "Los datos locales fueron protegidos en otra PC o perfil de Windows y no pueden abrirse en este equipo.",
                    sicodbPath,
                    SqliteDatabaseRole.MainLocal,
                    ex,
                    true);
            }

            AppLog.Error("CifradoDB", "RecoverKeyOrReset", "Fallo criptográfico al abrir clave de base. Se inicia recuperación.", ex, "FALLA", null, null, null, null, new Dictionary<string, string>
            {
                ["KeyFile"] = Path.GetFileName(keyPath),
                ["EncryptedFile"] = Path.GetFileName(encryptedPath)
            });
            // As with a missing key, existing data is kept and reported instead of reset; with
            // .sicodb present it becomes a recovery request carrying ex, otherwise the
            // preserved-evidence path tagged "clave_invalida".
            if (hasExistingEncryptedDb)
            {
                if (File.Exists(sicodbPath))
                    throw new SqliteRecoveryRequiredException(SqliteCorruptionHelper.BuildKeyMismatchError(), sicodbPath, SqliteDatabaseRole.MainLocal, ex, false);
                else
                    throw PreserveLegacyEvidenceAndFail(ex, "clave_invalida", encryptedPath, decryptedPath);
            }

            // From here no database file existed when the method started, so replacing the key
            // loses no stored data; the user is still told a new database will be generated.
            ErrorReportHelper.ShowError(ex, "La clave de cifrado no pudo usarse. Se generará una nueva base de datos.", "Error de clave", true);

            try
            {
                // The unusable key file is renamed with a .corrupt suffix, replacing any earlier
                // .corrupt file, so the later GetOrCreateKey call does not meet the same file; if
                // the rename fails it is ignored, and a second CryptographicException from that
                // call is not caught and reaches the caller.
                if (File.Exists(keyPath))
                {
                    var corruptKeyPath = keyPath + ".corrupt";
                    File.Move(keyPath, corruptKeyPath, true);
                    AppLog.Advertencia("CifradoDB", "RecoverKeyOrReset", "Se renombró dbkey.dat corrupto.", "OK", null, null, null, null, new Dictionary<string, string>
                    {
                        ["CorruptKeyFile"] = Path.GetFileName(corruptKeyPath)
                    });
                }
            }
            catch
            {
                // ignored
            }

            try
            {
                if (File.Exists(encryptedPath))
                {
                    var corruptDbPath = encryptedPath + ".corrupt";
                    File.Move(encryptedPath, corruptDbPath, true);
                    AppLog.Advertencia("CifradoDB", "RecoverKeyOrReset", "Se renombró database.db.enc corrupto.", "OK", null, null, null, null, new Dictionary<string, string>
                    {
                        ["CorruptDbFile"] = Path.GetFileName(corruptDbPath)
                    });
                }
            }
            catch
            {
                // ignored
            }

            var newKey = DatabaseEncryption.GetOrCreateKey(keyPath);
            try
            {
                if (File.Exists(decryptedPath))
                    File.Delete(decryptedPath);
            }
            catch
            {
                // ignored
            }

            try
            {
                // A new empty SQLite file is created and encrypted with the new key so the
                // encrypted file matches it; if this fails the error is only logged and newKey is
                // still returned.
                SQLiteConnection.CreateFile(decryptedPath);
                DatabaseEncryption.EncryptFileSafe(decryptedPath, encryptedPath, newKey);
                AppLog.Info("CifradoDB", "RecoverKeyOrReset", "Recuperación finalizada con base nueva.", "OK", null, null, null, null, new Dictionary<string, string>
                {
                    ["DecryptedFile"] = Path.GetFileName(decryptedPath),
                    ["EncryptedFile"] = Path.GetFileName(encryptedPath)
                });
            }
            catch (Exception createEx)
            {
                AppLog.Error("CifradoDB", "RecoverKeyOrReset", "Falló la creación de base nueva tras regenerar clave.", createEx, "FALLA");
            }

            return newKey;
        }
    }

    /// <summary>
    /// Returns the cached key, calling RecoverKeyOrReset only while _dbKey is null; the three path
    /// fields must be set first or InvalidOperationException is thrown. If RecoverKeyOrReset
    /// throws, _dbKey stays null and the next call tries again.
    /// </summary>
    private byte[] EnsureDatabaseKey()
    {
        if (_keyPath == null || _encryptedDbPath == null || _decryptedDbPath == null)
            throw new InvalidOperationException("Las rutas de la base de datos no fueron inicializadas antes de solicitar la clave de cifrado.");
        if (_dbKey == null)
            _dbKey = RecoverKeyOrReset(_keyPath, _encryptedDbPath, _decryptedDbPath);
        return _dbKey;
    }

    /// <summary>
    /// Finds the most trustworthy user.config left by another version and uses it for currentPath,
    /// returning true only after a copy or a merge. Folders come from the layout of currentPath:
    /// its parent is a version folder, the grandparent (companyDir) is the per-URL app folder, the
    /// great-grandparent (baseSecureToolsDir) holds all such folders. A missing, placeholder or
    /// fresh-default current file is replaced; otherwise missing or default values are filled from
    /// a candidate that is not itself fresh defaults. Errors are logged as warnings and give false.
    /// </summary>
    private bool CopyLatestUserConfigIfMissing(string currentPath, string currentVersionString)
    {
        // currentSettings stays empty for a missing or placeholder file, and only a real file is
        // judged as fresh defaults, so a placeholder always takes the copy path once a candidate
        // is found.
        var currentConfigIsMissingOrPlaceholder = UserSettingsSaveHelper.IsMissingOrPlaceholderUserConfig(currentPath);
        var currentSettings = currentConfigIsMissingOrPlaceholder
            ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            : ReadUserSettingsFromConfig(currentPath);
        var currentLooksFreshDefault = !currentConfigIsMissingOrPlaceholder &&
                                       UserConfigMigrationHelper.IsLikelyFreshDefaultConfig(currentSettings);
        var defaultSettings = GetDefaultUserSettingValues();

        try
        {
            var companyDir = Directory.GetParent(currentPath)?.Parent;
            var baseSecureToolsDir = companyDir?.Parent;
            if (companyDir == null || baseSecureToolsDir == null)
                return false;

            var companyDirName = Path.GetFileName(baseSecureToolsDir.FullName);
            var appFolderDirName = Path.GetFileName(companyDir.FullName);
            // Only the text before the first underscore of the app folder name is kept; for a
            // folder named "app_Url_abc" the prefix is "app" and the pattern becomes "app_Url_*",
            // matching sibling folders for any URL suffix.
            var appFolderPrefix = appFolderDirName.Split(new[] { '_' }, StringSplitOptions.None)[0];
            var pattern = appFolderPrefix + "_Url_*";
            string bestConfig = null;
            Version bestVersion = null;
            // bestScore starts at int.MinValue and bestIsFreshDefault at true, but the bestConfig
            // == null check makes the first usable candidate win whatever these hold.
            int bestScore = int.MinValue;
            bool bestIsFreshDefault = true;
            // Version.Parse throws on a malformed version string; that lands in the catch below
            // and the method returns false.
            var currentVersion = Version.Parse(currentVersionString);

            // Walks root, then folders matching pattern, then version-named folders holding
            // user.config, skipping names that aren't versions, versions
            // ShouldIncludeCandidateVersion rejects, and missing or placeholder files. Each
            // survivor is compared with the best so far through IsBetterCandidate, using its
            // version, fresh-default look and completeness score.
            void ScanRoot(string root, bool allowCurrentVersion)
            {
                if (!Directory.Exists(root))
                    return;

                foreach (var urlDir in Directory.GetDirectories(root, pattern))
                {
                    foreach (var versionDir in Directory.GetDirectories(urlDir))
                    {
                        if (!Version.TryParse(Path.GetFileName(versionDir), out var version))
                            continue;
                        if (!UserConfigMigrationHelper.ShouldIncludeCandidateVersion(version, currentVersion, allowCurrentVersion))
                            continue;

                        var candidateConfig = Path.Combine(versionDir, "user.config");
                        if (!File.Exists(candidateConfig))
                            continue;
                        if (UserSettingsSaveHelper.IsMissingOrPlaceholderUserConfig(candidateConfig))
                            continue;

                        var candidateSettings = ReadUserSettingsFromConfig(candidateConfig);
                        var candidateLooksFreshDefault = UserConfigMigrationHelper.IsLikelyFreshDefaultConfig(candidateSettings);
                        var candidateCompletenessScore = UserConfigMigrationHelper.GetCandidateCompletenessScore(candidateSettings);
                        var isBetter = bestConfig == null || UserConfigMigrationHelper.IsBetterCandidate(
                            version,
                            candidateLooksFreshDefault,
                            candidateCompletenessScore,
                            bestVersion,
                            bestIsFreshDefault,
                            bestScore);

                        if (isBetter)
                        {
                            bestVersion = version;
                            bestConfig = candidateConfig;
                            bestScore = candidateCompletenessScore;
                            bestIsFreshDefault = candidateLooksFreshDefault;
                        }
                    }
                }
            }

            // allowCurrentVersion is false only for the current install root; the best-so-far
            // state carries across all roots, so a candidate from a later root replaces an earlier
            // one only if IsBetterCandidate prefers it.
            ScanRoot(baseSecureToolsDir.FullName, false);

            foreach (var root in EnumeratePackagedUserConfigRoots(companyDirName))
                ScanRoot(root, true);

            // Compatibilidad con instalaciones previas sin Package/FullTrust.
            var localConfigRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "sistemaStock");
            // The local-data root is skipped when it is the current root, so the same folders are
            // not scanned a second time with a different allowCurrentVersion value.
            if (!string.Equals(baseSecureToolsDir.FullName, localConfigRoot, StringComparison.OrdinalIgnoreCase))
                ScanRoot(localConfigRoot, true);

            if (bestConfig != null)
            {
                if (currentConfigIsMissingOrPlaceholder || currentLooksFreshDefault)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(currentPath));
                    File.Copy(bestConfig, currentPath, true);
                    AppLog.Info("Configuracion", "MigrarUserConfig", "Se migró user.config desde la configuración previa más confiable encontrada.", "OK", null, null, null, null, new Dictionary<string, string>
                    {
                        ["Mode"] = "COPY",
                        ["SourceConfig"] = bestConfig,
                        ["TargetConfig"] = currentPath,
                        ["SourceVersion"] = bestVersion?.ToString(),
                        ["SourceCompletenessScore"] = bestScore.ToString(CultureInfo.InvariantCulture),
                        ["SourceLooksFreshDefault"] = bestIsFreshDefault ? "SI" : "NO",
                        ["TargetWasMissingOrPlaceholder"] = currentConfigIsMissingOrPlaceholder ? "SI" : "NO",
                        ["TargetLookedFreshDefault"] = currentLooksFreshDefault ? "SI" : "NO"
                    });
                    return true;
                }

                // A merge needs a candidate that isn't fresh defaults, so default values from one
                // fresh install are never spread into another; when TryMergeUserConfigWithSource
                // finds nothing to fill, the method falls through and returns false.
                if (!bestIsFreshDefault && TryMergeUserConfigWithSource(currentPath, currentSettings, bestConfig, defaultSettings, out var mergedKeys))
                {
                    // Only the first 30 merged names go into the log entry, while
                    // MergedSettingsCount holds the full count.
                    AppLog.Info("Configuracion", "MigrarUserConfig", "Se completó user.config con valores faltantes/default desde una configuración previa confiable.", "OK", null, null, null, null, new Dictionary<string, string>
                    {
                        ["Mode"] = "MERGE",
                        ["SourceConfig"] = bestConfig,
                        ["TargetConfig"] = currentPath,
                        ["SourceVersion"] = bestVersion?.ToString(),
                        ["SourceCompletenessScore"] = bestScore.ToString(CultureInfo.InvariantCulture),
                        ["MergedSettingsCount"] = mergedKeys.Count.ToString(CultureInfo.InvariantCulture),
                        ["MergedSettings"] = string.Join(",", mergedKeys.Take(30)),
                        ["TargetWasMissingOrPlaceholder"] = currentConfigIsMissingOrPlaceholder ? "SI" : "NO",
                        ["TargetLookedFreshDefault"] = currentLooksFreshDefault ? "SI" : "NO"
                    });
                    return true;
                }
            }
        }
        catch (Exception ex)
        {
            AppLog.Advertencia("Configuracion", "MigrarUserConfig", "No se pudo buscar una configuración previa para migrar.", "FALLA", null, null, null, null, new Dictionary<string, string>
            {
                ["TargetConfig"] = currentPath,
                ["Error"] = ex.Message
            });
        }

        return false;
    }

    /// <summary>
    /// Returns one setting's value, or null when the name is absent or the file can't be read; the
    /// whole file is parsed on each call, so several reads are cheaper through
    /// ReadUserSettingsFromConfig.
    /// </summary>
    private static string ReadUserSettingFromConfig(string configPath, string settingName)
    {
        return ReadUserSettingsFromConfig(configPath).TryGetValue(settingName, out var value) ? value : null;
    }

    /// <summary>
    /// Collects name/value pairs from the first element whose local name is sistemaStock.Settings,
    /// matching element names ignoring namespace and case, and keys the result ignoring case. A
    /// file that fails to load gives an empty dictionary, a failure midway keeps the pairs read so
    /// far, and no exception escapes.
    /// </summary>
    private static IReadOnlyDictionary<string, string> ReadUserSettingsFromConfig(string configPath)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            var doc = XDocument.Load(configPath, LoadOptions.PreserveWhitespace);
            var settingsElement = doc
                .Descendants()
                .FirstOrDefault(element => string.Equals(element.Name.LocalName, "sistemaStock.Settings", StringComparison.OrdinalIgnoreCase));

            if (settingsElement == null)
                return values;

            foreach (var setting in settingsElement.Elements().Where(element => string.Equals(element.Name.LocalName, "setting", StringComparison.OrdinalIgnoreCase)))
            {
                // Settings with a blank name are dropped; when a name repeats, the later setting
                // overwrites the earlier one.
                var name = setting.Attribute("name")?.Value?.Trim();
                if (string.IsNullOrWhiteSpace(name))
                    continue;

                var valueElement = setting.Elements().FirstOrDefault(element => string.Equals(element.Name.LocalName, "value", StringComparison.OrdinalIgnoreCase));
                // Values are HTML-decoded after XML parsing and then trimmed, so element text that
                // XML parsing yields as "a &amp; b " is returned as "a & b".
                values[name] = System.Net.WebUtility.HtmlDecode(valueElement?.Value)?.Trim();
            }
        }
        catch
        {
            // ignored
        }

        return values;
    }

    /// <summary>
    /// Builds a map from every property of Settings.Default to its default value as trimmed text,
    /// keyed ignoring case; it is handed to the merge as the reference for default values.
    /// </summary>
    private static IReadOnlyDictionary<string, string> GetDefaultUserSettingValues()
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (SettingsProperty property in Settings.Default.Properties)
            values[property.Name] = property.DefaultValue?.ToString()?.Trim();
        return values;
    }

    /// <summary>
    /// Writes into currentPath the values MergeMissingOrDefaultSettings picks from sourceConfig,
    /// returning true once the file is saved. Only setting elements already present in the current
    /// file are updated; a merged name with no matching element is not added. Any failure returns
    /// false with mergedKeys emptied.
    /// </summary>
    private static bool TryMergeUserConfigWithSource(
        string currentPath,
        IReadOnlyDictionary<string, string> currentSettings,
        string sourceConfig,
        IReadOnlyDictionary<string, string> defaultSettings,
        out List<string> mergedKeys)
    {
        mergedKeys = new List<string>();
        try
        {
            var sourceSettings = ReadUserSettingsFromConfig(sourceConfig);
            var mergedValues = UserConfigMigrationHelper.MergeMissingOrDefaultSettings(
                currentSettings,
                sourceSettings,
                defaultSettings,
                out mergedKeys);

            // With no key to fill, the current file is left unread and untouched.
            if (mergedKeys.Count == 0)
                return false;

            var doc = XDocument.Load(currentPath, LoadOptions.PreserveWhitespace);
            var settingsElement = doc
                .Descendants()
                .FirstOrDefault(element => string.Equals(element.Name.LocalName, "sistemaStock.Settings", StringComparison.OrdinalIgnoreCase));

            if (settingsElement == null)
                return false;

            foreach (var setting in settingsElement.Elements().Where(element => string.Equals(element.Name.LocalName, "setting", StringComparison.OrdinalIgnoreCase)))
            {
                var name = setting.Attribute("name")?.Value?.Trim();
                if (string.IsNullOrWhiteSpace(name))
                    continue;
                if (!mergedKeys.Contains(name, StringComparer.OrdinalIgnoreCase))
                    continue;

                var valueElement = setting.Elements().FirstOrDefault(element => string.Equals(element.Name.LocalName, "value", StringComparison.OrdinalIgnoreCase));
                if (valueElement == null)
                {
                    // A setting without a value element gets one in the setting's own default
                    // namespace, so it is created in the same namespace as the setting.
                    valueElement = new XElement(setting.GetDefaultNamespace() + "value");
                    setting.Add(valueElement);
                }

                // A merged name with no entry in mergedValues, or with a null value, is written as
                // an empty string.
                valueElement.Value = mergedValues.TryGetValue(name, out var value)
                    ? value ?? string.Empty
                    : string.Empty;
            }

            // DisableFormatting saves without reindenting, keeping the whitespace preserved at
            // load.
            doc.Save(currentPath, SaveOptions.DisableFormatting);
            return true;
        }
        catch
        {
            mergedKeys = new List<string>();
            return false;
        }
    }

    /// <summary>
    /// In cloud mode ("Nube"), restores the branch choice when it looks unset, from the
    /// highest-version earlier user.config that is also in cloud mode, has a branch id above 1 and,
    /// when both aliases are set, the same CloudAlias. The result goes to Settings.Default and
    /// CloudSecretsConfig; this method does not save Settings.Default. Errors are logged and give
    /// false.
    /// </summary>
    private static bool TryRecoverCloudBranchFromPreviousUserConfigs(string currentPath, string currentVersionString)
    {
        try
        {
            if (!string.Equals(Settings.Default.AppMode, "Nube", StringComparison.OrdinalIgnoreCase))
                return false;

            var currentBranchId = Settings.Default.CloudBranchId;
            var currentBranchName = Settings.Default.CloudBranchName ?? string.Empty;
            // Only an id above 1 together with a non-blank name counts as already chosen; id 4
            // with a blank name, or id 1 with any name, is still recovered.
            if (currentBranchId > 1 && !string.IsNullOrWhiteSpace(currentBranchName))
                return false;

            var companyDir = Directory.GetParent(currentPath)?.Parent;
            var baseSecureToolsDir = companyDir?.Parent;
            if (companyDir == null || baseSecureToolsDir == null)
                return false;

            var currentAlias = Settings.Default.CloudAlias ?? string.Empty;
            var appFolderDirName = Path.GetFileName(companyDir.FullName);
            var appFolderPrefix = appFolderDirName.Split(new[] { '_' }, StringSplitOptions.None)[0];
            var pattern = appFolderPrefix + "_Url_*";
            var currentVersion = Version.Parse(currentVersionString);

            string bestConfig = null;
            Version bestVersion = null;
            int bestBranchId = 0;
            string bestBranchName = null;
            string bestCatalogMode = null;

            // Unlike the user.config scan, candidates are ranked by version alone and placeholder
            // files are not skipped beforehand, only filtered by the mode, alias and id checks; an
            // equal version found later does not replace the earlier one.
            void ScanDirectories(string root, bool allowCurrentVersion)
            {
                if (!Directory.Exists(root))
                    return;

                foreach (var urlDir in Directory.GetDirectories(root, pattern))
                {
                    foreach (var versionDir in Directory.GetDirectories(urlDir))
                    {
                        if (!Version.TryParse(Path.GetFileName(versionDir), out var version))
                            continue;
                        if (!UserConfigMigrationHelper.ShouldIncludeCandidateVersion(version, currentVersion, allowCurrentVersion))
                            continue;

                        var candidateConfig = Path.Combine(versionDir, "user.config");
                        if (!File.Exists(candidateConfig))
                            continue;

                        var values = ReadUserSettingsFromConfig(candidateConfig);
                        if (!string.Equals(values.TryGetValue("AppMode", out var appMode) ? appMode : null, "Nube", StringComparison.OrdinalIgnoreCase))
                            continue;

                        var configAlias = values.TryGetValue("CloudAlias", out var alias) ? alias : null;
                        // The alias filter applies only when both aliases are non-blank; a config
                        // without an alias, or a blank current alias, lets the candidate through.
                        if (!string.IsNullOrWhiteSpace(currentAlias) &&
                            !string.IsNullOrWhiteSpace(configAlias) &&
                            !string.Equals(configAlias, currentAlias, StringComparison.OrdinalIgnoreCase))
                            continue;

                        // A missing or non-numeric CloudBranchId, parsed with invariant culture,
                        // skips the candidate, as does an id of 1 or less.
                        if (!int.TryParse(values.TryGetValue("CloudBranchId", out var branchIdText) ? branchIdText : null, NumberStyles.Integer, CultureInfo.InvariantCulture, out var branchId))
                            continue;
                        if (branchId <= 1)
                            continue;

                        if (bestVersion == null || version > bestVersion)
                        {
                            bestVersion = version;
                            bestConfig = candidateConfig;
                            bestBranchId = branchId;
                            // Name and catalog mode come from the same winning file as the id, so
                            // the restored values belong together.
                            bestBranchName = values.TryGetValue("CloudBranchName", out var branchName) ? branchName : null;
                            bestCatalogMode = values.TryGetValue("CloudCatalogMode", out var catalogMode) ? catalogMode : null;
                        }
                    }
                }
            }

            // The roots and their allowCurrentVersion values match those scanned by
            // CopyLatestUserConfigIfMissing.
            var companyDirName = Path.GetFileName(baseSecureToolsDir.FullName);
            ScanDirectories(baseSecureToolsDir.FullName, false);
            foreach (var packageRoot in EnumeratePackagedUserConfigRoots(companyDirName))
                ScanDirectories(packageRoot, true);

            var localConfigRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "sistemaStock");
            if (!string.Equals(baseSecureToolsDir.FullName, localConfigRoot, StringComparison.OrdinalIgnoreCase))
                ScanDirectories(localConfigRoot, true);

            // bestBranchId stays 0 when no candidate qualified, so nothing is changed.
            if (bestBranchId <= 1)
                return false;

            // Only "shared", in any letter case, stays shared; any other value, including a
            // missing one, becomes "separate".
            var restoredCatalogMode = string.Equals(bestCatalogMode, "shared", StringComparison.OrdinalIgnoreCase)
                ? "shared"
                : "separate";
            // A blank name is replaced by a generated one, so a recovered id of 7 without a name
            // becomes "Sucursal 7".
            var restoredBranchName = string.IsNullOrWhiteSpace(bestBranchName)
                ? $"Sucursal {bestBranchId}"
                : bestBranchName.Trim();

            Settings.Default.CloudBranchId = bestBranchId;
            Settings.Default.CloudBranchName = restoredBranchName;
            Settings.Default.CloudCatalogMode = restoredCatalogMode;
            CloudSecretsConfig.SetCloudBranchPreference(bestBranchId, restoredBranchName, restoredCatalogMode);
            AppLog.Advertencia("Configuracion", "RecoverCloudBranchFromPreviousConfig", "Se recupero la sucursal cloud desde una configuracion de version anterior.", "OK", null, null, null, null, new Dictionary<string, string>
            {
                ["SourceConfig"] = bestConfig,
                ["PreviousBranchId"] = currentBranchId.ToString(CultureInfo.InvariantCulture),
                ["PreviousBranchName"] = currentBranchName,
                ["RecoveredBranchId"] = bestBranchId.ToString(CultureInfo.InvariantCulture),
                ["RecoveredBranchName"] = restoredBranchName,
                ["CatalogMode"] = restoredCatalogMode
            });
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Advertencia("Configuracion", "RecoverCloudBranchFromPreviousConfig", "No se pudo recuperar la sucursal cloud desde configuraciones previas.", "FALLA", null, null, null, null, new Dictionary<string, string>
            {
                ["Error"] = ex.Message
            });
            return false;
        }
    }

    /// <summary>
    /// Yields paths of the form Packages\PRIRATO_*\LocalCache\Local\&lt;company name&gt;. Each
    /// package folder may be yielded once for each company-name variant.
    /// </summary>
    private static IEnumerable<string> EnumeratePackagedUserConfigRoots(string companyDirName)
    {
        // The method is an iterator, so these checks and the directory listing run only as the
        // caller enumerates, not at the call; a blank name or missing Packages folder yields
        // nothing.
        if (string.IsNullOrWhiteSpace(companyDirName))
            yield break;

        var packagesDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Packages");
        if (!Directory.Exists(packagesDir))
            yield break;

        // Names come from GetPackagedCompanyDirectoryNames, the package folders are listed anew
        // for each name, and only combinations whose LocalCache\Local\<name> folder exists are
        // yielded.
        foreach (var companyCandidate in UserConfigMigrationHelper.GetPackagedCompanyDirectoryNames(companyDirName))
        {
            foreach (var packageDir in Directory.EnumerateDirectories(packagesDir, "PRIRATO_*"))
            {
                var packagedRoot = Path.Combine(packageDir, "LocalCache", "Local", companyCandidate);
                if (Directory.Exists(packagedRoot))
                    yield return packagedRoot;
            }
        }
    }
}
