/*
 * Reads and replaces single values in INI text while leaving every other character as it was.
 * Decode picks UTF-16 from a byte-order mark and otherwise Latin-1, where each byte maps to one
 * char, so untouched text re-encodes to the same bytes. Encode chooses the encoding from the
 * original bytes, so a file keeps its form. TryFind locates a value's span, and Get and TrySet
 * read or splice that span.
 */
using System.Text;

namespace ClanPatch.Launcher.Services;

/// <summary>
/// Surgical editing of Unreal .ini files: lines outside the edited key are
/// copied unchanged.
/// </summary>
public static class IniText
{
    /// <summary>UTF-16 family → that encoding; otherwise Latin-1 (1 byte = 1 char, exact round trip).</summary>
    public static string Decode(byte[] bytes) => Encoding(bytes).GetString(bytes);

    public static byte[] Encode(string text, byte[] original) => Encoding(original).GetBytes(text);

    private static Encoding Encoding(byte[] b)
    {
        // GetString keeps the mark as U+FEFF in the text and GetBytes writes it back, so the mark
        // survives the round trip.
        if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) return System.Text.Encoding.Unicode;
        if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF) return System.Text.Encoding.BigEndianUnicode;
        return System.Text.Encoding.Latin1;
    }

    /// <summary>Value location [start,start+length) and enclosing section, both case-insensitive, whitespace-trimmed.</summary>
    public static bool TryFind(string text, string section, string key, out int start, out int length)
    {
        start = length = 0;
        int i = 0;
        // A leading mark would otherwise stop the first line from starting with '['.
        if (text.StartsWith('\uFEFF')) i = 1;                 // UTF-8 BOM decoded
        else if (text.StartsWith("\u00EF\u00BB\u00BF", StringComparison.Ordinal)) i = 3; // BOM bytes read via Latin-1

        bool inSection = false;
        while (i < text.Length)
        {
            // Lines end at '\r' or '\n'; further down, a "\r\n" pair is stepped over as one break.
            int eol = text.IndexOfAny(new[] { '\r', '\n' }, i);
            if (eol < 0) eol = text.Length;
            var line = text.AsSpan(i, eol - i);
            var t = line.TrimStart();
            if (t.Length > 0 && t[0] == '[')
            {
                int close = t.IndexOf(']');
                // Any header line ends the previous section, and a header without ']' or with
                // another name turns matching off. Names are trimmed, so "[ Video ]" matches
                // "Video".
                inSection = close > 0 && t[1..close].Trim().Equals(section, StringComparison.OrdinalIgnoreCase);
            }
            else if (inSection && t.Length > 0 && t[0] != ';')
            {
                // The '=' is searched for in the untrimmed line and the key is trimmed, so
                // indentation and spaces around '=' are ignored. Lines starting with ';' never
                // reach here, and the first matching key in the section wins.
                int eq = line.IndexOf('=');
                if (eq > 0 && line[..eq].Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                {
                    // Spaces and tabs around the value are left out of the span, so TrySet keeps
                    // the original spacing; "Fog = 0 " gives a one-char span over "0", and an
                    // empty value gives length 0.
                    int vs = eq + 1;
                    while (vs < line.Length && (line[vs] is ' ' or '\t')) vs++;
                    int ve = line.Length;
                    while (ve > vs && (line[ve - 1] is ' ' or '\t')) ve--;
                    start = i + vs;
                    length = ve - vs;
                    return true;
                }
            }
            if (eol >= text.Length) break;
            i = eol + (text[eol] == '\r' && eol + 1 < text.Length && text[eol + 1] == '\n' ? 2 : 1);
        }
        return false;
    }

    public static string? Get(string text, string section, string key)
    {
        if (!TryFind(text, section, key, out int s, out int len)) return null;
        return text.Substring(s, len);
    }

    public static bool TrySet(ref string text, string section, string key, string value)
    {
        if (!TryFind(text, section, key, out int s, out int len)) return false;
        // Only the value span is replaced; the key, the spacing and the line ending stay as they
        // were.
        text = text[..s] + value + text[(s + len)..];
        return true;
    }
}
