/*
 * Checks the Authenticode signature of a downloaded installer through WinVerifyTrust and records
 * what it finds for diagnostics. Inspect validates the path, VerifyTrust runs the native check and
 * reads the signer certificate, and Classify combines the trust code with whether a certificate
 * was found to pick a status. InspectAndLogAsync runs an inspector on the thread pool under a time
 * cap and hands each result to a sink. The convenience overload sends that sink to LogObservation,
 * which adds the policy's would-be decision and writes an application log entry and an audit line.
 * The inspection and logging entry points trap their own exceptions, so a failed check or log
 * write can't surface to the update flow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// Outcome of one inspection. TrustResult holds either the raw WinVerifyTrust return or a
    /// substituted code: file not found, timeout, or an exception's HResult. Subject and Thumbprint
    /// are null unless a signer certificate was read.
    /// </summary>
    internal sealed record InstallerSignatureInfo(
        InstallerSignatureStatus Status,
        string? Subject,
        string? Thumbprint,
        int TrustResult);

    // Verificacion Authenticode del instalador descargado, solo de observacion:
    // nunca decide la instalacion.
    internal static partial class InstallerSignature
    {
        /// <summary>
        /// Default wait before InspectAndLogAsync reports a timeout instead of the real result.
        /// </summary>
        internal static readonly TimeSpan DefaultCap = TimeSpan.FromSeconds(5);

        private const int TrustENoSignature = unchecked((int)0x800B0100);                    // archivo sin firma
        /// <summary>
        /// Classify counts this code, TrustEProviderUnknown and TrustENoSignature as plain absence
        /// of a signature rather than as an error.
        /// </summary>
        private const int TrustESubjectFormUnknown = unchecked((int)0x800B0003);
        private const int TrustEProviderUnknown = unchecked((int)0x800B0001);
        private const int ErrorTimeout = unchecked((int)0x800705B4);                         // ERROR_TIMEOUT
        /// <summary>
        /// Reported by Inspect when the path is blank or no file exists there.
        /// </summary>
        private const int ErrorFileNotFound = unchecked((int)0x80070002);

        /// <summary>
        /// Native layout reached through WintrustData.pFile. Fields must stay in this order, and
        /// cbStruct must hold the marshalled size of the structure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WintrustFileInfo
        {
            public uint cbStruct;
            public IntPtr pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Mirror of the native trust-data block, passed by reference straight to WinVerifyTrust,
        /// so field order and widths must match the native definition.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WintrustData
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;            // apunta a una WintrustFileInfo
            public uint dwStateAction;
            /// <summary>
            /// Filled in by the verify call; the later close call needs it to release the
            /// verification state.
            /// </summary>
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        /// <summary>
        /// Action identifier used for both the verify call and the close call; the two calls must
        /// pass the same one.
        /// </summary>
        private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        /// <summary>
        /// Returns 0 when the file is signed and trusted, otherwise an HRESULT-style error code.
        /// </summary>
        [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd,
            [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WintrustData pWVTData);

        /// <summary>
        /// Values for WintrustData fields: no UI, no revocation checking, the file member of the
        /// union, and the two state actions verify and close.
        /// </summary>
        private const uint WtdUiNone = 2;
        private const uint WtdRevokeNone = 0;
        private const uint WtdChoiceFile = 1;
        private const uint WtdStateActionVerify = 1;
        private const uint WtdStateActionClose = 2;

        /// <summary>
        /// WinVerifyTrust sobre el archivo (sin interfaz ni revocación en línea) y, si trae firma,
        /// el sujeto y la huella del certificado firmante.
        /// </summary>
        private static (int Trust, string? Subject, string? Thumbprint) VerifyTrust(string path)
        {
            // Unmanaged copy of the path; the outer finally frees it whether or not later steps
            // throw.
            var pathPtr = Marshal.StringToCoTaskMemUni(path);
            // Stays zero until allocated, so the finally block knows whether there is anything to
            // free.
            var fileInfoPtr = IntPtr.Zero;
            try
            {
                var fileInfo = new WintrustFileInfo
                {
                    cbStruct = (uint)Marshal.SizeOf<WintrustFileInfo>(),
                    pcwszFilePath = pathPtr
                };
                fileInfoPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf<WintrustFileInfo>());
                // fDeleteOld is false because the block was just allocated and holds nothing to
                // release.
                Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);

                var data = new WintrustData
                {
                    cbStruct = (uint)Marshal.SizeOf<WintrustData>(),
                    dwUIChoice = WtdUiNone,
                    fdwRevocationChecks = WtdRevokeNone,
                    dwUnionChoice = WtdChoiceFile,
                    pFile = fileInfoPtr,
                    dwStateAction = WtdStateActionVerify
                };

                int trust;
                try
                {
                    // Only the return value of this first call is kept as the trust result.
                    trust = WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref data);
                }
                finally
                {
                    // Runs even if verification throws, so the state handle that the verify call
                    // left in hWVTStateData is released.
                    data.dwStateAction = WtdStateActionClose;
                    WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref data);
                }

                string? subject = null;
                string? thumbprint = null;
                try
                {
                    // Reads the embedded signer certificate regardless of the trust result, so a
                    // file whose signature fails verification still yields a subject and
                    // thumbprint. A file with no signature throws CryptographicException, and both
                    // values stay null.
                    using var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
                    subject = signer.Subject;
                    thumbprint = signer.Thumbprint;
                }
                catch (System.Security.Cryptography.CryptographicException)
                {
                    // Sin firma embebida: no hay certificado que leer.
                }

                return (trust, subject, thumbprint);
            }
            finally
            {
                // fileInfo points at pathPtr, so the path buffer is freed last.
                if (fileInfoPtr != IntPtr.Zero) Marshal.FreeCoTaskMem(fileInfoPtr);
                Marshal.FreeCoTaskMem(pathPtr);
            }
        }

        /// <summary>
        /// Order matters. A zero trust code wins outright. Otherwise, any certificate data means
        /// SignedNotTrusted, even when the code is one of the "no signature" codes. Only without
        /// certificate data do those three codes map to Unsigned, and every other code is Error.
        /// Example: TrustENoSignature with subject and thumbprint both null gives Unsigned.
        /// </summary>
        internal static InstallerSignatureInfo Classify(int trustResult, string? subject, string? thumbprint)
        {
            if (trustResult == 0)
                return new InstallerSignatureInfo(InstallerSignatureStatus.Signed, subject, thumbprint, trustResult);

            if (subject != null || thumbprint != null)
                return new InstallerSignatureInfo(InstallerSignatureStatus.SignedNotTrusted, subject, thumbprint, trustResult);

            var isUnsigned = trustResult == TrustEProviderUnknown
                || trustResult == TrustESubjectFormUnknown
                || trustResult == TrustENoSignature;

            if (isUnsigned)
                return new InstallerSignatureInfo(InstallerSignatureStatus.Unsigned, null, null, trustResult);

            return new InstallerSignatureInfo(InstallerSignatureStatus.Error, null, null, trustResult);
        }

        /// <summary>
        /// Never throws. A blank or missing path gives Error with ErrorFileNotFound, and any
        /// exception from the native check becomes Error carrying that exception's HResult.
        /// </summary>
        internal static InstallerSignatureInfo Inspect(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                    return new InstallerSignatureInfo(InstallerSignatureStatus.Error, null, null, ErrorFileNotFound);

                var (trust, subject, thumbprint) = VerifyTrust(path);
                return Classify(trust, subject, thumbprint);
            }
            catch (Exception e)
            {
                return new InstallerSignatureInfo(InstallerSignatureStatus.Error, null, null, e.HResult);
            }
        }

        /// <summary>
        /// Races the inspector, running on the thread pool, against a delay of cap. If the check
        /// finishes first, its result reaches the sink once. If the delay wins, the sink first gets
        /// Error with ErrorTimeout and then, when the check completes, a second call with the real
        /// result. The method itself never throws.
        /// </summary>
        internal static async Task InspectAndLogAsync(
            string path,
            Func<string, InstallerSignatureInfo> inspector,
            TimeSpan cap,
            Action<InstallerSignatureInfo, string> sink)
        {
            try
            {
                var check = Task.Run(() =>
                {
                    // An exception from the inspector becomes an Error result here, so the task
                    // itself does not fault.
                    try { return inspector(path); }
                    catch (Exception e) { return new InstallerSignatureInfo(InstallerSignatureStatus.Error, null, null, e.HResult); }
                });
                // The delay is not cancelled; if the check wins, the delay simply runs out on its
                // own.
                var first = await Task.WhenAny(check, Task.Delay(cap)).ConfigureAwait(false);
                if (ReferenceEquals(first, check))
                    SafeSink(sink, await check.ConfigureAwait(false), path);
                else
                {
                    SafeSink(sink, new InstallerSignatureInfo(InstallerSignatureStatus.Error, null, null, ErrorTimeout), path);
                    // Not awaited, so the late result is delivered on whatever thread completes
                    // the check. The NotOnFaulted and NotOnCanceled filters keep t.Result from
                    // being read on a task that failed.
                    check.ContinueWith(t => SafeSink(sink, t.Result, path),
                        TaskContinuationOptions.NotOnFaulted | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);
                }
            }
            catch { /* logging observacional: nunca debe afectar la actualizacion */ }
        }

        /// <summary>
        /// Defaults the inspector to Inspect and the cap to DefaultCap, and routes every result
        /// through LogObservation with the given version and audit callback.
        /// </summary>
        internal static Task InspectAndLogAsync(string path, string version, Action<string> audit,
            Func<string, InstallerSignatureInfo>? inspector = null, TimeSpan? cap = null)
            => InspectAndLogAsync(path, inspector ?? Inspect, cap ?? DefaultCap, (info, p) => LogObservation(info, p, version, audit));

        /// <summary>
        /// TrustResult is cast to uint before hex formatting, so negative HRESULTs print as eight
        /// hex digits rather than with a minus sign; 0 becomes "0x00000000". Archivo keeps only the
        /// file name, without its folder.
        /// </summary>
        internal static Dictionary<string, string> BuildLogExtra(InstallerSignatureInfo info, string path, string version)
        {
            return new Dictionary<string, string>
            {
                ["Estado"] = StatusLabel(info.Status),
                ["Subject"] = info.Subject,
                ["Thumbprint"] = info.Thumbprint,
                ["WinVerifyTrust"] = "0x" + ((uint)info.TrustResult).ToString("X8"),
                ["Version"] = version,
                ["Archivo"] = Path.GetFileName(path)
            };
        }

        /// <summary>
        /// Any status without its own case, including Error, maps to "ERROR".
        /// </summary>
        internal static string StatusLabel(InstallerSignatureStatus status)
        {
            return status switch
            {
                InstallerSignatureStatus.Signed => "FIRMADO",
                InstallerSignatureStatus.SignedNotTrusted => "FIRMA_NO_CONFIABLE",
                InstallerSignatureStatus.Unsigned => "SIN_FIRMA",
                _ => "ERROR"
            };
        }

        /// <summary>
        /// Asks the signature policy what it would decide for this result and records the answer as
        /// PERMITIRIA or BLOQUEARIA, together with the reason, next to the signature fields. This
        /// goes to the app log and, when audit is given, to one audit line marked SOLO_REGISTRO.
        /// The decision is never returned or acted on, and any exception from the policy or the log
        /// is dropped.
        /// </summary>
        private static void LogObservation(InstallerSignatureInfo info, string path, string version, Action<string> audit)
        {
            try
            {
                var decision = InstallerSignaturePolicy.Decide(info, InstallerSignaturePolicy.PinnedThumbprints, InstallerSignaturePolicy.ExpectedPublishers);
                var watch = decision.Allow ? "PERMITIRIA" : "BLOQUEARIA";

                var extra = BuildLogExtra(info, path, version);
                extra["PolicyWouldDecide"] = watch;
                extra["Reason"] = decision.Reason;
                AppLog.Info("Actualizaciones", "FirmaInstalador",
                    "Firma Authenticode del instalador descargado (solo registro; no decide si se instala).",
                    StatusLabel(info.Status), extra: extra);

                audit?.Invoke(
                    $"Firma instalador. Estado={StatusLabel(info.Status)}; Subject={info.Subject ?? "-"}; Thumbprint={info.Thumbprint ?? "-"}; " +
                    $"WinVerifyTrust={extra["WinVerifyTrust"]}; PolicyWouldDecide={watch}; Reason={decision.Reason}; Decision=SOLO_REGISTRO");
            }
            catch { /* observational logging only */ }
        }

        /// <summary>
        /// Keeps sink failures from escaping InspectAndLogAsync or its late continuation.
        /// </summary>
        private static void SafeSink(Action<InstallerSignatureInfo, string> sink, InstallerSignatureInfo info, string path)
        {
            try { sink(info, path); } catch { }
        }

        /// <summary>
        /// Leading fields of the native signer record. Only the chain count and the chain pointer
        /// are read, so the layout must match up to pasCertChain.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct CryptProviderSigner
        {
            public uint cbStruct;
            public uint verifyAsOfLow;
            public uint verifyAsOfHigh;
            public uint csCertChain;
            public IntPtr pasCertChain;
        }

        /// <summary>
        /// Leading fields of a native chain element; pCert is the certificate context handed to
        /// X509Certificate2.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct CryptProviderCert
        {
            public uint cbStruct;
            public IntPtr pCert;
        }

        [DllImport("wintrust.dll", ExactSpelling = true)]
        private static extern IntPtr WTHelperProvDataFromStateData(IntPtr hStateData);

        [DllImport("wintrust.dll", ExactSpelling = true)]
        private static extern IntPtr WTHelperGetProvSignerFromChain([In] IntPtr pProvData, uint idxSigner, [MarshalAs(UnmanagedType.Bool)] bool fCounterSigner, uint idxCounterSigner);

        /// <summary>
        /// Walks from a verification state handle to its provider data, then to the first signer
        /// (index 0, not a counter-signer), then to the first certificate in that signer's chain.
        /// Returns that certificate's subject and thumbprint. Any zero pointer, empty chain or
        /// exception along the way gives (null, null).
        /// </summary>
        private static (string? subject, string? thumbprint) ReadVerifiedSigner(IntPtr stateData)
        {
            try
            {
                if (stateData == IntPtr.Zero) return (null, null);
                var provData = WTHelperProvDataFromStateData(stateData);
                if (provData == IntPtr.Zero) return (null, null);
                var signer = WTHelperGetProvSignerFromChain(provData, 0, false, 0);
                if (signer == IntPtr.Zero) return (null, null);
                var data = Marshal.PtrToStructure<CryptProviderSigner>(signer);
                if (data.csCertChain == 0 || data.pasCertChain == IntPtr.Zero) return (null, null);
                var cert = Marshal.PtrToStructure<CryptProviderCert>(data.pasCertChain);
                if (cert.pCert == IntPtr.Zero) return (null, null);
                // Disposed as soon as the subject and thumbprint strings have been read.
                using var cert2 = new X509Certificate2(cert.pCert);
                return (cert2.Subject, cert2.Thumbprint);
            }
            catch
            {
                return (null, null);
            }
        }
    }
}
