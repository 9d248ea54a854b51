/*
 * Rewrites numeric settings in two game configuration formats: a restricted cvar XML layout and a
 * quoted key/value video file. Each Transform first checks the whole input against a narrow
 * grammar, then replaces only the value text of the targeted keys. Through values it reports the
 * value found for each edit, in edit order. Optional required values must already be present
 * unchanged. Any deviation in encoding, structure or recipe throws InvalidDataException before
 * output is built, so callers get either rewritten bytes or an exception, never a partial result.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Talvidor.App.Actions;

/// <summary>
/// Section is the enclosing namespace or block, Key the setting name and Value the replacement (for
/// required entries, the expected value); AllowedValues, when given, restricts both the current and
/// the new value.
/// </summary>
internal sealed record GameConfigEdit(string Section, string Key, string Value, string[]? AllowedValues = null);

internal static class GameConfigCvarXml
{
    /// <summary>
    /// Caps every regular-expression match in this class at 250 ms.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Edits and required values are merged into one rules array: indexes below edits.Count are
    /// edits and later indexes are guards. XmlReader validation runs before a hand-written scanner
    /// that records character offsets of attribute values, and the replacements are applied at the
    /// end.
    /// </summary>
    internal static byte[] Transform(byte[] original, IReadOnlyList<GameConfigEdit> edits, IReadOnlyList<GameConfigEdit>? requiredValues, out string[] values, bool allowGlobalSection)
    {
        values = new string[edits.Count];
        if (original.Length > GameConfigFormat.MaxBytes) throw Unsupported();
        // Rejects UTF-8, UTF-16 LE and UTF-16 BE byte-order marks.
        if (original.AsSpan().StartsWith(new byte[] { 0xef, 0xbb, 0xbf }) || original.AsSpan().StartsWith(new byte[] { 0xff, 0xfe }) || original.AsSpan().StartsWith(new byte[] { 0xfe, 0xff }))
            throw new InvalidDataException("Cvar XML configurations require UTF-8 text without a byte-order mark.");
        // With throwOnInvalidBytes set, malformed UTF-8 throws instead of being silently replaced.
        var encoding = new UTF8Encoding(false, true);
        var text = encoding.GetString(original);
        // Forbidding '&' rules out entity and character references, so raw attribute text equals
        // its decoded value and offsets can be patched directly.
        if (text.Contains('&') || text.Any(c => char.IsControl(c) && c is not '\t' and not '\n' and not '\r')) throw Unsupported();

        var rules = edits.Concat(requiredValues ?? []).ToArray();
        // Section/key pairs must be unique ignoring case; for example an edit ("Video","Fps") plus
        // a guard ("video","FPS") is rejected.
        if (allowGlobalSection || edits.Count == 0 || rules.Select(rule => (rule.Section.ToUpperInvariant(), rule.Key.ToUpperInvariant())).Distinct().Count() != rules.Length)
            throw new InvalidDataException("The cvar XML recipe is empty or ambiguous.");
        // Every value must be ASCII digits, and an allowed list must hold 1 to 16 numeric entries
        // that include the target value.
        foreach (var edit in rules)
            if (!Identifier(edit.Section) || !Identifier(edit.Key) || !Number(edit.Value) || edit.AllowedValues is { } allowedValues && (allowedValues.Length > 16 || allowedValues.Length == 0 || !allowedValues.Contains(edit.Value, StringComparer.Ordinal) || allowedValues.Any(value => !Number(value))))
                throw new InvalidDataException("The cvar XML recipe contains an unsupported assignment.");

        ValidateXml(text);
        // Per-rule match counts; each must end at exactly 1.
        var counts = new int[rules.Length];
        // Namespace names already seen, compared ignoring case so duplicates differing only in
        // case are rejected.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Pending replacements as (offset in text, old length, new value).
        var changes = new List<(int Index, int Length, string Value)>();
        // Stack of open element names, used to enforce body > namespace > cvar nesting.
        var elements = new List<string>();
        string? currentNamespace = null;
        var bodies = 0;
        var index = 0;
        // At top level only whitespace, comments, the declaration and tags are accepted; any other
        // text is rejected where a '<' is required.
        while (index < text.Length)
        {
            if (char.IsWhiteSpace(text[index])) { index++; continue; }
            if (text.AsSpan(index).StartsWith("<!--")) { var end = text.IndexOf("-->", index + 4, StringComparison.Ordinal); if (end < 0) throw Unsupported(); index = end + 3; continue; }
            if (text.AsSpan(index).StartsWith("<?xml"))
            {
                var end = text.IndexOf("?>", index + 5, StringComparison.Ordinal);
                // The declaration is allowed only at offset 0, with version 1.0 and an optional
                // utf-8 encoding.
                if (index != 0 || end < 0 || !Regex.IsMatch(text[index..(end + 2)], @"^<\?xml\s+version\s*=\s*([""'])1\.0\1(?:\s+encoding\s*=\s*([""'])utf-8\2)?\s*\?>$", RegexOptions.IgnoreCase, Timeout)) throw Unsupported();
                index = end + 2; continue;
            }
            if (text[index] != '<') throw Unsupported();
            index++;
            var closing = index < text.Length && text[index] == '/';
            if (closing) index++;
            var element = ReadName(text, ref index);
            var attributes = new Dictionary<string, AttributeSpan>(StringComparer.Ordinal);
            var selfClosing = false;
            while (true)
            {
                // Comparing with before forces whitespace ahead of each attribute, so a tag like
                // <cvar name="a"value="1"/> is rejected.
                var before = index;
                SkipSpace(text, ref index);
                if (index >= text.Length) throw Unsupported();
                if (text[index] == '>') { index++; break; }
                if (text[index] == '/' && index + 1 < text.Length && text[index + 1] == '>') { index += 2; selfClosing = true; break; }
                // Closing tags may not carry attributes.
                if (closing || index == before) throw Unsupported();
                var name = ReadName(text, ref index);
                SkipSpace(text, ref index);
                if (index >= text.Length || text[index++] != '=') throw Unsupported();
                SkipSpace(text, ref index);
                if (index >= text.Length || text[index] is not ('"' or '\'')) throw Unsupported();
                var quote = text[index++];
                var start = index;
                // Attribute values may not contain '<' or any control character, including tab and
                // newline.
                while (index < text.Length && text[index] != quote)
                    if (text[index] is '<' || char.IsControl(text[index])) throw Unsupported(); else index++;
                // Duplicate attribute names are rejected; the stored start is the character offset
                // of the value text.
                if (index >= text.Length || !attributes.TryAdd(name, new AttributeSpan(text[start..index], start))) throw Unsupported();
                index++;
            }

            if (closing)
            {
                // A closing tag must match the innermost open element.
                if (attributes.Count != 0 || selfClosing || elements.Count == 0 || elements[^1] != element) throw Unsupported();
                elements.RemoveAt(elements.Count - 1);
                if (element is "namespace") currentNamespace = null;
                continue;
            }

            if (element is "body")
            {
                // body must be the single root element and must not be self-closing.
                if (elements.Count != 0 || ++bodies != 1 || selfClosing || attributes.Count != 0) throw Unsupported();
            }
            else if (element is "namespace")
            {
                // A namespace sits directly under body, with only a name attribute that is unique
                // ignoring case.
                if (elements.Count != 1 || elements[0] != "body" || selfClosing || attributes.Count != 1 || !attributes.TryGetValue("name", out var attribute) || !NamespaceName(attribute.Value) || !names.Add(attribute.Value)) throw Unsupported();
                currentNamespace = attribute.Value;
            }
            else if (element is "cvar")
            {
                // A cvar must be self-closing inside body > namespace and carry exactly name and
                // value.
                if (elements.Count != 2 || elements[0] != "body" || elements[1] != "namespace" || !selfClosing || attributes.Count != 2 || !attributes.TryGetValue("name", out var attribute) || !attributes.TryGetValue("value", out var value) || !Identifier(attribute.Value)) throw Unsupported();
                // Every rule is checked. A cvar whose name matches a rule key ignoring case must
                // match it exactly, sit in that rule's section and have a numeric, allowed value;
                // otherwise the whole file is rejected.
                for (var matching = 0; matching < rules.Length; matching++)
                {
                    var edit = rules[matching];
                    if (!attribute.Value.Equals(edit.Key, StringComparison.OrdinalIgnoreCase)) continue;
                    if (attribute.Value != edit.Key || currentNamespace != edit.Section || !Number(value.Value) || edit.AllowedValues != null && !edit.AllowedValues.Contains(value.Value, StringComparer.Ordinal)) throw Unsupported();
                    counts[matching]++;
                    // Guard rules only compare the existing value and are never rewritten.
                    if (matching >= edits.Count)
                    {
                        if (value.Value != edit.Value) throw new InvalidDataException("The game configuration version or schema is unsupported.");
                        continue;
                    }
                    values[matching] = value.Value;
                    changes.Add((value.Start, value.Value.Length, edit.Value));
                }
            }
            else throw Unsupported();
            if (!selfClosing) elements.Add(element);
        }

        if (bodies != 1 || elements.Count != 0 || counts.Any(count => count != 1)) throw new InvalidDataException("The expected game settings are missing or duplicated. Open the game's settings once, then scan again.");
        var output = new StringBuilder(text);
        // Replacing from the highest offset down keeps lower offsets valid. For example, swapping
        // "60" at 100 for "144" shifts only text after offset 100.
        foreach (var change in changes.OrderByDescending(change => change.Index)) output.Remove(change.Index, change.Length).Insert(change.Index, change.Value);
        // Output is re-encoded as UTF-8 without a byte-order mark, matching the accepted input.
        return encoding.GetBytes(output.ToString());
    }

    private static void ValidateXml(string text)
    {
        try
        {
            // DTDs are prohibited and entity expansion is capped at one character. Depth,
            // namespace prefixes, CDATA, processing instructions and doctype nodes are rejected,
            // and XmlException is rewrapped as InvalidDataException.
            using var reader = System.Xml.XmlReader.Create(new StringReader(text), new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 2 * 1024 * 1024, MaxCharactersFromEntities = 1 });
            while (reader.Read())
                if (reader.Depth > 3 || reader.NamespaceURI.Length != 0 || reader.Prefix.Length != 0
                    || reader.NodeType is System.Xml.XmlNodeType.CDATA or System.Xml.XmlNodeType.ProcessingInstruction or System.Xml.XmlNodeType.DocumentType)
                    throw Unsupported();
        }
        catch (System.Xml.XmlException exception) { throw new InvalidDataException("The game configuration contains unsupported or malformed XML.", exception); }
    }

    private static void SkipSpace(string text, ref int index) { while (index < text.Length && text[index] is ' ' or '\t' or '\r' or '\n' or '\f' or '\v') index++; }
    /// <summary>
    /// Reads ASCII letters, digits and underscores; an empty name or one starting with a digit
    /// fails Identifier.
    /// </summary>
    private static string ReadName(string text, ref int index)
    {
        var start = index;
        while (index < text.Length && (char.IsAsciiLetterOrDigit(text[index]) || text[index] == '_')) index++;
        var value = text[start..index];
        if (!Identifier(value)) throw Unsupported();
        return value;
    }
    private static bool Identifier(string value) => Regex.IsMatch(value, @"^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.None, Timeout);
    /// <summary>
    /// Allows inner spaces, up to 128 characters, starting with a letter or underscore, with no
    /// leading or trailing whitespace.
    /// </summary>
    private static bool NamespaceName(string value) => value == value.Trim() && Regex.IsMatch(value, @"^[A-Za-z_][A-Za-z0-9_ ]{0,127}$", RegexOptions.None, Timeout);
    /// <summary>
    /// Unsigned ASCII digits only, with no length limit.
    /// </summary>
    private static bool Number(string value) => Regex.IsMatch(value, "^[0-9]+$", RegexOptions.None, Timeout);
    private static InvalidDataException Unsupported() => new("This game settings XML contains unsupported structure, values or formatting. Existing files were kept.");

    private sealed record AttributeSpan(string Value, int Start);
}
internal static class GameConfigDotaVideo
{
    /// <summary>
    /// Name of the single outer quoted block.
    /// </summary>
    private const string Root = "video.cfg";
    private const string OwnedKey = "setting.mat_vsync";

    /// <summary>
    /// The recipe is fixed: one edit toggling OwnedKey between "0" and "1" and exactly two guards,
    /// Version = "0" and setting.version = "1". The guards' shape is checked here, while their
    /// values in the file are checked by hard-coded comparisons in the loop.
    /// </summary>
    internal static byte[] Transform(byte[] original, IReadOnlyList<GameConfigEdit> edits, IReadOnlyList<GameConfigEdit>? requiredValues, out string[] values, bool allowGlobalSection)
    {
        values = new string[edits.Count];
        if (original.Length > GameConfigFormat.MaxBytes) throw Unsupported();
        if (allowGlobalSection || edits.Count != 1 || requiredValues is not { Count: 2 }
            || requiredValues.Any(guard => guard.Section != Root || guard.AllowedValues != null)
            || requiredValues.Count(guard => guard.Key == "Version" && guard.Value == "0") != 1
            || requiredValues.Count(guard => guard.Key == "setting.version" && guard.Value == "1") != 1)
            throw Unsupported();
        var edit = edits[0];
        // AllowedValues must be exactly "0" and "1" in either order.
        if (edit.Section != Root || edit.Key != OwnedKey || edit.Value is not ("0" or "1") || edit.AllowedValues is not ["0", "1"] and not ["1", "0"] || !edit.AllowedValues.Contains("0", StringComparer.Ordinal) || !edit.AllowedValues.Contains("1", StringComparer.Ordinal)) throw Unsupported();
        if (original.AsSpan().StartsWith(new byte[] { 0xff, 0xfe }) || original.AsSpan().StartsWith(new byte[] { 0xfe, 0xff })) throw Unsupported();
        // A UTF-8 byte-order mark is tolerated; offset keeps later byte positions relative to the
        // original array.
        var offset = original.AsSpan().StartsWith(new byte[] { 0xef, 0xbb, 0xbf }) ? 3 : 0;
        var encoding = new UTF8Encoding(false, true);
        string text;
        try { text = encoding.GetString(original, offset, original.Length - offset); }
        catch (DecoderFallbackException) { throw Unsupported(); }
        if (text.Any(character => char.IsControl(character) && character is not '\t' and not '\n' and not '\r')) throw Unsupported();

        var reader = new Reader(text);
        // Expected shape: "video.cfg" { "key" "value" ... }.
        if (reader.Quoted().Value != Root) throw Unsupported();
        reader.Symbol('{');
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var edited = -1;
        var hasVersion = false;
        var hasSettingVersion = false;
        while (!reader.AtClose())
        {
            var key = reader.Quoted();
            // Keys must be non-empty, unpadded and unique ignoring case, so the owned key is found
            // at most once.
            if (key.Value.Length == 0 || key.Value.Trim() != key.Value || !names.Add(key.Value)) throw Unsupported();
            var value = reader.Quoted();
            if (key.Value.Equals("Version", StringComparison.OrdinalIgnoreCase))
            {
                if (key.Value != "Version" || value.Value != "0") throw Unsupported();
                hasVersion = true;
            }
            if (key.Value.Equals("setting.version", StringComparison.OrdinalIgnoreCase))
            {
                if (key.Value != "setting.version" || value.Value != "1") throw Unsupported();
                hasSettingVersion = true;
            }
            if (!key.Value.Equals(OwnedKey, StringComparison.OrdinalIgnoreCase)) continue;
            if (key.Value != OwnedKey || value.Value is not ("0" or "1")) throw Unsupported();
            values[0] = value.Value;
            // Character offset of the owned value's first character.
            edited = value.Start;
        }
        reader.Symbol('}');
        reader.End();
        if (edited < 0 || !hasVersion || !hasSettingVersion) throw Unsupported();
        // The value is a single ASCII digit, so one byte is patched in a copy. Its index is the
        // BOM length plus the UTF-8 byte count of the preceding text; for example 3 + 40 ASCII
        // characters gives 43. Non-ASCII text before it makes the byte count exceed the character
        // count.
        var copy = (byte[])original.Clone();
        var index = offset + encoding.GetByteCount(text.AsSpan(0, edited));
        copy[index] = (byte)edit.Value[0];
        return copy;
    }

    private static InvalidDataException Unsupported() => new("This Dota video settings file or recipe has an unsupported or ambiguous shape. Existing files were kept.");

    /// <summary>
    /// Forward-only cursor; each operation first skips whitespace and // comments.
    /// </summary>
    internal sealed class Reader(string text)
    {
        private int index;

        internal (string Value, int Start) Quoted()
        {
            Skip();
            if (index >= text.Length || text[index++] != '"') throw Unsupported();
            var start = index;
            while (index < text.Length && text[index] != '"')
            {
                // Quoted text may not contain backslashes, control characters or U+FEFF, so no
                // escapes need decoding.
                if (text[index] == '\\' || char.IsControl(text[index]) || text[index] == '\uFEFF') throw Unsupported();
                index++;
            }
            if (index == text.Length) throw Unsupported();
            var value = text[start..index++];
            // After the closing quote must come end of text, whitespace, a brace or a comment, so
            // adjacent strings like "a""b" are rejected.
            if (index < text.Length && text[index] is not ('\t' or '\n' or '\r' or ' ' or '{' or '}') && !text.AsSpan(index).StartsWith("//")) throw Unsupported();
            return (value, start);
        }

        internal void Symbol(char symbol)
        {
            Skip();
            if (index >= text.Length || text[index++] != symbol) throw Unsupported();
        }

        internal bool AtClose()
        {
            Skip();
            // Reaching the end before the closing brace is an error.
            if (index == text.Length) throw Unsupported();
            return text[index] == '}';
        }

        /// <summary>
        /// Only whitespace and comments may follow the final brace.
        /// </summary>
        internal void End() { Skip(); if (index != text.Length) throw Unsupported(); }

        private void Skip()
        {
            while (index < text.Length)
                if (text[index] is ' ' or '\t' or '\r' or '\n' or '\f' or '\v') index++;
                else if (text.AsSpan(index).StartsWith("//")) { index += 2; while (index < text.Length && text[index] is not ('\r' or '\n')) index++; }
                else break;
        }
    }
}
