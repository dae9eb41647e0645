/*
 * Reports that SQLite stayed busy during a startup stage, keeping the stage, a code and the number
 * of attempts made.
 */
using System;

namespace sistemaStock.Helpers;

internal sealed class SqliteStartupBusyException : InvalidOperationException
{
    public SqliteStartupBusyException(string stage, string code, int attempts, Exception inner)
        : base($"SQLite ocupada en la etapa {stage} del inicio tras {attempts} intento(s).", inner)
    {
        Stage = stage;
        Code = code;
        Attempts = attempts;
    }

    public string Stage { get; }

    public string Code { get; }

    public int Attempts { get; }
}
