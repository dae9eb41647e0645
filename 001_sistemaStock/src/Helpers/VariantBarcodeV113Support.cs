/*
 * Defines variant barcode issue kinds and a record holding a kind, item index, code and optional
 * other index, defaulting to -1.
 */
using System;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace sistemaStock.Helpers
{
    internal enum VariantBarcodeIssueKind
    {
        Missing,
        EmptyPresentValue,
        Present,
        Invalid,
        DuplicateInRequest
    }

    internal sealed record VariantBarcodeIssue(
        VariantBarcodeIssueKind Kind,
        int Index,
        string? Code,
        int OtherIndex = -1);
}
