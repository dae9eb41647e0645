namespace sistemaStock.Services;

/// <summary>Resultado de un programa que corrió la instalación (mysqld, vc_redist).</summary>
internal sealed record MySqlProcessOutcome(int ExitCode, bool TimedOut, string Output);
