/*
 * Immutable record holding one notification row's key, texts and navigation target.
 */
namespace sistemaStock.Services.Notifications
{
    public sealed record NotificationItem(
        string Key,
        string Title,
        string? Detail,
        string? Trailing,
        NotificationTarget Target);
}
