/*
 * Nested helper types for GeminiService: an exception that carries only a message, and positional
 * records that bundle values into one immutable unit compared by value.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Collections.Concurrent;
using sistemaStock.Models;

namespace sistemaStock.Services
{
    public partial class GeminiService : IGeminiService
    {
        /// <summary>
        /// Sealed and internal, with only a message constructor, so it cannot be subclassed and
        /// carries no inner exception.
        /// </summary>
        internal sealed class GeminiTruncatedResponseException : Exception
        {
            public GeminiTruncatedResponseException(string message) : base(message)
            {
            }
        }

        /// <summary>
        /// Same members as FuzzyMatchCandidate but a distinct type, so instances of the two never
        /// compare equal and convert only by copying fields.
        /// </summary>
        private sealed record FuzzyAlternative(
            Producto Producto,
            int Score,
            string Descriptor
        );

        private sealed record FuzzyMatchCandidate(
            Producto Producto,
            int Score,
            string Descriptor
        );

        private sealed record PeriodRange(
            DateTime Desde,
            DateTime Hasta,
            string IsoString,
            string FriendlyLabel
        );

        /// <summary>
        /// Record equality compares Alternativas by list reference, not by its elements.
        /// </summary>
        private sealed record MatchResolutionResult(
            Producto Principal,
            bool EsAmbiguo,
            List<FuzzyAlternative> Alternativas
        );

        private sealed record NotaFiltro(
            AfipNotaTipo? Tipo,
            string DescripcionPlural,
            string DescripcionSingular,
            bool IncluyeCreditos,
            bool IncluyeDebitos
        );

        private sealed record NotaAggregate(
            int Count,
            int FiscalCount,
            int NonFiscalCount,
            decimal TotalArs,
            decimal FiscalArs,
            decimal NonFiscalArs
        )
        {
            /// <summary>
            /// The initializer runs once, so every read returns the same all-zero instance.
            /// </summary>
            public static NotaAggregate Empty { get; } = new NotaAggregate(0, 0, 0, 0m, 0m, 0m);
        }
    }
}
