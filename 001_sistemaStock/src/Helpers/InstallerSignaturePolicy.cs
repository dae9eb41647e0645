using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace sistemaStock.Helpers
{
    // Política pura (sin I/O ni UI) para decidir si el instalador descargado puede
    // lanzarse.
    internal static class InstallerSignaturePolicy
    {
        internal const string NoSignature = "NO_SIGNATURE";
        internal const string BadSignature = "BAD_SIGNATURE";
        internal const string SignerUnreadable = "SIGNER_UNREADABLE";
        internal const string UntrustedSigner = "UNTRUSTED_SIGNER";
        internal const string PinnedThumbprint = "PINNED_THUMBPRINT";
        internal const string TrustedPublisher = "TRUSTED_PUBLISHER";

        // Códigos de WinVerifyTrust que se tratan como ausencia de firma.
        private const int TrustENoSignature = unchecked((int)0x800B0100);
        private const int TrustESubjectFormUnknown = unchecked((int)0x800B0003);
        private const int TrustEProviderUnknown = unchecked((int)0x800B0001);

        internal static InstallerSignatureDecision Decide(
            InstallerSignatureInfo info,
            System.Collections.Generic.IReadOnlyCollection<string> pinnedThumbprints,
            System.Collections.Generic.IReadOnlyCollection<string> expectedPublishers)
        {
            var reason = Evaluate(info, pinnedThumbprints, expectedPublishers, out var allow);
            return new InstallerSignatureDecision(allow, reason);
        }

        private static string Evaluate(
            InstallerSignatureInfo info,
            System.Collections.Generic.IReadOnlyCollection<string> pinnedThumbprints,
            System.Collections.Generic.IReadOnlyCollection<string> expectedPublishers,
            out bool allow)
        {
            allow = false;

            // The no-signature codes are tested before the signer fields, so an unsigned file
            // reports NoSignature even though it has no thumbprint or subject.
            bool trustENoDecide = info.Status == InstallerSignatureStatus.Unsigned
                || info.TrustResult == TrustEProviderUnknown
                || info.TrustResult == TrustESubjectFormUnknown
                || info.TrustResult == TrustENoSignature;

            if (trustENoDecide)
                return NoSignature;

            // Both the thumbprint and the subject are read after this point, so a missing value
            // stops the check here instead of failing on null.
            if (string.IsNullOrWhiteSpace(info.Thumbprint) || string.IsNullOrWhiteSpace(info.Subject))
                return SignerUnreadable;

            // Chain-only results fall through, but only a pinned thumbprint can then allow the
            // launch, because the publisher check below requires TrustResult to be zero.
            if (info.TrustResult != 0 && !ChainOnlyResults.Contains(info.TrustResult))
                return BadSignature;

            // TrustResult == 0 (Valid) o un resultado que sólo reporta problemas de
            // cadena: se decide sobre el certificado firmante.
            var normalized = NormalizeThumbprint(info.Thumbprint);
            // Both sides are normalized, so "18:58:ec..." and "1858EC..." match. Matching the pin
            // wins over the publisher check.
            if (pinnedThumbprints.Any(pinned => NormalizeThumbprint(pinned) == normalized))
            {
                allow = true;
                return PinnedThumbprint;
            }

            // The publisher name alone allows the launch only when the whole trust chain verified
            // cleanly.
            if (info.TrustResult == 0 && IsExpectedPublisher(info.Subject, expectedPublishers))
            {
                allow = true;
                return TrustedPublisher;
            }

            return UntrustedSigner;
        }

        /// <summary>
        /// Keeps only hex digits and uppercases them, so spaces, colons and case differences never
        /// affect the comparison. Example: "ab cd:01" becomes "ABCD01".
        /// </summary>
        private static string NormalizeThumbprint(string value) =>
            new string(value.Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();

        // Se compara el Common Name del Subject, insensible a mayúsculas, y se exige
        // igualdad EXACTA del CN completo. Deliberadamente NO es un contains()/prefix
        // match.
        private static bool IsExpectedPublisher(string subject,
            System.Collections.Generic.IReadOnlyCollection<string> expectedPublishers)
        {
            var commonName = CommonName(subject);
            // Configured names are trimmed before comparing, so stray spaces in the list do not
            // cause a mismatch.
            return commonName != null && expectedPublishers.Any(p =>
                string.Equals(p.Trim(), commonName, StringComparison.OrdinalIgnoreCase));
        }

        // Extrae el Common Name de un distinguished name respetando el escaping:
        // un '\' escapa el carácter siguiente y un valor entrecomillado conserva sus
        // ','/';'. Resuelve el CN en cualquier posición del DN. Sin CN devuelve null.
        internal static string CommonName(string subject)
        {
            if (string.IsNullOrWhiteSpace(subject))
                return null;

            var current = new StringBuilder();
            var quoted = false;
            // The loop runs one step past the end, so the last RDN is flushed by the sentinel
            // character.
            for (var i = 0; i <= subject.Length; i++)
            {
                // La centinela final ',' flushea la última RDN.
                var c = i < subject.Length ? subject[i] : ',';
                // A trailing lone '\' has no character to escape and is appended as a plain
                // character.
                if (i < subject.Length && c == '\\' && i + 1 < subject.Length)
                {
                    // The escaped character is copied together with its backslash. CommonNameValue
                    // removes the backslash later, so an escaped ',' never splits an RDN.
                    current.Append(c).Append(subject[++i]);
                    continue;
                }
                if (c == '"')
                    quoted = !quoted;
                else if ((c == ',' || c == ';') && !quoted)
                {
                    // The first CN found is returned. With several CN attributes, the leftmost one
                    // wins.
                    var cn = CommonNameValue(current.ToString());
                    if (cn != null)
                        return cn;
                    current.Clear();
                    continue;
                }
                current.Append(c);
            }

            return null;
        }

        private static string CommonNameValue(string rdn)
        {
            var eq = rdn.IndexOf('=');
            // A missing '=' or a leading '=' (eq <= 0) means there is no attribute name, so the
            // RDN is not a CN.
            if (eq <= 0 || !rdn[..eq].Trim().Equals("CN", StringComparison.OrdinalIgnoreCase))
                return null;
            var value = rdn[(eq + 1)..].Trim();
            if (value.Length >= 2 && value[0] == '"' && value[^1] == '"')
                value = value[1..^1].Replace("\"\"", "\"");
            var outSb = new StringBuilder();
            for (var i = 0; i < value.Length; i++)
            {
                if (value[i] == '\\' && i + 1 < value.Length)
                    i++; // salta el '\'
                outSb.Append(value[i]);
            }
            // Trimming after unescaping removes padding but keeps an escaped trailing space only
            // if the space is not last.
            return outSb.ToString().Trim();
        }

        /// <summary>
        /// Normalized before comparison, so the entries may use any case or separators.
        /// </summary>
        internal static readonly string[] PinnedThumbprints = new[]
        {
            "1858EC18065B3D7C7B9F0F9BABB1BAA1187C0ACD",
        };

        internal static readonly string[] ExpectedPublishers = new[]
        {
            "Marta Ruiz Ejemplo",
            "EJEMPLO SOFTWARE",
        };

        // Resultados de WinTrust tratados como problemas de cadena: no rechazan la
        // firma, pero sólo un thumbprint pinneado la admite.
        private static readonly HashSet<int> ChainOnlyResults = new()
        {
            unchecked((int)0x800B0101), // CERT_E_EXPIRED
            unchecked((int)0x800B0107), // CERT_E_ISSUERCHAINING
            unchecked((int)0x800B0109), // CERT_E_UNTRUSTEDROOT
            unchecked((int)0x800B010A), // CERT_E_CHAINING
            unchecked((int)0x800B010E), // CERT_E_REVOCATION_FAILURE
            unchecked((int)0x800B0112), // CERT_E_UNTRUSTEDCA
            unchecked((int)0x80092012), // CRYPT_E_NO_REVOCATION_CHECK
            unchecked((int)0x80092013), // CRYPT_E_REVOCATION_OFFLINE
            unchecked((int)0x80096004), // TRUST_E_CERT_SIGNATURE
            unchecked((int)0x80096005), // TRUST_E_TIME_STAMP
            unchecked((int)0x800705B4), // ERROR_TIMEOUT
        };
    }
}
