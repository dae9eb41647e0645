/*
 * View models that turn a notification section state into display-ready data. From copies each
 * source item into an item view and flags it as new when its key is in the optional set. It then
 * builds the section view: blank texts become null, the total count is formatted with the
 * invariant culture, and high priority is set only for the Alta level. The view-all label is
 * dropped when its target kind is None.
 */
using System.Collections.Generic;
using System.Globalization;
using sistemaStock.Services.Notifications;

namespace sistemaStock.Models;

public sealed class NotificacionSeccionVista
{
    public string Id { get; init; } = string.Empty;

    public string Title { get; init; } = string.Empty;

    public string CountText { get; init; } = "0";

    public string? Summary { get; init; }

    public bool IsHighPriority { get; init; }

    public IReadOnlyList<NotificacionItemVista> Items { get; init; } =
        new List<NotificacionItemVista>();

    public string? MoreText { get; init; }

    public NotificationTarget ViewAllTarget { get; init; } = NotificationTarget.None;

    public string? FailureMessage { get; init; }

    public string? ViewAllLabel { get; init; }

    /// <summary>
    /// Accessible name for the view-all link: the title alone when there is no label, otherwise the
    /// label and the title, e.g. "See all: Stock".
    /// </summary>
    public string ViewAllAutomationName => string.IsNullOrWhiteSpace(ViewAllLabel)
        ? Title
        : ViewAllLabel + ": " + Title;

    /// <summary>
    /// When newKeys is null, no item is marked as new.
    /// </summary>
    public static NotificacionSeccionVista From(
        NotificationSectionState state,
        ISet<string>? newKeys = null)
    {
        var section = state.Section;
        var items = new List<NotificacionItemVista>(section.Items.Count);
        foreach (var item in section.Items)
        {
            items.Add(new NotificacionItemVista
            {
                Key = item.Key,
                Title = item.Title,
                Detail = string.IsNullOrWhiteSpace(item.Detail) ? null : item.Detail,
                Trailing = string.IsNullOrWhiteSpace(item.Trailing) ? null : item.Trailing,
                IsNew = newKeys is not null && newKeys.Contains(item.Key),
                Target = item.Target
            });
        }

        // FailureMessage comes from the state, not from the section, and MoreText is passed
        // through without turning blanks into null.
        return new NotificacionSeccionVista
        {
            Id = section.Id,
            Title = section.Title,
            Summary = string.IsNullOrWhiteSpace(section.Summary) ? null : section.Summary,
            CountText = section.TotalCount.ToString(CultureInfo.InvariantCulture),
            IsHighPriority = section.Priority == NotificationPriority.Alta,
            Items = items,
            MoreText = section.MoreText,
            FailureMessage = state.FailureMessage,
            ViewAllLabel = string.IsNullOrWhiteSpace(section.ViewAllLabel) ||
                section.ViewAllTarget.Kind == NotificationTargetKind.None
                ? null
                : section.ViewAllLabel,
            ViewAllTarget = section.ViewAllTarget
        };
    }
}

public sealed class NotificacionItemVista
{
    public string Key { get; init; } = string.Empty;

    public string Title { get; init; } = string.Empty;

    public string? Detail { get; init; }

    public string? Trailing { get; init; }

    public bool IsNew { get; init; }

    public NotificationTarget Target { get; init; } = NotificationTarget.None;
}
