/*
 * Describes the legal documents a user accepts. Each document carries a title, version, content
 * hash and source path, all set once in its constructor. A bundle pairs the terms and privacy
 * documents and derives one combined version string. A settings object holds the configurable base
 * URLs, the accept endpoint, per-document versions and path templates.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;

namespace sistemaStock.Models
{
    public sealed class LegalDocument
    {
        public LegalDocument(string title, string version, string hash, string sourcePath)
        {
            Title = title;
            Version = version;
            Hash = hash;
            SourcePath = sourcePath;
        }

        public string Title { get; }
        public string Version { get; }
        public string Hash { get; }
        public string SourcePath { get; }
    }

    public sealed class LegalDocumentsBundle
    {
        public LegalDocumentsBundle(LegalDocument tos, LegalDocument privacy)
        {
            Tos = tos;
            Privacy = privacy;
        }

        public LegalDocument Tos { get; }
        public LegalDocument Privacy { get; }
        /// <summary>
        /// Joins the version and hash of both documents, so a different version or hash in either
        /// document yields a different string.
        /// </summary>
        public string DocVersion =>
            $"tos:{Tos.Version}:{Tos.Hash}|privacy:{Privacy.Version}:{Privacy.Hash}";
    }

    public sealed class LegalDocumentsSettings
    {
        public string BaseUrl { get; set; } = "https://legal-docs.example";
        public string[]? AlternateBaseUrls { get; set; }
        public string AcceptBaseUrl { get; set; } = "https://legal-api.example/prod";
        public string AcceptEndpoint { get; set; } = "accept";
        public string TosVersion { get; set; } = "03-12-2025";
        public string PrivacyVersion { get; set; } = "03-12-2025";
        public string TosPathTemplate { get; set; } = "/legal/tyc/{version}.pdf";
        public string PrivacyPathTemplate { get; set; } = "/legal/privacy/{version}.pdf";
    }
}
