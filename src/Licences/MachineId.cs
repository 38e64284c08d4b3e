using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Licences
{
    /// <summary>
    /// Clé "machine" : empreinte stable d'un ordinateur, propre à chaque logiciel.
    /// Le GUID système Windows est haché avec le code du logiciel :
    ///   • même PC + même logiciel → même code
    ///   • même PC + logiciel différent → code différent
    ///   • PC différent → code différent
    /// </summary>
    internal static class MachineId
    {
        /// <summary>GUID système Windows (MachineGuid) — stable tant que la machine n'est pas réinstallée</summary>
        public static string MachineGuid()
        {
            try
            {
                // The 64-bit view makes a 32-bit process read the same value as a 64-bit one.
                using (RegistryKey k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    string g = k == null ? null : k.GetValue("MachineGuid") as string;
                    // If the value is missing, the computer name is used. Lowercasing means the
                    // same GUID always gives the same code regardless of case.
                    return (g ?? System.Environment.MachineName).Trim().ToLowerInvariant();
                }
            }
            catch { return System.Environment.MachineName.ToLowerInvariant(); }
        }

        /// <summary>Empreinte du PC pour un produit donné (8 octets)</summary>
        public static byte[] Hash(string productCode, string machineGuid)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // Including the product code makes the codes differ per product on the same PC.
                // Only the first 8 of the 32 hash bytes are kept.
                byte[] d = sha.ComputeHash(Encoding.UTF8.GetBytes(productCode.ToUpperInvariant() + "|" + machineGuid.Trim().ToLowerInvariant()));
                byte[] r = new byte[8];
                Array.Copy(d, r, 8);
                return r;
            }
        }

        /// <summary>Code affiché au client : "A1B2-C3D4-E5F6-0708"</summary>
        public static string Format(byte[] h)
        {
            string s = BitConverter.ToString(h).Replace("-", "");
            // This expects 8 bytes, giving 16 hex digits in four groups of four.
            return s.Substring(0, 4) + "-" + s.Substring(4, 4) + "-" + s.Substring(8, 4) + "-" + s.Substring(12, 4);
        }

        /// <summary>Code saisi ou affiché → octets. Tolère espaces, tirets, casse. null si ce n'est pas un code machine.</summary>
        public static byte[] ParseCode(string code)
        {
            string c = (code ?? "").Trim().ToUpperInvariant();
            // These words map to all-zero bytes, which AnyPc treats as a multi-seat licence.
            if (c == "*" || c == "TOUS" || c == "MULTIPOSTE") return new byte[8];   // licence multiposte
            // Only hex digits are kept from the input, so separators disappear. Any count other
            // than 16 gives null.
            string hex = new string((code ?? "").Where(Uri.IsHexDigit).ToArray());
            if (hex.Length != 16) return null;
            byte[] h = new byte[8];
            for (int i = 0; i < 8; i++) h[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return h;
        }

        /// <summary>Code du PC courant pour un produit donné</summary>
        public static string ThisPc(string productCode) { return Format(Hash(productCode, MachineGuid())); }
    }
}
