/*
 * Rewrites one quoted value in an Apex videoconfig.txt and keeps every other byte unchanged. The
 * recipe must be a single edit of VideoConfig/setting.r_lod_switch_scale with allowed values of
 * exactly 0.6, 0.8 and 1. The file must be strict UTF-8 with an optional BOM. Reader then parses
 * it as one quoted root name followed by a braced list of quoted name/value pairs. The character
 * offset of the owned value becomes a byte offset, and the new value's bytes are spliced in at
 * that point. Any deviation from this shape throws the same Unsupported error.
 */
using System.IO;
using System.Text;

namespace Talvidor.App.Actions;


/// <summary>Replaces only Apex's audited LOD scale token in a one-section local videoconfig.txt.</summary>
internal static class GameConfigApexVideo
{
    private const string Root = "VideoConfig", OwnedKey = "setting.r_lod_switch_scale";

    internal static byte[] Transform(byte[] original, IReadOnlyList<GameConfigEdit> edits, IReadOnlyList<GameConfigEdit>? requiredValues, out string[] values, bool allowGlobalSection)
    {
        values = new string[edits.Count];
        // Requiring three allowed values that contain all three constants means the set is exactly
        // those values, with no duplicates.
        if (original.Length > GameConfigFormat.MaxBytes || allowGlobalSection || edits.Count != 1 || requiredValues?.Count > 0 || edits[0] is not { Section: Root, Key: OwnedKey } owned || !Allowed(owned.Value) || owned.AllowedValues is not { Length: 3 } allowed || !allowed.Contains(Low) || !allowed.Contains(Medium) || !allowed.Contains(High)) throw Unsupported();
        // UTF-16 byte-order marks are rejected before decoding.
        if (original.AsSpan().StartsWith((ReadOnlySpan<byte>)[0xFF, 0xFE]) || original.AsSpan().StartsWith((ReadOnlySpan<byte>)[0xFE, 0xFF])) throw Unsupported();
        int bom = original.AsSpan().StartsWith((ReadOnlySpan<byte>)[0xEF, 0xBB, 0xBF]) ? 3 : 0;
        // throwOnInvalidBytes is true, so malformed UTF-8 raises DecoderFallbackException, which
        // is turned into Unsupported.
        UTF8Encoding encoding = new(false, true);
        string text;
        try { text = encoding.GetString(original, bom, original.Length - bom); }
        catch (DecoderFallbackException) { throw Unsupported(); }
        if (text.Any(character => char.IsControl(character) && character is not '\t' and not '\n' and not '\r')) throw Unsupported();
        Reader reader = new(text);
        if (reader.Quoted().Item1 != Root) throw Unsupported();
        reader.Symbol('{');
        HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
        int position = -1;
        while (!reader.AtClose())
        {
            string name = reader.Quoted().Item1;
            // Names must be non-empty, have no surrounding whitespace and be unique without regard
            // to case, so the owned key cannot appear twice.
            if (name.Length == 0 || name.Trim() != name || !names.Add(name)) throw Unsupported();
            (string raw, int at) value = reader.Quoted();
            // A case-variant spelling of the owned key is rejected rather than edited.
            if (name.Equals(OwnedKey, StringComparison.OrdinalIgnoreCase)) { if (name != OwnedKey || !Allowed(value.raw)) throw Unsupported(); values[0] = value.raw; position = value.at; }
        }
        reader.Symbol('}'); reader.End();
        if (position < 0) throw Unsupported();
        // Every allowed value is ASCII, so its character length equals its byte length. Replacing
        // "0.6" with "1", for example, makes the result two bytes shorter.
        int start = bom + encoding.GetByteCount(text.AsSpan(0, position)); int oldLength = values[0]!.Length;
        int newLength = original.Length - oldLength + edits[0].Value.Length;
        if (newLength > GameConfigFormat.MaxBytes) throw Unsupported();
        byte[] result = new byte[newLength];
        original.AsSpan(0, start).CopyTo(result);
        encoding.GetBytes(edits[0].Value.AsSpan(), result.AsSpan(start, edits[0].Value.Length));
        original.AsSpan(start + oldLength).CopyTo(result.AsSpan(start + edits[0].Value.Length));
        return result;
    }

    private static bool Allowed(string value) => value is Low or Medium or High;
    private const string Low = "0.6", Medium = "0.8", High = "1";
    private static InvalidDataException Unsupported() => new("This Apex video settings file or recipe has an unsupported or ambiguous shape. Existing files were kept.");
    private sealed class Reader
    {
        private readonly string text; private int index;
        public Reader(string text) => this.text = text;
        internal (string, int) Quoted()
        {
            // Quoted returns the text between the quotes together with the character index of its
            // first character, which is used as the splice point.
            Skip(); if (index >= text.Length || text[index++] is not '"') throw Unsupported(); int start = index;
            // Backslashes, BOM characters and control characters are rejected inside quotes, so no
            // escape sequences need interpreting.
            while (index < text.Length && text[index] is not '"') { if (text[index] is '\\' or '\uFEFF' || char.IsControl(text[index])) throw Unsupported(); index++; }
            if (index == text.Length) throw Unsupported(); string value = text[start..index++];
            // KeyValues scalars cannot be followed by bare or quoted text after the closing quote.
            if (index < text.Length && text[index] is not ('\t' or '\n' or '\r' or ' ' or '{' or '}') && !text.AsSpan(index).StartsWith("//")) throw Unsupported();
            return (value, start);
        }
        internal void Symbol(char symbol) { Skip(); if (index >= text.Length || text[index++] != symbol) throw Unsupported(); }
        /// <summary>
        /// Reaching the end of the text while looking for an entry or a close brace means the root
        /// block never closed.
        /// </summary>
        internal bool AtClose() { Skip(); if (index == text.Length) throw Unsupported(); return text[index] == '}'; }
        internal void End() { Skip(); if (index != text.Length) throw Unsupported(); }
        private void Skip()
        {
            while (index < text.Length)
            {
                if (text[index] is '\t' or '\n' or '\r' or ' ') { index++; continue; }
                if (!text.AsSpan(index).StartsWith("//")) break;
                // A // comment runs up to, but not including, the next line break.
                index += 2; while (index < text.Length && text[index] is not ('\n' or '\r')) index++;
            }
        }
    }
}
