using System.Threading;
using System.Threading.Tasks;

namespace sistemaStock.Services;

/// <summary>
/// Ejecuta en modo solo lectura los planes de consulta que arma la IA.
/// </summary>
public interface IAiSqlExecutor
{
    Task<AiSqlExecutionResult> ExecutePlanAsync(AiSqlQueryPlan plan, CancellationToken cancellationToken = default);

    string DescribeAllowedSchema();
}
