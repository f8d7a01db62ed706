/*
 * Verifies a file's Authenticode signature with WinVerifyTrust, reads the signer's subject from
 * the embedded certificate and matches it against an organisation name. TrustedTool caches that
 * verdict per file state and can turn a failure into an exception. Control runs Require → Ok →
 * SignedBy → IsTrusted → WinVerify, then HasRdn on the returned subject. Only a zero result from
 * the verify call counts as trusted, and exceptions become false instead of propagating.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SmartClone.Security
{
    // Authenticode-verifies a file on disk and, through SignedBy, checks
    // that the signer's subject names the expected organisation.
    public static class Authenticode
    {
        [DllImport("wintrust.dll", PreserveSig = true, CharSet = CharSet.Unicode)]
        static extern int WinVerifyTrust(IntPtr hwnd,
            [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref TrustData data);

        // Returns true only when the whole certificate chain verifies under
        // the WINTRUST_ACTION_GENERIC_VERIFY_V2 policy.
        public static bool IsTrusted(string path, out string signer)
        {
            // signer must be assigned before any return, so it is set empty up front and stays
            // empty on every failure path.
            signer = "";
            try
            {
                if (!File.Exists(path)) return false;
                int r = WinVerify(path);
                if (r != 0) return false; // TRUST_E_* etc.

                // The subject is read only after WinVerifyTrust has accepted the file, so it names
                // the signer of a verified signature; the certificate is disposed once the string
                // is taken.
                using (var cert = new X509Certificate2(
                    X509Certificate.CreateFromSignedFile(path)))
                {
                    signer = cert.Subject ?? "";
                }
                return true;
            }
            catch { return false; }
        }

        // The signer's subject must carry the expected organisation
        // as O=, O=" or CN=.
        public static bool SignedBy(string path, string org)
        {
            string s;
            if (!IsTrusted(path, out s)) return false;
            return HasRdn(s, org);
        }

        // True when one comma-separated component of the subject is O=org,
        // O="org" or CN=org, whole or followed by a space and the rest of
        // the organisation's legal name.
        private static bool HasRdn(string s, string org)
        {
            bool q = false; int st = 0;
            // Runs one step past the end so that the final component, which has no trailing comma,
            // is also tested.
            for (int i = 0; i <= s.Length; i++)
            {
                // Quotes toggle q, so O="Acme, Inc." stays one component and can match org Acme,
                // Inc. through the O=" prefix.
                if (i < s.Length && s[i] == '"') q = !q;
                if (i < s.Length && (q || s[i] != ',')) continue;
                string p = s.Substring(st, i - st).Trim();
                st = i + 1;
                foreach (var pre in new[] { "O=", "O=\"", "CN=" })
                {
                    int n = pre.Length + org.Length;
                    // StartsWith ensures p holds at least n characters, so p[n] is read only when
                    // more text follows; case is ignored. For org Acme, O=Acme Corp and o=acme
                    // match, O=AcmeSoft does not.
                    if (p.StartsWith(pre + org, StringComparison.OrdinalIgnoreCase)
                        && (p.Length == n || p[n] == ' ' || p[n] == '"'))
                        return true;
                }
            }
            return false;
        }

        static readonly Guid GenericVerifyV2 =
            new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        /// <summary>
        /// This FileInfo hides System.IO.FileInfo only inside Authenticode; the FileInfo used by
        /// TrustedTool is the System.IO one.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct FileInfo
        {
            public uint cbStruct;
            [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct TrustData
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        /// <summary>
        /// TrustData holds only a pointer to the file record, so the record is marshalled into
        /// unmanaged memory first. The close action on the same TrustData releases the state the
        /// verify call left in hWVTStateData; its result is ignored, and the buffer is freed only
        /// after both calls.
        /// </summary>
        static int WinVerify(string path)
        {
            var fi = new FileInfo
            {
                cbStruct = (uint)Marshal.SizeOf<FileInfo>(),
                pcwszFilePath = path
            };
            IntPtr pfi = Marshal.AllocHGlobal(Marshal.SizeOf<FileInfo>());
            try
            {
                Marshal.StructureToPtr(fi, pfi, false);
                var td = new TrustData
                {
                    cbStruct = (uint)Marshal.SizeOf<TrustData>(),
                    dwUIChoice = 2,             // WTD_UI_NONE
                    fdwRevocationChecks = 0,    // WTD_REVOKE_NONE
                    dwUnionChoice = 1,          // WTD_CHOICE_FILE
                    pFile = pfi,
                    dwStateAction = 1,          // WTD_STATEACTION_VERIFY
                    dwProvFlags = 0x00000010    // WTD_REVOCATION_CHECK_NONE
                };
                int r = WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref td);
                td.dwStateAction = 2; // WTD_STATEACTION_CLOSE
                WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref td);
                return r;
            }
            finally { Marshal.FreeHGlobal(pfi); }
        }
    }
    // Caches the signature verdict per file path, size, write time and
    // organisation, so each tool is verified once per session.
    public static class TrustedTool
    {
        /// <summary>
        /// Keys compare case-insensitively, so one path in different casing shares an entry; false
        /// verdicts are cached too, and entries are never removed.
        /// </summary>
        static readonly ConcurrentDictionary<string, bool> Cache =
            new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        public static bool Ok(string path, string org)
        {
            try {
                // Only rooted paths to existing files go further; a relative path is rejected
                // rather than resolved against the current directory.
                if (string.IsNullOrEmpty(path) || !Path.IsPathRooted(path) ||
                    !File.Exists(path)) return false;
                var fi = new FileInfo(path);
                // Length and last-write ticks are in the key, so a file replaced with a different
                // size or timestamp misses the cache and is verified again; org is included
                // because one file may be checked against several names.
                string key = fi.FullName + "|" + fi.Length + "|" +
                             fi.LastWriteTimeUtc.Ticks + "|" + org;
                return Cache.GetOrAdd(key, _ => Authenticode.SignedBy(fi.FullName, org));
            } catch { return false; }
        }

        // Throws unless Ok
        public static void Require(string path, string org, string what)
        {
            // The exception is named in full because SmartClone.Security declares its own
            // SecurityException.
            if (!Ok(path, org))
                throw new System.Security.SecurityException(
                    what + " at " + path + " is not signed by " + org +
                    " - it was not run");
        }
    }
}
