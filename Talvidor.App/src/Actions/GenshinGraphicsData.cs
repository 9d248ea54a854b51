/*
 * Reads and edits a registry binary value that holds a JSON object, optionally ending in a NUL
 * byte, whose graphicsData and globalPerfData members are themselves JSON objects stored as
 * strings. Parse checks the whole structure and builds a token tree with byte offsets. It then
 * maps the VSync value token and index token (key/entryType 7) back to byte ranges in the outer
 * buffer. Target rewrites just those two one-byte ranges to value 1 and index 0. Restore writes
 * the original bytes back only if the current tokens still match either the original or the
 * applied state.
 */
using System.IO;
using System.Text;
using System.Text.Json;

namespace Talvidor.App.Actions;

internal static class GenshinGraphicsData
{
    private const uint RegBinary = 3;
    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
    private static byte[] Bytes(Pair pair, (int Start, int End) span) => pair.Bytes[span.Start..span.End];
    /// <summary>
    /// Parse calls this again, so every public entry point rejects non-binary, null, empty or
    /// oversized values before any JSON is read.
    /// </summary>
    internal static void ValidateRaw(RawRegistryValue raw)
    {
        if (raw.Type != RegBinary || raw.Bytes is null) throw new InvalidDataException("Genshin settings require an existing REG_BINARY value.");
        var length = Convert.FromBase64String(raw.Bytes).Length;
        if (length is > NativeUserRegistryStore.MaxBytes or 0) throw new InvalidDataException("Genshin registry value exceeds supported size.");
    }
    internal static bool IsOff(RawRegistryValue raw) => Parse(raw).Value is 1;
    internal static RawRegistryValue Target(RawRegistryValue raw)
    {
        var pair = Parse(raw);
        // Returning the input unchanged lets Restore tell, through original equalling applied,
        // that apply made no edit.
        if (pair.Value is 1) return raw;
        // Both replacements are one byte, matching the one-byte tokens Parse requires, so the
        // buffer length and every other byte are kept. Example: value 2 with index 1 becomes value
        // 1 with index 0.
        return Raw(Patch(pair, [(pair.Graphics, "1"u8.ToArray()), (pair.Perf, "0"u8.ToArray())]));
    }
    internal static RawRegistryValue Restore(RawRegistryValue current, RawRegistryValue original, RawRegistryValue applied)
    {
        var cur = Parse(current); var old = Parse(original); var target = Parse(applied);
        // Recomputing Target from the saved original checks that the saved original and applied
        // values belong together.
        if (Target(original) != applied) throw new InvalidDataException("Genshin applied data does not match the saved recipe.");
        // When apply made no edit there is nothing to undo, so the current value is returned
        // untouched.
        if (original == applied) return current;
        if (cur.Version != old.Version) throw new InvalidOperationException("Restore blocked: Genshin graphics schema version changed. The restore record was kept.");
        // The current value may equal the original or the applied one; any other value means
        // another writer changed it.
        if (cur.Value != old.Value && cur.Value != target.Value)
            throw new InvalidOperationException("Restore blocked: Genshin VSync changed outside TALVIDOR. The current value and restore record were kept.");
        // Each span is read from its own buffer, because the three buffers can differ in layout
        // elsewhere.
        foreach (var (currentSpan, originalSpan, appliedSpan) in new[] { (cur.Graphics, old.Graphics, target.Graphics), (cur.Perf, old.Perf, target.Perf) })
            if (!Bytes(cur, currentSpan).SequenceEqual(Bytes(old, originalSpan)) && !Bytes(cur, currentSpan).SequenceEqual(Bytes(target, appliedSpan)))
                throw new InvalidOperationException("Restore blocked: a Genshin VSync token was rewritten externally. The restore record was kept.");
        // Patching the current buffer keeps unrelated changes made since apply and swaps only the
        // two tokens back.
        return Raw(Patch(cur, [(cur.Graphics, Bytes(old, old.Graphics)), (cur.Perf, Bytes(old, old.Perf))]));
    }
    private static RawRegistryValue Raw(byte[] bytes) => new(RegBinary, Convert.ToBase64String(bytes));
    /// <summary>
    /// Edits must not overlap. Sorting by start lets the two spans come in either order, because
    /// the outer object may list globalPerfData first. Bytes between and after the edits are copied
    /// as they are, so a trailing NUL is kept.
    /// </summary>
    private static byte[] Patch(Pair pair, ((int Start, int End) Span, byte[] Bytes)[] edits)
    {
        using var stream = new MemoryStream();
        var offset = 0;
        foreach (var edit in edits.OrderBy(e => e.Span.Start))
        {
            stream.Write(pair.Bytes.AsSpan(offset, edit.Span.Start - offset));
            stream.Write(edit.Bytes);
            offset = edit.Span.End;
        }
        stream.Write(pair.Bytes.AsSpan(offset));
        return stream.ToArray();
    }
    private static Pair Parse(RawRegistryValue raw)
    {
        ValidateRaw(raw);
        var bytes = Convert.FromBase64String(raw.Bytes!);
        // A trailing NUL is left out of the JSON parse but stays in bytes, so Patch writes it
        // back.
        var jsonLength = bytes.Length - (bytes[^1] is 0 ? 1 : 0);
        var root = Read(bytes.AsSpan(0, jsonLength));
        var graphicsText = Member(root, "graphicsData", JsonTokenType.String);
        var perfText = Member(root, "globalPerfData", JsonTokenType.String);
        // The inner objects are parsed from the unescaped string text. Their token offsets are
        // therefore in decoded UTF-8 bytes, and Map must translate them before they can index the
        // outer buffer.
        var graphics = Read(Utf8.GetBytes(graphicsText.Text!));
        var perf = Read(Utf8.GetBytes(perfText.Text!));
        if (Integer(Member(graphics, "currentVolatielGrade", JsonTokenType.Number)) != -1)
            throw new InvalidDataException("Genshin requires an existing Custom graphics preset (-1); preset conversion is unsupported.");
        var version = Member(graphics, "volatileVersion", JsonTokenType.String).Text!;
        if (string.IsNullOrWhiteSpace(version) || version.Length > 128 ||
            Member(perf, "portedVersion", JsonTokenType.String).Text != version)
            throw new InvalidDataException("Genshin graphics and performance schema versions disagree.");
        // These flags are only checked for presence as booleans; their values are not used.
        _ = Member(perf, "truePortedFromGraphicData", JsonTokenType.True, JsonTokenType.False);
        _ = Member(perf, "portedFromGraphicData", JsonTokenType.True, JsonTokenType.False);
        var grades = Member(graphics, "customVolatileGrades", JsonTokenType.StartArray).Items!;
        var items = Member(perf, "saveItems", JsonTokenType.StartArray).Items!;
        // Equal counts plus the unique key and entryType checks below pair each grade with exactly
        // one item.
        if (grades.Count is < 1 or > 64 || items.Count != grades.Count) throw new InvalidDataException("Unsupported Genshin graphics preference list.");
        var values = new HashSet<int>();
        var itemsByKey = new Dictionary<int, Node>();
        foreach (var item in items)
            if (!itemsByKey.TryAdd(Integer(Member(item, "entryType", JsonTokenType.Number)), item) ||
                Member(item, "itemVersion", JsonTokenType.String).Text != version)
                throw new InvalidDataException("Genshin performance entries are duplicate or use another schema version.");
        Node? value = null;
        Node? index = null;
        var priorValue = 0;
        foreach (var grade in grades)
        {
            var key = Integer(Member(grade, "key", JsonTokenType.Number));
            var graphicToken = Member(grade, "value", JsonTokenType.Number);
            if (!values.Add(key) || !itemsByKey.TryGetValue(key, out var item)) throw new InvalidDataException("Genshin preference identifiers are duplicate or unmatched.");
            var indexToken = Member(item, "index", JsonTokenType.Number);
            var graphicValue = Integer(graphicToken);
            // Example: a grade with value 2 must pair with index 1, and value 1 with index 0.
            if (Integer(indexToken) != graphicValue - 1L) throw new InvalidDataException("Genshin graphics and performance preference values disagree.");
            if (key is 7) { value = graphicToken; index = indexToken; priorValue = graphicValue; }
        }
        // A one-byte token is a single unsigned digit, so a one-byte replacement fits it exactly.
        if (value is null || index is null || priorValue is not (1 or 2) ||
            value.End - value.Start != 1 || index.End - index.Start != 1)
            throw new InvalidDataException("Genshin requires one existing paired VSync entry (key/entryType 7, value 1/2, index 0/1).");
        return new Pair(bytes, Map(bytes, graphicsText, value.Start, value.End), Map(bytes, perfText, index.Start, index.End), priorValue, version);
    }
    /// <summary>
    /// Only an optional sign and digits are accepted, so decimals, exponents and out-of-range
    /// values fail.
    /// </summary>
    private static int Integer(Node node) => int.TryParse(node.Text, System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out var value)
        ? value : throw new InvalidDataException("Genshin preference requires a plain integer.");
    /// <summary>
    /// A member of the wrong JSON type is rejected just like a missing one.
    /// </summary>
    private static Node Member(Node node, string name, params JsonTokenType[] types)
    {
        if (node.Members is null || !node.Members.TryGetValue(name, out var value) ||
            !types.Contains(value.Type)) throw new InvalidDataException("Genshin schema field is missing or unsupported: " + name);
        return value;
    }
    private static Node Read(ReadOnlySpan<byte> bytes)
    {
        // The throwing encoder rejects invalid UTF-8 here; the decoded string is discarded.
        _ = Utf8.GetString(bytes);
        var reader = new Utf8JsonReader(bytes, new() { MaxDepth = 32 });
        if (!reader.Read()) throw new InvalidDataException("Genshin JSON is empty.");
        var root = ReadNode(ref reader, bytes);
        if (root.Type != JsonTokenType.StartObject || reader.Read()) throw new InvalidDataException("Genshin JSON requires exactly one object.");
        return root;
    }
    /// <summary>
    /// Start is the token's first byte. End is BytesConsumed once the token is fully read, so it
    /// points just past the last digit of a number or the closing bracket of a container.
    /// </summary>
    private static Node ReadNode(ref Utf8JsonReader reader, ReadOnlySpan<byte> bytes)
    {
        var type = reader.TokenType;
        var start = checked((int)reader.TokenStartIndex);
        Dictionary<string, Node>? members = null;
        List<Node>? items = null;
        // Numbers keep their raw text so Integer can parse them strictly; strings are unescaped.
        var text = type switch { JsonTokenType.Number => Encoding.ASCII.GetString(reader.ValueSpan), JsonTokenType.String => reader.GetString(), _ => null };
        if (type is JsonTokenType.StartObject)
        {
            members = new(StringComparer.Ordinal);
            while (reader.Read() && reader.TokenType is not JsonTokenType.EndObject)
            {
                if (reader.TokenType is not JsonTokenType.PropertyName) throw new InvalidDataException("Invalid Genshin JSON object.");
                var name = reader.GetString()!;
                // Duplicate names are refused so a later value cannot replace one that was already
                // checked.
                if (!reader.Read() || !members.TryAdd(name, ReadNode(ref reader, bytes))) throw new InvalidDataException("Duplicate Genshin JSON property: " + name);
            }
            if (reader.TokenType is not JsonTokenType.EndObject) throw new InvalidDataException("Incomplete Genshin JSON object.");
        }
        else if (type is JsonTokenType.StartArray)
        {
            items = [];
            while (reader.Read() && reader.TokenType is not JsonTokenType.EndArray) items.Add(ReadNode(ref reader, bytes));
            if (reader.TokenType is not JsonTokenType.EndArray) throw new InvalidDataException("Incomplete Genshin JSON array.");
        }
        return new Node(type, start, checked((int)reader.BytesConsumed), text, members, items);
    }
    private static (int Start, int End) Map(byte[] bytes, Node token, int start, int end)
    {
        var index = token.Start + 1;
        var decoded = 0;
        var decodedStart = -1;
        var decodedEnd = -1;
        while (index < token.End - 1)
        {
            if (decoded == start) decodedStart = index;
            if (decoded == end) { decodedEnd = index; break; }
            if (bytes[index] is not (byte)'\\') { index++; decoded++; continue; }
            if (bytes[index + 1] is not (byte)'u') { index += 2; decoded++; continue; }
            var unit = int.Parse(Encoding.ASCII.GetString(bytes, index + 2, 4), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
            if (unit is >= 0xD800 and <= 0xDBFF) { index += 12; decoded += 4; }
            else { index += 6; decoded += unit < 0x80 ? 1 : unit < 0x800 ? 2 : 3; }
        }
        // A boundary that falls inside an escape, or at the very end of the string, never matches
        // and so is refused.
        if (decodedStart < 0 || decodedEnd < 0) throw new InvalidDataException("Unsupported nested Genshin numeric token encoding.");
        return (decodedStart, decodedEnd);
    }
    /// <summary>
    /// Offsets are relative to the span passed to Read, so nested nodes index the decoded inner
    /// string.
    /// </summary>
    private sealed record Node(
        JsonTokenType Type,
        int Start,
        int End,
        string? Text,
        Dictionary<string, Node>? Members,
        List<Node>? Items);
    /// <summary>
    /// Graphics and Perf are raw ranges within Bytes, and Value is the VSync value, 1 or 2.
    /// </summary>
    private sealed record Pair(byte[] Bytes, (int Start, int End) Graphics, (int Start, int End) Perf, int Value, string Version);
}
internal sealed record GenshinRegistryValue(string Name, RawRegistryValue Value);
