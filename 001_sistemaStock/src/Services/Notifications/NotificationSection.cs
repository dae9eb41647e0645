/*
 * Describes one notification section: its identity, priority, the items to show and the stable
 * keys of every entry. The total count can be larger than the number of shown items. The
 * constructor fills in missing items and keys, and clamps the total. Derived properties turn the
 * gap between total and shown items into a hidden count and a "more" caption.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace sistemaStock.Services.Notifications
{
    public sealed class NotificationSection
    {
        public NotificationSection(
            string sectionId,
            string title,
            NotificationPriority priority,
            IReadOnlyList<NotificationItem>? items = null,
            IReadOnlyList<string>? stableKeys = null,
            int? totalCount = null)
        {
            if (string.IsNullOrWhiteSpace(sectionId))
                throw new ArgumentException("La sección necesita un identificador.", nameof(sectionId));

            Id = sectionId;
            Title = title ?? string.Empty;
            Priority = priority;
            Items = items ?? Array.Empty<NotificationItem>();
            // When no keys are passed, the keys of the shown items are used.
            StableKeys = stableKeys ?? Items.Select(item => item.Key).ToList();
            // The total never falls below either list's length. For example, totalCount 2 with 5
            // keys gives 5, and null with 3 keys and 4 items gives 4.
            TotalCount = Math.Max(totalCount ?? StableKeys.Count, Math.Max(Items.Count, StableKeys.Count));
        }

        public string Id { get; }
        public string Title { get; }
        public NotificationPriority Priority { get; }
        public IReadOnlyList<NotificationItem> Items { get; }
        public IReadOnlyList<string> StableKeys { get; }
        public int TotalCount { get; }
        public string? Summary { get; init; }
        public int HiddenCount => Math.Max(0, TotalCount - Items.Count);
        /// <summary>
        /// The caption is null when nothing is hidden, and uses the singular wording for exactly
        /// one.
        /// </summary>
        public string? MoreText => HiddenCount switch
        {
            0 => null,
            1 => "Y 1 aviso más",
            _ => $"Y {HiddenCount} avisos más"
        };
        public string? ViewAllLabel { get; init; }
        public NotificationTarget ViewAllTarget { get; init; } = NotificationTarget.None;
    }
}
