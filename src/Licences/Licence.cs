using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Licences
{
    /// <summary>
    /// Clé de licence : bloc de 18 octets (payload binaire) suivi d'une signature ECDSA P-256 de 64 octets,
    /// encodé en Base32 et précédé du préfixe du produit.
    /// Les dates sont des jours depuis le 1er janvier 2024.
    /// </summary>
    internal sealed class Product
    {
        public byte Id;
        public string Code, Name, Prefix;
        public static readonly Product[] All = new[]
        {
            new Product { Id = 1, Code = "PDFDESK",  Name = "PdfDesk",  Prefix = "PDFD" },
            new Product { Id = 2, Code = "OPTICARE", Name = "OptiCare PC", Prefix = "OPTI" },
        };
        public static Product ById(int id) { return All.FirstOrDefault(p => p.Id == id); }
        public static Product ByCode(string c) { return All.FirstOrDefault(p => string.Equals(p.Code, c, StringComparison.OrdinalIgnoreCase)); }
    }

    internal sealed class LicenceData
    {
        public Product Product;
        public uint Serial;
        public DateTime Issued;           // date de création (jour)
        public DateTime? Expires;         // null = licence à vie
        /// <summary>Empreinte 8 octets du PC (MachineId.Hash). Toutes à zéro = multiposte.</summary>
        public byte[] Machine = new byte[8];
        public static readonly DateTime Epoch = new DateTime(2024, 1, 1);

        /// <summary>Octets signés : version, produit, n° de série, date de création, date d'expiration (0 si à vie), puis l'empreinte du PC.</summary>
        public byte[] Payload()
        {
            // Layout: [0] version 1, [1] product Id, [2..5] serial big-endian, [6..7] issued days,
            // [8..9] expiry days (0 = lifetime), [10..17] machine hash. Parse reads the same
            // offsets.
            byte[] p = new byte[18];
            p[0] = 1;
            p[1] = Product.Id;
            p[2] = (byte)(Serial >> 24); p[3] = (byte)(Serial >> 16); p[4] = (byte)(Serial >> 8); p[5] = (byte)Serial;
            // Day counts are cut to 16 bits, so a date before Epoch or more than 65535 days after
            // it wraps.
            ushort issuedDays = (ushort)(Issued.Date - Epoch).TotalDays;
            // An expiry falling on Epoch itself encodes as 0 and reads back as lifetime.
            ushort expiresDays = Expires.HasValue ? (ushort)(Expires.Value.Date - Epoch).TotalDays : (ushort)0;
            p[6] = (byte)(issuedDays >> 8); p[7] = (byte)issuedDays;
            p[8] = (byte)(expiresDays >> 8); p[9] = (byte)expiresDays;
            Buffer.BlockCopy(Machine, 0, p, 10, 8);
            return p;
        }

        public byte[] Signature;          // 64 octets, R||S ECDSA P-256

        public string ToKey()
        {
            byte[] all = Payload().Concat(Signature).ToArray();
            string b32 = Base32.Encode(all);
            StringBuilder sb = new StringBuilder(Product.Prefix);
            // The text is the prefix followed by dash-separated groups of five. 82 bytes are 656
            // bits, which makes 132 characters: 26 full groups and a last group of 2.
            for (int i = 0; i < b32.Length; i += 5) sb.Append('-').Append(b32.Substring(i, Math.Min(5, b32.Length - i)));
            return sb.ToString();
        }

        public static LicenceData Parse(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return null;
            string s = key.Trim().ToUpperInvariant();
            // Only the first matching prefix is removed. The product is then taken from byte 1,
            // not from the prefix.
            foreach (var p in Product.All) { string px = p.Prefix + "-"; if (s.StartsWith(px)) { s = s.Substring(px.Length); break; } }
            byte[] b = Base32.Decode(s);
            // Exactly 82 bytes (18 + 64) with version byte 1 are required.
            if (b == null || b.Length != 82 || b[0] != 1) return null;   // 18 + 64
            LicenceData d = new LicenceData { Product = Product.ById(b[1]) };
            if (d.Product == null) return null;
            d.Serial = ((uint)b[2] << 24) | ((uint)b[3] << 16) | ((uint)b[4] << 8) | b[5];
            d.Issued = Epoch.AddDays((b[6] << 8) | b[7]);
            int exp = (b[8] << 8) | b[9];
            d.Expires = exp == 0 ? (DateTime?)null : Epoch.AddDays(exp);
            Buffer.BlockCopy(b, 10, d.Machine, 0, 8);
            // The signature is bytes 18..81.
            d.Signature = b.Skip(18).ToArray();   // 64 octets, R||S ECDSA P-256
            return d;
        }

        /// <summary>Vérifie la signature ECDSA P-256 avec la clé publique (X, Y)</summary>
        public bool Verify(byte[] pubX, byte[] pubY)
        {
            try
            {
                // Payload() is rebuilt from the fields, so any change to a field makes
                // verification fail. Exceptions, such as badly sized key coordinates, count as
                // failure.
                using (ECDsa e = ECDsa.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = pubX, Y = pubY } }))
                    return e.VerifyData(Payload(), Signature, HashAlgorithmName.SHA256);
            }
            catch { return false; }
        }

        /// <summary>Code imprimable du PC pour lequel la licence a été créée. Vide si l'empreinte n'a pas 8 octets.</summary>
        public string MachineCode { get { return Machine.Length == 8 ? MachineId.Format(Machine) : ""; } }

        /// <summary>Licence utilisable sur n'importe quel PC</summary>
        public bool AnyPc { get { return Machine.Length == 8 && Machine.All(b => b == 0); } }

        /// <summary>Cette licence a été créée pour ce poste ? (sinon : elle ne déverrouille pas le logiciel)</summary>
        public bool FitsPc(string code) { return AnyPc || MachineCode == code; }
    }

    internal static class Base32
    {
        const string A = "0123456789ABCDEFGHJKMNPQRSTVWXYZ"; // sans I, L, O, U (Crockford-like)
        public static string Encode(byte[] data)
        {
            StringBuilder sb = new StringBuilder();
            int buffer = 0, bits = 0;
            foreach (byte x in data)
            {
                buffer = (buffer << 8) | x; bits += 8;
                // Bits are emitted most significant first, 5 per character.
                while (bits >= 5) { sb.Append(A[(buffer >> (bits - 5)) & 31]); bits -= 5; }
            }
            // Leftover bits are padded with zeros on the right to fill the last character.
            if (bits > 0) sb.Append(A[(buffer << (5 - bits)) & 31]);
            return sb.ToString();
        }
        public static byte[] Decode(string s)
        {
            List<byte> o = new List<byte>();
            int buffer = 0, bits = 0;
            foreach (char c in s) {
                char x = char.ToUpperInvariant(c);
                if (x == '-' || char.IsWhiteSpace(x)) continue;
                if (x == 'O') x = '0'; else if (x == 'I' || x == 'L') x = '1';   // erreurs courantes à la saisie
                int v = A.IndexOf(x); if (v < 0) return null;
                buffer = (buffer << 5) | v; bits += 5;
                // Only complete bytes are emitted and trailing padding bits are dropped, so 132
                // characters decode back to 82 bytes.
                if (bits >= 8) { o.Add((byte)(buffer >> (bits - 8))); bits -= 8; buffer &= (1 << bits) - 1; }
            }
            return o.ToArray();
        }
    }
}
