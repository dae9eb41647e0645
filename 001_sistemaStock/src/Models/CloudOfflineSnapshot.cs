/*
 * Offline continuity state as an immutable record with init properties, so a changed state means
 * building a new instance rather than editing the one the interface holds.
 */
using System;

namespace sistemaStock.Models
{
    /// <summary>
    /// Estado de la continuidad offline que se publica a la interfaz.
    /// </summary>
    public sealed record CloudOfflineSnapshot
    {
        /// <summary>
        /// Shared default: disabled, Online mode, zero counts, empty texts and null dates.
        /// </summary>
        public static CloudOfflineSnapshot Empty { get; } = new();

        public bool Enabled { get; init; }
        public CloudOfflineMode Mode { get; init; } = CloudOfflineMode.Online;
        public bool MirrorReady { get; init; }
        public bool MirrorStale { get; init; }
        public bool IsSynchronizing { get; init; }
        public int HistoryDays { get; init; }
        /// <summary>
        /// Text fields default to empty rather than null, so the interface can show them without
        /// null checks.
        /// </summary>
        public string WriterPolicy { get; init; } = string.Empty;
        public int PendingCommands { get; init; }
        public int BlockedCommands { get; init; }
        public int PendingAfip { get; init; }
        public int FailedAfip { get; init; }
        public int ProcessingAfip { get; init; }
        public DateTime? PendingAfipOldestUtc { get; init; }
        public string StatusMessage { get; init; } = string.Empty;
        public string LastError { get; init; } = string.Empty;
        public DateTime? LastSyncUtc { get; init; }
        public DateTime? LastMirrorSeedUtc { get; init; }
    }
}
