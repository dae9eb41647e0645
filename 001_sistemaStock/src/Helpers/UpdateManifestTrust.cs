using System.Security.Cryptography;

namespace sistemaStock.Helpers;

/// <summary>
/// Verificación de la firma del manifiesto de actualizaciones contra las claves públicas fijadas
/// en el programa (SubjectPublicKeyInfo en Base64, ECDSA P-256 o RSA, con SHA-256). Un manifiesto
/// sin firma, con firma ilegible o que no verifica con ninguna clave no es de confianza.
/// </summary>
internal static class UpdateManifestTrust
{
    /// <summary>Claves públicas del editor con las que se firman los manifiestos.</summary>
    internal static IReadOnlyList<string> PinnedPublicKeys { get; } = Array.Empty<string>();

    internal sealed record ManifestVerification(bool Trusted, string Code);

    internal static ManifestVerification Verify(byte[] manifestBytes, string? signatureText, IReadOnlyList<string> pinnedKeys)
    {
        if (manifestBytes is null || manifestBytes.Length == 0)
            return new ManifestVerification(false, "EMPTY_MANIFEST");
        if (string.IsNullOrWhiteSpace(signatureText))
            return new ManifestVerification(false, "MISSING_SIGNATURE");
        if (pinnedKeys is null || pinnedKeys.Count == 0)
            return new ManifestVerification(false, "NO_PINNED_KEYS");

        byte[] signature;
        try
        {
            signature = Convert.FromBase64String(signatureText.Trim());
        }
        catch (FormatException)
        {
            return new ManifestVerification(false, "INVALID_SIGNATURE_FORMAT");
        }

        foreach (var key in pinnedKeys)
        {
            if (VerifyWithKey(key, manifestBytes, signature))
                return new ManifestVerification(true, "OK");
        }

        return new ManifestVerification(false, "SIGNATURE_MISMATCH");
    }

    private static bool VerifyWithKey(string publicKeyBase64, byte[] data, byte[] signature)
    {
        byte[] spki;
        try
        {
            spki = Convert.FromBase64String(publicKeyBase64);
        }
        catch (FormatException)
        {
            return false;
        }

        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(spki, out _);
            return ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256)
                   || ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (CryptographicException)
        {
        }

        try
        {
            using var rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(spki, out _);
            return rsa.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }
}
