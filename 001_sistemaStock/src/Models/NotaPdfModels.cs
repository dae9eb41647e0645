/*
 * Records that carry the data for a note PDF: a snapshot holding context, an item list and
 * metadata, plus a reference to an earlier voucher whose optional fields default to null when not
 * given.
 */
using System;
using System.Collections.Generic;

namespace sistemaStock.Models
{
    /// <summary>
    /// Snapshot inmutable de la nota.
    /// </summary>
    public sealed record NotaPdfSnapshot(
        string Version,
        DateTime CreatedUtc,
        NotaPdfSnapshotContext Context,
        IReadOnlyList<NotaPdfSnapshotItem> Items,
        NotaPdfMetadata Metadata)
    {
        /// <summary>
        /// Fixes Version at "1.0" and stamps CreatedUtc with the UTC time of the call, so two calls
        /// with the same inputs give snapshots that differ in CreatedUtc and so are not equal.
        /// </summary>
        public static NotaPdfSnapshot Create(NotaPdfSnapshotContext context, IReadOnlyList<NotaPdfSnapshotItem> items, NotaPdfMetadata metadata)
            => new(Version: "1.0", CreatedUtc: DateTime.UtcNow, Context: context, Items: items, Metadata: metadata);
    }

    /// <summary>
    /// Referencia a comprobante AFIP para Nota de Crédito/Débito.
    /// </summary>
    public sealed record NotaPdfComprobanteReferencia(
        int TipoCbte,
        string TipoDescripcion,
        int PuntoVenta,
        long Numero,
        DateTime? Fecha = null,
        long? Cuit = null,
        string RazonSocial = null,
        int? TipoDocReceptor = null,
        long? DocNroReceptor = null);
}
