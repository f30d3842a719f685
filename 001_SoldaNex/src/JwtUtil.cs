/*
 * Reads one claim from a JWT payload without checking its signature. It Base64URL-decodes the
 * second dot-separated segment, parses it as JSON and returns the claim as text, or null on any
 * failure.
 */
using System;
using System.Text;
using Newtonsoft.Json;

namespace SoldaNex
{
    internal static class JwtUtil
    {
        public static string ReadClaim(string jwt, string claimType)
        {
            try
            {
                if (string.IsNullOrEmpty(jwt)) return null;
                var parts = jwt.Split('.');
                if (parts.Length < 2) return null;
                // Base64URL decode
                var payloadJson = Encoding.UTF8.GetString(Base64UrlDecode(parts[1]));
                var obj = Newtonsoft.Json.Linq.JObject.Parse(payloadJson);
                var tok = obj[claimType];
                // A missing claim or a JSON null gives null. Objects and arrays come back as JSON
                // text.
                return tok?.Type == Newtonsoft.Json.Linq.JTokenType.Null ? null : tok?.ToString();
            }
            catch { return null; }
        }

        private static byte[] Base64UrlDecode(string input)
        {
            string s = input.Replace('-', '+').Replace('_', '/');
            // Restores the stripped padding: length 3 gets one '='. A remainder of 1 stays
            // unpadded, so decoding throws and ReadClaim returns null.
            switch (s.Length % 4)
            {
                case 2: s += "=="; break;
                case 3: s += "="; break;
            }
            return Convert.FromBase64String(s);
        }
    }
}
