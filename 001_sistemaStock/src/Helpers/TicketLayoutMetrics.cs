namespace sistemaStock.Helpers;

/// <summary>
/// Fixed measures of the thermal ticket layout, in millimetres.
/// </summary>
internal static class TicketLayoutMetrics
{
    /// <summary>Width of the right-hand column that holds each line's amount.</summary>
    public const float DetailValueColumnWidthMm = 22f;

    /// <summary>Gap kept between the amount and the right edge of the roll.</summary>
    public const float DetailValueRightGapMm = 1f;
}
