/*
 * Computes a lowercase hex HMAC-SHA256 over a canonical JSON form of a payload. The payload is
 * serialized, reparsed into a node tree, and rewritten with object keys sorted and no whitespace,
 * so equal data gives equal bytes whatever the property order.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Collections.Generic;

namespace ClanPatch.Shared
{
    public static class Sig
    {
        static string SortValue(JsonNode? n)
        {
            if (n is JsonObject o)
            {
                var keys = new List<string>(o.Select(kv => kv.Key));
                // Ordinal sorting does not depend on culture, so "B" sorts before "a" on every
                // machine.
                keys.Sort(StringComparer.Ordinal);
                var parts = new List<string>();
                foreach (var k in keys)
                {
                    parts.Add(JsonSerializer.Serialize(k) + ":" + SortValue(o[k]));
                }
                return "{" + string.Join(",", parts) + "}";
            }
            if (n is JsonArray a)
            {
                var parts = new List<string>();
                foreach (var el in a)
                {
                    parts.Add(SortValue(el));
                }
                return "[" + string.Join(",", parts) + "]";
            }
            // Primitives: use JsonSerializer to preserve formatting
            return JsonSerializer.Serialize(n);
        }

        static string CanonicalJson(object value)
        {
            // The round trip through text gives a node tree that SortValue can reorder. A null
            // payload parses to a null node and canonicalizes as null.
            var json = JsonSerializer.Serialize(value);
            var node = JsonNode.Parse(json);
            return SortValue(node);
        }

        public static string Sign(object payload, string secret)
        {
            var canonical = CanonicalJson(payload);
            var bytes = Encoding.UTF8.GetBytes(canonical);
            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
            var sig = hmac.ComputeHash(bytes);
            var hex = new StringBuilder();
            // Two hex digits per byte turn the 32-byte hash into 64 characters.
            foreach (var b in sig) hex.Append(b.ToString("x2"));
            return hex.ToString();
        }
    }
}
