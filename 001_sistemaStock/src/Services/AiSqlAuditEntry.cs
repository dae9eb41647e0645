using System;

namespace sistemaStock.Services
{
    /// <summary>Linha de auditoria SQL.</summary>
    public record AiSqlAuditEntry(
        DateTimeOffset Timestamp,
        bool Accepted,
        string NormalizedSql,
        string DeniedReason,
        int AppliedLimit,
        int RowCount);
}
