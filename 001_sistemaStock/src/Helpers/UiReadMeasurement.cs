namespace sistemaStock.Helpers;

/// <summary>
/// Separates time waiting for a read slot from actual read execution.
/// </summary>
internal sealed class UiReadMeasurement
{
    /// <summary>
    /// Outcome stays "NOT_STARTED" until the scheduler calls Complete.
    /// </summary>
    internal UiReadMeasurement(string operationId)
    {
        OperationId = operationId;
    }

    internal string OperationId { get; }
    internal double QueueMs { get; private set; }
    internal double ReadMs { get; private set; }
    internal string Outcome { get; private set; } = "NOT_STARTED";

    /// <summary>
    /// Called once from the scheduler's finally block, including on error or cancellation.
    /// </summary>
    internal void Complete(double queueMs, double readMs, string outcome)
    {
        QueueMs = queueMs;
        ReadMs = readMs;
        Outcome = outcome;
    }
}
