// Stand-in for BBS.License, the maker's licence-key library, which no package registry serves.
// Only the members that this program calls are here. It writes key strings (the fields, scope
// hash and an HMAC over them under the given password), but it validates no key, ever:
// LoadKeyString refuses every key, its own included, so no key passes the licence check.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BBS.License
{
    /// <summary>One licence: its fields, the key string written from them, and reading a key.</summary>
    public class BBSLic
    {
        /// <summary>Limit1 value that means no limit.</summary>
        public const int Unlimited = -1;

        private byte[] _scopeHash = new byte[0];

        public DateTime ExpirationDate { get; set; }

        public bool IsTrial { get; set; }

        public int Limit1 { get; set; }

        public short ProductID { get; set; }

        public Version ProductVersion { get; set; }

        /// <summary>SHA-256 of the UTF-8 text.</summary>
        public static byte[] GetHash(string text)
        {
            using (var sha = SHA256.Create())
            {
                return sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty));
            }
        }

        /// <summary>Binds the licence to a scope (a host or repository name), kept as its hash.</summary>
        public void SetScopeHash(string scope)
        {
            _scopeHash = GetHash(scope);
        }

        /// <summary>True when the licence was bound to this scope by SetScopeHash.</summary>
        public bool MatchesScope(string scope)
        {
            return _scopeHash.SequenceEqual(GetHash(scope));
        }

        /// <summary>
        /// Writes the fields and the scope hash, followed by an HMAC-SHA256 of them keyed with the
        /// password, as upper-case hex in dash-separated groups of eight.
        /// </summary>
        public string GetKeyString(byte[] password)
        {
            byte[] body;
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                w.Write(ProductID);
                w.Write((ProductVersion ?? new Version(0, 0)).ToString());
                w.Write(ExpirationDate.ToBinary());
                w.Write(IsTrial);
                w.Write(Limit1);
                w.Write(_scopeHash.Length);
                w.Write(_scopeHash);
                w.Flush();
                body = ms.ToArray();
            }

            byte[] mac;
            using (var hmac = new HMACSHA256(password ?? new byte[0]))
            {
                mac = hmac.ComputeHash(body);
            }

            var hex = BitConverter.ToString(body.Concat(mac).ToArray()).Replace("-", string.Empty);
            var sb = new StringBuilder(hex.Length + hex.Length / 8);
            for (int i = 0; i < hex.Length; i += 8)
            {
                if (sb.Length > 0)
                    sb.Append('-');
                sb.Append(hex, i, Math.Min(8, hex.Length - i));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads a key into this licence. The maker's key format and signature are not known to
        /// this stand-in, so it accepts no key: it returns false and leaves the fields unchanged.
        /// </summary>
        public bool LoadKeyString(string key)
        {
            return false;
        }
    }
}
