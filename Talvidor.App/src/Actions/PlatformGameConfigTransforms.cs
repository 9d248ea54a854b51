/*
 * Rewrites one game setting inside a settings file's raw bytes and rejects, with
 * InvalidDataException, any file or recipe that is not the exact expected shape. The quoted-INI
 * transformer decodes strict UTF-8, walks every line with bounded regexes, and overwrites a single
 * digit byte in a copy of the input. The Roblox transformer reads the XML in two passes, one with
 * limits and one that builds a tree with line info, then maps the token's line and column back
 * into the decoded text and splices in the new value. Each transformer reports the value it
 * replaced through its out parameter.
 */
namespace Talvidor.App.Actions;

using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

internal static class GameConfigOverwatchQuotedIni
{
    private const string Section = "Render.13";
    private const string Key = "VerticalSyncEnabled";
    /// <summary>
    /// Every regex call below gets this timeout; a timeout exception is not caught in this class.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Accepts exactly one edit, which sets Render.13/VerticalSyncEnabled to "0" or "1", and
    /// returns a copy of the input that differs in one byte.
    /// </summary>
    internal static byte[] Transform(byte[] original, IReadOnlyList<GameConfigEdit> edits, IReadOnlyList<GameConfigEdit>? requiredValues, out string[] values, bool allowGlobalSection)
    {
        values = new string[edits.Count];
        // Oversized files, more than one edit, required values and global-section mode are all
        // rejected before any parsing.
        if (original.Length > GameConfigFormat.MaxBytes || allowGlobalSection || edits.Count != 1 || requiredValues is { Count: > 0 }) throw Unsupported();
        var edit = edits[0];
        // AllowedValues must have length two and contain both "0" and "1", so it is exactly that
        // pair.
        if (edit.Section != Section || edit.Key != Key || edit.Value is not ("0" or "1") || edit.AllowedValues is not { Length: 2 } allowed || !allowed.Contains("0", StringComparer.Ordinal) || !allowed.Contains("1", StringComparer.Ordinal)) throw Unsupported();
        // The BOM length is kept in start so that the character position found later can be turned
        // back into a byte index in the original array.
        var start = original.AsSpan().StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }) ? 3 : 0;
        string text;
        try
        {
            // The throwing decoder raises DecoderFallbackException on invalid UTF-8, and that
            // exception becomes the unsupported-shape error.
            text = new UTF8Encoding(false, true).GetString(original, start, original.Length - start);
        }
        catch (DecoderFallbackException)
        {
            throw Unsupported();
        }
        // A second BOM character or any control character other than tab, LF or CR makes the file
        // unsupported.
        if (text.Any(c => c == '\uFEFF' || char.IsControl(c) && c is not ('\t' or '\n' or '\r'))) throw Unsupported();

        // Section names must be unique across the file, and key names must be unique within a
        // section; both comparisons ignore case.
        var sections = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string? section = null;
        // Character index of the setting's value digit in text; it stays -1 until the key is
        // found.
        int position = -1;
        // Splits text on CR and LF. Empty lines produce no match, so they never reach the checks
        // below.
        foreach (Match line in Regex.Matches(text, @"[^\r\n]+", RegexOptions.None, Timeout))
        {
            // Blank lines and lines holding only a ; or # comment are skipped.
            if (Regex.IsMatch(line.Value, @"^[ \t]*(?:[;#].*)?$", RegexOptions.None, Timeout)) continue;
            var sectionMatch = Regex.Match(line.Value, @"^[ \t]*\[([A-Za-z0-9_.-]+)\][ \t]*(?:[;#].*)?$", RegexOptions.None, Timeout);
            if (sectionMatch.Success)
            {
                section = sectionMatch.Groups[1].Value;
                if (!sections.Add(section)) throw Unsupported();
                keys.Clear();
                continue;
            }
            // Any other line must be key = "value" with no quote or backslash inside the value,
            // optionally followed by a comment. Keys that appear before the first section header
            // are rejected.
            var match = Regex.Match(line.Value, @"^[ \t]*([A-Za-z0-9_.-]+)[ \t]*=[ \t]*""([^""\\]*)""[ \t]*(?:[;#].*)?$", RegexOptions.None, Timeout);
            if (section is null || !match.Success) throw Unsupported();
            var key = match.Groups[1].Value;
            if (!keys.Add(key)) throw Unsupported();
            // The key is found ignoring case so that a differently cased spelling is rejected
            // instead of being passed over.
            if (key.Equals(Key, StringComparison.OrdinalIgnoreCase))
            {
                // The key must be spelled exactly, must sit in the exact section, and must appear
                // only once in the file.
                if (section != Section || key != Key || position >= 0) throw Unsupported();
                var value = match.Groups[2];
                if (value.Value is not ("0" or "1")) throw Unsupported();
                values[0] = value.Value;
                // value.Index is relative to the line, so the two are added. For example, a line
                // at index 40 reading VerticalSyncEnabled = "1" has its digit at 23, giving
                // position 63.
                position = line.Index + value.Index;
            }
        }
        if (position < 0) throw Unsupported();
        var transformed = (byte[])original.Clone();
        // The byte count of the text before position, plus the BOM length, gives the digit's byte
        // offset. Both the old and new values are one ASCII byte, so the file length does not
        // change.
        transformed[start + new UTF8Encoding(false, true).GetByteCount(text.AsSpan(0, position))] = (byte)edit.Value[0];
        return transformed;
    }

    private static InvalidDataException Unsupported() => new("This quoted game settings file or recipe has an unsupported or ambiguous shape. Existing files were kept.");
}

internal static class GameConfigRobloxXml
{
    private static readonly TimeSpan Timeout = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// Holds the strings "0" through "10" in order; both the edit's value and its AllowedValues are
    /// checked against this list.
    /// </summary>
    private static readonly string[] Levels = Enumerable.Range(0, 11).Select(level => level.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToArray();

    internal static byte[] Transform(byte[] original, IReadOnlyList<GameConfigEdit> edits, IReadOnlyList<GameConfigEdit>? requiredValues, out string[] values, bool allowGlobalSection)
    {
        // Stays empty unless the rewrite succeeds, and then holds the previous quality level.
        values = [];
        if (edits.Count != 1 || requiredValues is { Count: > 0 } || allowGlobalSection || edits[0].Section != "UserGameSettings" || edits[0].Key != "SavedQualityLevel" || !Levels.Contains(edits[0].Value, StringComparer.Ordinal) || edits[0].AllowedValues is not { } allowed || !allowed.SequenceEqual(Levels, StringComparer.Ordinal)) throw new InvalidDataException("The Roblox XML recipe is outside the supported preference contract.");
        int total = original.Length;
        // Empty or oversized files are rejected, as are files that start with a UTF-8 or UTF-16
        // BOM, so decoding always starts at byte zero.
        if (total is > GameConfigFormat.MaxBytes or 0
            || original.AsSpan().StartsWith(new byte[] { 0xEF, 0xBB, 0xBF })
            || original.AsSpan().StartsWith(new byte[] { 0xFF, 0xFE })
            || original.AsSpan().StartsWith(new byte[] { 0xFE, 0xFF })) throw Unsupported();
        var encoding = new UTF8Encoding(false, true);
        string text = encoding.GetString(original);
        var root = Parse(text).Root;
        // The root must be <roblox version="4"> with no other attributes and only elements,
        // comments or whitespace inside it.
        if (root is null || root.Name != "roblox" || root.Attributes().Count() != 1 || (string?)root.Attribute("version") != "4" || !Container(root)) throw Unsupported();
        var roots = root.Elements().ToArray();
        if (roots.Length != 1 || roots[0].Name != "Item") throw Unsupported();
        var item = roots[0];
        if (item.Attribute("class")?.Value != "UserGameSettings"
            || !Container(item)
            || item.Attributes().Any(attribute => attribute.Name != "class" && attribute.Name != "referent")
            || (item.Attribute("referent") is { } referent && !Regex.IsMatch(referent.Value, @"^[A-Za-z0-9_-]{1,128}$", RegexOptions.None, Timeout))) throw Unsupported();
        var properties = item.Elements().ToArray();
        if (properties.Length != 1 || properties[0].Name != "Properties" || properties[0].HasAttributes || !Container(properties[0])) throw Unsupported();
        var container = properties[0];
        // Every attribute in the document named "name", ignoring case, whose trimmed value matches
        // SavedQualityLevel ignoring case is collected. A near-duplicate anywhere therefore makes
        // the file ambiguous.
        var nameAttributes = root.Descendants().SelectMany(element => element.Attributes()).Where(attribute => attribute.Name.LocalName.Equals("name", StringComparison.OrdinalIgnoreCase) && attribute.Value.Trim().Equals("SavedQualityLevel", StringComparison.OrdinalIgnoreCase)).ToArray();
        if (nameAttributes.Length != 1) throw Unsupported();
        var attribute = nameAttributes[0];
        var token = attribute.Parent;
        // The single match must be spelled exactly and sit on a <token> directly under Properties,
        // and that token must contain only one text node holding a valid level.
        if (attribute.Name != "name" || attribute.Value != "SavedQualityLevel" || token?.Name != "token" || token.Parent != container || token.Attributes().Count() != 1 || token.Nodes().Count() != 1 || token.FirstNode?.NodeType != XmlNodeType.Text || !Levels.Contains(token.Value, StringComparer.Ordinal)) throw Unsupported();
        foreach (var element in container.Descendants())
        {
            // No element at any depth inside Properties may have more than eight attributes or
            // reuse a structural element name.
            if (element.Attributes().Count() > 8 || element.Name.LocalName.Equals("Item", StringComparison.OrdinalIgnoreCase) || element.Name.LocalName.Equals("Properties", StringComparison.OrdinalIgnoreCase) || element.Name.LocalName.Equals("roblox", StringComparison.OrdinalIgnoreCase)) throw Unsupported();
        }
        // Line info is present because Parse loads with SetLineInfo.
        if (token is not IXmlLineInfo info || !info.HasLineInfo()) throw Unsupported();
        int tokenStart = Offset(text, info.LineNumber, info.LinePosition);
        // The element's line position points at its name just after '<', so that character is
        // checked and then included by stepping back one.
        if (tokenStart <= 0 || text[tokenStart - 1] != '<') throw Unsupported();
        tokenStart--;
        int openingEnd = EndOfOpeningTag(text, tokenStart);
        // The raw opening tag must read exactly name="SavedQualityLevel" with either quote style;
        // extra attributes or an entity in the name both fail here.
        if (!Regex.IsMatch(text[tokenStart..(openingEnd + 1)], @"^<token\s+name\s*=\s*(['""])SavedQualityLevel\1\s*>$", RegexOptions.None, Timeout)) throw Unsupported();
        int valueStart = openingEnd + 1;
        int valueEnd = text.IndexOf('<', valueStart);
        // The raw text up to the next '<' must equal the parsed value, so a value written with a
        // character reference is rejected. The closing tag must follow at once.
        if (valueEnd < 0 || text[valueStart..valueEnd] != token.Value || !text.AsSpan(valueEnd).StartsWith("</token")) throw Unsupported();
        values = [token.Value];
        // Only the value text is replaced, so the byte length can change; for example, changing 9
        // to 10 adds one byte.
        return encoding.GetBytes(text[..valueStart] + edits[0].Value + text[valueEnd..]);
    }

    /// <summary>
    /// The first reader streams the whole input to enforce the node count, depth, namespace and
    /// node-type limits before any tree is built. The second reader loads the tree, keeping
    /// whitespace and line info.
    /// </summary>
    private static XDocument Parse(string text)
    {
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 2 * 1024 * 1024, MaxCharactersFromEntities = 1024 };
        try
        {
            using (var reader = XmlReader.Create(new StringReader(text), settings))
            {
                int nodes = 0;
                while (reader.Read())
                {
                    if (++nodes > 32768 || reader.Depth > 8 || reader.NamespaceURI.Length != 0 || reader.Prefix.Length != 0 || reader.NodeType is XmlNodeType.DocumentType or XmlNodeType.ProcessingInstruction or XmlNodeType.CDATA) throw Unsupported();
                    if (!reader.HasAttributes) continue;
                    while (reader.MoveToNextAttribute()) if (reader.NamespaceURI.Length != 0 || reader.Prefix.Length != 0) throw Unsupported();
                    // Moves the reader back from the attributes to the element so that the next
                    // Read continues from the element.
                    reader.MoveToElement();
                }
            }
            using var checkedReader = XmlReader.Create(new StringReader(text), settings);
            var document = XDocument.Load(checkedReader, LoadOptions.PreserveWhitespace | LoadOptions.SetLineInfo);
            var encoding = document.Declaration?.Encoding;
            // A declared encoding other than utf-8 is rejected because the text was already
            // decoded as UTF-8.
            if (encoding is not null && !encoding.Equals("utf-8", StringComparison.OrdinalIgnoreCase)) throw Unsupported();
            return document;
        }
        catch (XmlException error)
        {
            throw new InvalidDataException("The Roblox settings XML is malformed or outside the supported inferred schema.", error);
        }
    }

    /// <summary>
    /// True when the element holds only elements, comments or whitespace-only text.
    /// </summary>
    private static bool Container(XElement element) => element.Nodes().All(node => node is XElement or XComment || node is XText text && string.IsNullOrWhiteSpace(text.Value));
    private static int Offset(string text, int line, int column)
    {
        int offset = 0, current = 1;
        while (current < line)
        {
            while (offset < text.Length && text[offset] is not ('\n' or '\r')) offset++;
            if (offset >= text.Length) throw Unsupported();
            if (text[offset++] == '\r' && offset < text.Length && text[offset] == '\n') offset++;
            current++;
        }
        offset += column - 1;
        // A position at or past the end of the text means the line info does not fit this text.
        if (offset >= text.Length) throw Unsupported();
        return offset;
    }
    /// <summary>
    /// Returns the index of the first '&gt;' at or after start that lies outside a quoted attribute
    /// value, so a '&gt;' inside quotes does not end the tag.
    /// </summary>
    private static int EndOfOpeningTag(string text, int start)
    {
        char quote = '\0';
        for (int index = start; index < text.Length; index++)
        {
            char ch = text[index];
            if (quote != '\0') { if (ch == quote) quote = '\0'; continue; }
            if (ch is '"' or '\'') { quote = ch; continue; }
            if (ch == '>') return index;
        }
        // A tag with no closing '>' is unsupported.
        throw Unsupported();
    }

    private static InvalidDataException Unsupported() => new("This Roblox settings file does not match the supported inferred XML structure or canonical quality values. Existing files were kept.");
}
