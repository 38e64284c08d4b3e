using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace OptiCare {
    internal static class Trust {
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, IntPtr data);
        static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        static readonly Dictionary<string, bool> cache = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        public static bool IsSigned(string file) {
            // Results are cached per path, ignoring case, so a file changed after its first check
            // keeps its old verdict.
            lock (cache) { bool r; if (cache.TryGetValue(file, out r)) return r; }
            bool ok = false; IntPtr pS = Marshal.StringToHGlobalUni(file), pF = IntPtr.Zero, pD = IntPtr.Zero;
            try {
                WINTRUST_FILE_INFO fi = new WINTRUST_FILE_INFO { cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)), pcwszFilePath = pS };
                pF = Marshal.AllocHGlobal(Marshal.SizeOf(fi)); Marshal.StructureToPtr(fi, pF, false);
                // UI is suppressed and only cached URLs are used, so verification never shows
                // dialogs or downloads revocation data.
                WINTRUST_DATA d = new WINTRUST_DATA { cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA)), dwUIChoice = 2 /*WTD_UI_NONE*/, dwUnionChoice = 1 /*FILE*/, pFile = pF, dwProvFlags = 0x1000 /*WTD_CACHE_ONLY_URL_RETRIEVAL*/ };
                pD = Marshal.AllocHGlobal(Marshal.SizeOf(d)); Marshal.StructureToPtr(d, pD, false);
                // -1 as hwnd means no interactive window; any nonzero result, or an exception,
                // counts as unsigned.
                ok = WinVerifyTrust(new IntPtr(-1), GenericVerifyV2, pD) == 0; // 0 = signature valide
            } catch {} finally { Marshal.FreeHGlobal(pS); if (pF != IntPtr.Zero) Marshal.FreeHGlobal(pF); if (pD != IntPtr.Zero) Marshal.FreeHGlobal(pD); }
            // Two threads may both verify the same new file; the last write wins, which is
            // harmless as results match.
            lock (cache) cache[file] = ok;
            return ok;
        }
        public static string Signer(string file) {
            // Returns the CN value, without quotes, from the subject, the whole subject if no CN
            // is present, or null when the file has no signature.
            try { string s = X509Certificate.CreateFromSignedFile(file).Subject; Match m = Regex.Match(s, "CN=\"?([^\",]+)"); return m.Success ? m.Groups[1].Value : s; }
            catch { return null; }
        }
        /// <summary>
        /// Gives a lowercase hex string with no separators, 64 characters for the 32-byte hash.
        /// </summary>
        public static string Sha256(string file) {
            using (SHA256 sha = SHA256.Create()) using (FileStream fs = File.OpenRead(file))
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// Field order and types must match the native layout, since cbStruct and marshalling
        /// depend on it.
        /// </summary>
        struct WINTRUST_DATA {
            public uint cbStruct; public IntPtr pPolicyCallbackData, pSIPClientData;
            public uint dwUIChoice, fdwRevocationChecks, dwUnionChoice; public IntPtr pFile;
            public uint dwStateAction; public IntPtr hWVTStateData, pwszURLReference;
            public uint dwProvFlags, dwUIContext; public IntPtr pSignatureSettings;
        }
        struct WINTRUST_FILE_INFO {
            public uint cbStruct; public IntPtr pcwszFilePath, hFile, pgKnownSubject;
        }
    }
}
