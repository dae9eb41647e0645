/*
 * Converts sets of seen notification keys to and from a JSON string array and persists them per
 * section through read and write delegates supplied by the caller. Parsing and serializing both
 * drop blank keys and compare keys ordinally. The store swallows read, parse and write failures,
 * so it returns an empty set or does nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace sistemaStock.Services.Notifications
{
    public static class NotificationSeenKeysJson
    {
        public static HashSet<string> Parse(string? json)
        {
            try
            {
                // Null, empty or blank input is read as an empty array, and a JSON null literal
                // also yields an empty list.
                var keys = JsonSerializer.Deserialize<List<string>>(string.IsNullOrWhiteSpace(json) ? "[]" : json!) ?? new();
                return new HashSet<string>(keys.Where(key => !string.IsNullOrWhiteSpace(key)), StringComparer.Ordinal);
            }
            catch
            {
                // Malformed JSON or a non-string array gives an empty set instead of an exception.
                return new HashSet<string>(StringComparer.Ordinal);
            }
        }

        /// <summary>
        /// The output is deduplicated and sorted ordinally, so equal sets always serialize to
        /// identical text.
        /// </summary>
        public static string Serialize(IEnumerable<string>? keys)
            => JsonSerializer.Serialize((keys ?? Enumerable.Empty<string>())
                .Where(key => !string.IsNullOrWhiteSpace(key))
                .Distinct(StringComparer.Ordinal)
                .OrderBy(key => key, StringComparer.Ordinal));
    }

    public sealed class JsonNotificationSeenStore : INotificationSeenStore
    {
        private readonly Func<string, string?> _read;
        private readonly Action<string, string?> _write;

        public JsonNotificationSeenStore(Func<string, string?> read, Action<string, string?> write)
        {
            _read = read ?? throw new ArgumentNullException(nameof(read));
            _write = write ?? throw new ArgumentNullException(nameof(write));
        }

        public IReadOnlyCollection<string> Load(string sectionId)
        {
            try { return NotificationSeenKeysJson.Parse(_read(sectionId)); }
            catch { return new HashSet<string>(StringComparer.Ordinal); }
        }

        public void Save(string sectionId, IReadOnlyCollection<string> keys)
        {
            try { _write(sectionId, NotificationSeenKeysJson.Serialize(keys)); }
            catch (Exception) { }
        }
    }
}
