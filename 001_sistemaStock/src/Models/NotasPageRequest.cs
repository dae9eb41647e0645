/*
 * Immutable filter, paging and sort criteria for a notes query. A null filter is left unset, and
 * the defaults ask for page 1 of 50 rows sorted by Fecha, descending.
 */
using System;
using System.Collections.Generic;

namespace sistemaStock.Models;

public sealed record NotasPageRequest
{
    public DateTime? Desde { get; init; }

    public DateTime? Hasta { get; init; }

    public AfipNotaTipo? Tipo { get; init; }

    public IReadOnlyCollection<string>? Estados { get; init; }

    public string? Texto { get; init; }

    public long? VentaId { get; init; }

    public int PageNumber { get; init; } = 1;

    public int PageSize { get; init; } = 50;

    public long? SnapshotId { get; init; }

    public string SortKey { get; init; } = "Fecha";

    public bool Descending { get; init; } = true;
}
