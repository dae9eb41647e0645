/*
 * Signals that a username already exists; the rejected name stays in Username for callers.
 */
using System;

namespace sistemaStock.Helpers;

public sealed class DuplicateUsernameException : InvalidOperationException
{
    public DuplicateUsernameException(string username) : base($"El nombre de usuario '{username}' ya existe.")
    {
        Username = username;
    }

    public string Username { get; }
}
