/*
 * Checks whether a directory's access rules and a file's digital signature meet fixed
 * expectations, logging each step to the console. ValidatePermission walks a directory's explicit
 * and inherited access rules and rejects the directory on the first rule outside a small allowed
 * set. For signatures, ValidateCertificate calls GetCertificateStatus. That method asks
 * wintrust.dll for the signature state, maps it to a Win32 code with GetErrorFromSignatureState
 * and then to a SignatureStatus with GetSignatureStatusFromWin32Error; the signer's subject is
 * then compared with two configured subject lists. ManageCertificate turns that outcome into a
 * bool and, in some cases, overwrites the caller's ref flag with ManageStore's result; failures
 * are caught and logged rather than thrown.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;


namespace NORROTO.Utilities
{
    /// <summary>
    /// Holds only constants and static methods, so nothing is kept between calls and the public
    /// methods may be called in any order.
    /// </summary>
    internal class SecurityHelpers
    {
        /// <summary>
        /// The unchecked cast is needed because 0x80000000 does not fit in a signed int; OR-ed with
        /// the next constant it forms one of the two raw rights values HasReadExecuteAccess
        /// accepts.
        /// </summary>
        private const int C_BitGenericRead = unchecked((int)0x80000000); // GENERIC_READ
        private const int C_BitGenericExecute = 0x20000000; // GENERIC_EXECUTE

        /// <summary>
        /// Bit flags passed to WTGetSignatureInfo to choose which checks it runs;
        /// GetCertificateStatus combines catalog, Authenticode, OS-binary, base verification and
        /// catalog-first.
        /// </summary>
        [Flags]
        public enum SIGNATURE_INFO_FLAGS
        {
            SIF_NONE = 0x00000000,
            SIF_AUTHENTICODE_SIGNED = 0x00000001,
            SIF_CATALOG_SIGNED = 0x00000002,
            SIF_VERSION_INFO = 0x00000004,
            SIF_CHECK_OS_BINARY = 0x00000800, // Check in the OS catalog database for OS binary
            SIF_BASE_VERIFICATION = 0x00001000, // Perform basic PE verification
            SIF_CATALOG_FIRST = 0x00002000, // Perform catalog verification before embedded verification
            SIF_MOTW = 0x00004000, // Check for motw
        }

        public enum SIGNATURE_INFO_TYPE
        {
            SIT_UNKNOWN = 0x00000000,
            SIT_AUTHENTICODE = 0x00000001,
            SIT_CATALOG = 0x00000002,
        }

        /// <summary>
        /// Native signature state; GetErrorFromSignatureState maps each value to one Win32Errors
        /// code and treats VALID and TRUSTED alike.
        /// </summary>
        public enum SIGNATURE_STATE
        {
            SIGNATURE_STATE_UNSIGNED_MISSING = 0x00000000,
            SIGNATURE_STATE_UNSIGNED_UNSUPPORTED = 0x00000001,
            SIGNATURE_STATE_UNSIGNED_POLICY = 0x00000002,
            SIGNATURE_STATE_INVALID_CORRUPT = 0x00000003,
            SIGNATURE_STATE_INVALID_POLICY = 0x00000004,
            SIGNATURE_STATE_VALID = 0x00000005,
            SIGNATURE_STATE_TRUSTED = 0x00000006,
            SIGNATURE_STATE_UNTRUSTED = 0x00000007,
        }

        /// <summary>
        /// Codes used as an intermediate step between SIGNATURE_STATE and SignatureStatus;
        /// GetSignatureStatusFromWin32Error switches on these values.
        /// </summary>
        public static class Win32Errors
        {
            public const uint NO_ERROR = 0x00000000;
            public const uint E_FAIL = 0x80004005;
            public const uint TRUST_E_NOSIGNATURE = 0x800B0100;
            public const uint TRUST_E_BAD_DIGEST = 0x80096010;
            public const uint TRUST_E_PROVIDER_UNKNOWN = 0x800B0001;
            public const uint TRUST_E_SUBJECT_FORM_UNKNOWN = 0x800B0003;
            public const uint CERT_E_UNTRUSTEDROOT = 0x800B0109;
            public const uint TRUST_E_EXPLICIT_DISTRUST = 0x800B0111;
            public const uint CRYPT_E_BAD_MSG = 0x8009300D;
            public const uint NTE_BAD_ALGID = 0x80090008;
        }

        /// <summary>
        /// Sequential layout keeps the fields in declaration order for the native call; cbSize must
        /// hold the marshaled size before the call, and of the results only nSignatureState is
        /// read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SIGNATURE_INFO
        {
            public uint cbSize;
            public SIGNATURE_STATE nSignatureState;
            public SIGNATURE_INFO_TYPE nSignatureType;
            public uint dwSignatureInfoAvailability;
            public uint dwInfoAvailability;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pszDisplayName;
            public uint cchDisplayName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pszPublisherName;
            public uint cchPublisherName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pszMoreInfoURL;
            public uint cchMoreInfoURL;
            public IntPtr prgbHash;
            public uint cbHash;
            public int fOSBinary;
        }


        /// <summary>
        /// Managed summary of a signature check; ValidateCertificate treats Valid alone as a fully
        /// valid signature.
        /// </summary>
        public enum SignatureStatus
        {
            Valid,
            UnknownError,
            NotSigned,
            HashMismatch,
            NotTrusted,
            NotSupportedFileFormat,
            Incompatible
        }

        /// <summary>
        /// Outcome of ValidateCertificate. Valid needs a matching subject and a Valid signature,
        /// and NotTrusted a matching subject with any other signed status. NotSupported covers
        /// unsigned files, other signers and exceptions.
        /// </summary>
        public enum ValidateCertStatus
        {
            Valid,
            NotTrusted,
            NotSupported
        }

        /// <summary>
        /// Native call that fills psiginfo with the file's signature state; GetCertificateStatus
        /// treats a return of zero as success.
        /// </summary>
        [DllImport("wintrust.dll")]
        internal static extern int WTGetSignatureInfo(
            [In][MarshalAs(UnmanagedType.LPWStr)] string pszFile,
            [In] IntPtr hFile,
            SIGNATURE_INFO_FLAGS sigInfoFlags,
            ref SIGNATURE_INFO psiginfo,
            ref IntPtr ppCertContext,
            ref IntPtr phWVTStateData);

        /// <summary>
        /// Returns true only when every access rule on the directory, explicit and inherited, is
        /// acceptable; a directory with no rules returns true and any exception returns false.
        /// Administrators and SYSTEM may hold anything except a denied full control. Every other
        /// identity must hold exactly the read-and-execute rights as an Allow rule, so a rule
        /// granting Users Modify returns false at once.
        /// </summary>
        public static bool ValidatePermission(string targetPath)
        {
            try
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(targetPath);

                // Identities are translated to NTAccount so they can be compared as DOMAIN\Name
                // text; the first failing rule ends the loop.
                foreach (FileSystemAccessRule accessRule in directoryInfo.GetAccessControl().GetAccessRules(true, true, typeof(NTAccount)))
                {
                    Console.WriteLine($"\t[INF] ACL : {accessRule.IdentityReference} - {accessRule.FileSystemRights} - {accessRule.AccessControlType}");

                    if (IsAdminOrSystem(accessRule.IdentityReference.ToString()))
                    {
                        // Only a Deny rule whose rights equal full control rejects here; an Allow
                        // rule or a Deny of fewer rights passes.
                        if (!HasFullControl(accessRule.FileSystemRights) || (accessRule.AccessControlType != AccessControlType.Deny))
                            continue;

                        return false;
                    }
                    else if (HasReadExecuteAccess(accessRule.FileSystemRights))
                    {
                        // Read-and-execute for any other identity passes only as an Allow rule;
                        // denying it rejects the directory.
                        if (accessRule.AccessControlType != AccessControlType.Deny)
                            continue;

                        return false;
                    }
                    else
                    {
                        // Any other rights held by a non-admin identity, allowed or denied, reject
                        // the directory.
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"\t[ERR] Exception {ex.ToString()} is caught!");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Exact, case-sensitive string match, so any other spelling or any other account returns
        /// false.
        /// </summary>
        private static bool IsAdminOrSystem(string identity)
        {
            return identity == "BUILTIN\\Administrators" || identity == "NT AUTHORITY\\SYSTEM";
        }

        /// <summary>
        /// Exact equality, not a bit test: FullControl or the raw value 0x10000000 matches, while a
        /// mask holding those bits plus others does not.
        /// </summary>
        private static bool HasFullControl(FileSystemRights fileSystemRights)
        {
            return fileSystemRights == FileSystemRights.FullControl || fileSystemRights == (FileSystemRights)(0x10000000);
        }

        /// <summary>
        /// Exact equality with either the read-and-execute bits plus Synchronize or the raw generic
        /// read and execute pair, so read-and-execute without Synchronize, or with write added,
        /// fails.
        /// </summary>
        private static bool HasReadExecuteAccess(FileSystemRights fileSystemRights)
        {
            return fileSystemRights == (FileSystemRights.ReadData | FileSystemRights.ReadExtendedAttributes | FileSystemRights.ExecuteFile | FileSystemRights.ReadAttributes | FileSystemRights.ReadPermissions | FileSystemRights.Synchronize) || fileSystemRights == (FileSystemRights)(C_BitGenericRead | C_BitGenericExecute);
        }

        /// <summary>
        /// Returns NotSigned by default, and also when the native call returns nonzero or an
        /// exception is thrown, such as for a missing file. Otherwise the state passes through two
        /// mappings, so SIGNATURE_STATE_INVALID_POLICY becomes CRYPT_E_BAD_MSG and then
        /// HashMismatch.
        /// </summary>
        static SignatureStatus GetCertificateStatus(string targetFile)
        {
            string szFncName = MethodBase.GetCurrentMethod().Name;
            SignatureStatus ret = SignatureStatus.NotSigned;
            try
            {
                // The native call receives both the path and this stream's handle; the using block
                // keeps the handle open through the call and closes it afterwards.
                using (FileStream fs = File.OpenRead(targetFile))
                {
                    SIGNATURE_INFO sigInfo = new SIGNATURE_INFO();
                    // The native side reads cbSize to learn the structure's size, so it must be
                    // set before the call.
                    sigInfo.cbSize = (uint)Marshal.SizeOf(typeof(SIGNATURE_INFO));
                    IntPtr pCertContext = IntPtr.Zero;
                    IntPtr hWVTStateData = IntPtr.Zero;

                    // A zero result is the only path on which sigInfo is read.
                    if (WTGetSignatureInfo(targetFile, fs.SafeFileHandle.DangerousGetHandle(), SIGNATURE_INFO_FLAGS.SIF_CATALOG_SIGNED | SIGNATURE_INFO_FLAGS.SIF_AUTHENTICODE_SIGNED | SIGNATURE_INFO_FLAGS.SIF_CHECK_OS_BINARY | SIGNATURE_INFO_FLAGS.SIF_BASE_VERIFICATION | SIGNATURE_INFO_FLAGS.SIF_CATALOG_FIRST, ref sigInfo, ref pCertContext, ref hWVTStateData) == 0)
                    {
                        Console.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}][INF][{szFncName}] Signature Status on NORROTO : {sigInfo.nSignatureState}");
                        ret = GetSignatureStatusFromWin32Error(GetErrorFromSignatureState(sigInfo.nSignatureState));
                    }
                    else
                    {
                        Console.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}][ERR][{szFncName}] Unable to query signature info");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}][ERR][{szFncName}] Exception {ex.ToString()} is caught!");
            }

            return ret;
        }

        /// <summary>
        /// Unsigned files return NotSupported before any certificate work. Otherwise the signer
        /// certificate's subject is split on commas and trimmed, so CN=A, O=B, C=US gives the three
        /// parts CN=A, O=B and C=US. Those parts are compared, ignoring case, with two configured
        /// subject lists.
        /// </summary>
        public static ValidateCertStatus ValidateCertificate(string targetFile)
        {
            string szFncName = MethodBase.GetCurrentMethod().Name;
            SignatureStatus signatureStatus = GetCertificateStatus(targetFile);
            ValidateCertStatus validateCertStatus = ValidateCertStatus.NotSupported;

            if (signatureStatus == SignatureStatus.NotSigned)
                return validateCertStatus;

            try
            {
                // If no certificate can be read from the file, the exception is caught below and
                // the result stays NotSupported.
                using (X509Certificate x509Certificate = X509Certificate.CreateFromSignedFile(targetFile))
                {
                    using (X509Certificate2 targetCert = new X509Certificate2(x509Certificate.GetRawCertData()))
                    {
                        string strSubject = x509Certificate.Subject;
                        Console.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}][INF][{szFncName}] Cert Subject on File - {targetFile} : {strSubject}");

                        List<string> subjectParts = strSubject.Split(',').Select(t => t.Trim()).ToList();
                        // SequenceEqual needs the same parts in the same order and count, so a
                        // subject listing the same fields in another order does not match.
                        bool isSignedByOurCert = subjectParts.SequenceEqual(NORROTOConfiguration.HP_Subject_2024, StringComparer.OrdinalIgnoreCase) || subjectParts.SequenceEqual(NORROTOConfiguration.HP_Subject_2023, StringComparer.OrdinalIgnoreCase);
                        Console.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}][INF][{szFncName}] Cert Signer on File - {targetFile} : {(isSignedByOurCert ? "IXVEVO Inc." : "non-IXVEVO")}");

                        if (isSignedByOurCert)
                        {
                            Console.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}][INF][{szFncName}] NORROTO Cert Thumprint : {targetCert.Thumbprint}");
                            // A matching signer with any status other than Valid, such as
                            // HashMismatch or UnknownError, yields NotTrusted; a non-matching
                            // signer leaves NotSupported.
                            validateCertStatus = signatureStatus == SignatureStatus.Valid ? ValidateCertStatus.Valid : ValidateCertStatus.NotTrusted;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}][ERR][{szFncName}] Exception {ex.ToString()} is caught!");
            }

            return validateCertStatus;
        }

        /// <summary>
        /// Returns true only for ValidateCertStatus.Valid, and cert_result is both input and
        /// output. For Valid it is replaced by ManageStore's result only when it came in true, and
        /// for NotTrusted it is replaced unless ManageStore throws. For NotSupported it is left as
        /// is. An exception from ManageStore is caught here, leaving cert_result unchanged.
        /// </summary>
        public static bool ManageCertificate(string targetFile, ref bool cert_result)
        {
            string szFncName = MethodBase.GetCurrentMethod().Name;
            bool ret = false;

            try
            {
                switch (ValidateCertificate(targetFile))
                {
                    case ValidateCertStatus.NotSupported:
                        Console.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}][INF][{szFncName}] The Certificate is not supported by IXVEVO");
                        ret = false;
                        break;
                    case ValidateCertStatus.Valid:
                        if (!cert_result)
                        {
                            Console.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}][INF][{szFncName}] Matched Certificate is found in Store");
                        }
                        else
                        {
                            cert_result = ManageStore(targetFile, cert_result);
                        }

                        // Because this follows the ManageStore call, an exception there skips it
                        // and the method returns false.
                        ret = true;
                        break;
                    case ValidateCertStatus.NotTrusted:
                        Console.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}][INF][{szFncName}] The Signature on the file is not valid or not trusted");
                        cert_result = ManageStore(targetFile, cert_result);
                        ret = false;
                        break;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}][ERR][{szFncName}] Exception {ex.ToString()} is caught!");
            }

            return ret;
        }

        /// <summary>
        /// Extracts the signer certificate again, opens the current user's TrustedPeople store for
        /// read and write, and searches it by thumbprint. It returns ret, which no statement
        /// assigns after its initialisation, so callers receive false. Exceptions, such as an
        /// unreadable certificate, propagate to the caller.
        /// </summary>
        private static bool ManageStore(string targetFile, bool cert_result)
        {
            bool ret = false;

            using (X509Certificate x509Certificate = X509Certificate.CreateFromSignedFile(targetFile))
            {
                using (X509Certificate2 targetCert = new X509Certificate2(x509Certificate.GetRawCertData()))
                {
                    using (X509Store store = new X509Store(StoreName.TrustedPeople, StoreLocation.CurrentUser))
                    {
                        store.Open(OpenFlags.ReadWrite);
                        // The final true argument limits matches to certificates that pass chain
                        // validation.
                        store.Certificates.Find(X509FindType.FindByThumbprint, targetCert.Thumbprint, true);
                        store.Close();
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Maps each native state to one code and logs the state's name. The three unsigned states
        /// and any unknown value give TRUST_E_NOSIGNATURE, while VALID and TRUSTED both give
        /// NO_ERROR.
        /// </summary>
        private static uint GetErrorFromSignatureState(SIGNATURE_STATE state)
        {
            string szFncName = MethodBase.GetCurrentMethod().Name;
            string str = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}][INF][{szFncName}] Signature State : ";
            uint ret;

            switch (state)
            {
                case SIGNATURE_STATE.SIGNATURE_STATE_UNSIGNED_MISSING:
                    str += "SIGNATURE_STATE_UNSIGNED_MISSING";
                    ret = Win32Errors.TRUST_E_NOSIGNATURE;
                    break;
                case SIGNATURE_STATE.SIGNATURE_STATE_UNSIGNED_UNSUPPORTED:
                    str += "SIGNATURE_STATE_UNSIGNED_UNSUPPORTED";
                    ret = Win32Errors.TRUST_E_NOSIGNATURE;
                    break;
                case SIGNATURE_STATE.SIGNATURE_STATE_UNSIGNED_POLICY:
                    str += "SIGNATURE_STATE_UNSIGNED_POLICY";
                    ret = Win32Errors.TRUST_E_NOSIGNATURE;
                    break;
                case SIGNATURE_STATE.SIGNATURE_STATE_INVALID_CORRUPT:
                    str += "SIGNATURE_STATE_INVALID_CORRUPT";
                    ret = Win32Errors.TRUST_E_BAD_DIGEST;
                    break;
                case SIGNATURE_STATE.SIGNATURE_STATE_INVALID_POLICY:
                    str += "SIGNATURE_STATE_INVALID_POLICY";
                    ret = Win32Errors.CRYPT_E_BAD_MSG;
                    break;
                case SIGNATURE_STATE.SIGNATURE_STATE_VALID:
                    str += "SIGNATURE_STATE_VALID";
                    ret = Win32Errors.NO_ERROR;
                    break;
                case SIGNATURE_STATE.SIGNATURE_STATE_TRUSTED:
                    str += "SIGNATURE_STATE_TRUSTED";
                    ret = Win32Errors.NO_ERROR;
                    break;
                case SIGNATURE_STATE.SIGNATURE_STATE_UNTRUSTED:
                    str += "SIGNATURE_STATE_UNTRUSTED";
                    ret = Win32Errors.TRUST_E_EXPLICIT_DISTRUST;
                    break;
                default:
                    str += "Unknown State";
                    ret = Win32Errors.TRUST_E_NOSIGNATURE;
                    break;
            }

            Console.WriteLine(str);
            return ret;
        }

        /// <summary>
        /// Maps a code to a SignatureStatus, with UnknownError for any code not listed. Its only
        /// caller here passes codes from GetErrorFromSignatureState, which yields just five codes.
        /// On that path only Valid, NotSigned, HashMismatch and NotTrusted arise.
        /// </summary>
        private static SignatureStatus GetSignatureStatusFromWin32Error(uint error)
        {
            string szFncName = MethodBase.GetCurrentMethod().Name;
            SignatureStatus ret = SignatureStatus.UnknownError;
            string str = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}][INF][{szFncName}] Signature Status : ";

            switch (error)
            {
                case Win32Errors.NO_ERROR:
                    str += "Valid";
                    ret = SignatureStatus.Valid;
                    break;
                case Win32Errors.NTE_BAD_ALGID:
                    str += "Incompatible";
                    ret = SignatureStatus.Incompatible;
                    break;
                case Win32Errors.TRUST_E_NOSIGNATURE:
                    str += "NotSigned";
                    ret = SignatureStatus.NotSigned;
                    break;
                // A bad message and a bad digest are both reported as HashMismatch.
                case Win32Errors.CRYPT_E_BAD_MSG:
                case Win32Errors.TRUST_E_BAD_DIGEST:
                    str += "HashMismatch";
                    ret = SignatureStatus.HashMismatch;
                    break;
                case Win32Errors.TRUST_E_PROVIDER_UNKNOWN:
                    str += "NotsupportedFileFormat";
                    ret = SignatureStatus.NotSupportedFileFormat;
                    break;
                case Win32Errors.TRUST_E_EXPLICIT_DISTRUST:
                    str += "NotTrusted";
                    ret = SignatureStatus.NotTrusted;
                    break;
            }

            // For an unlisted code the log line ends after the label with no status name.
            Console.WriteLine(str);
            return ret;
        }
    }
}
