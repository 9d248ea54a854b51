using System.IO;
using System.Text;
using System.Text.Json;

namespace Talvidor.App.Actions;

/// <summary>
/// Flips only Halo Infinite's HDR digit in SpecControlSettings.json, a top-level object of
/// "spec_control_*": {"version": n, "value": v} members, so every other byte stays unchanged.
/// </summary>
internal static class GameConfigHaloSettingsJson
{
    private const string Section = "spec_control_hdr_wcg", Version = "version", Value = "value";

    /// <summary>
    /// The recipe must be exactly one edit of spec_control_hdr_wcg.value to 0 or 1, guarded by
    /// spec_control_hdr_wcg.version = 1.
    /// </summary>
    internal static byte[] Transform(byte[] original, IReadOnlyList<GameConfigEdit> edits, IReadOnlyList<GameConfigEdit>? requiredValues, out string[] values, bool allowGlobalSection)
    {
        values = new string[edits.Count];
        if (original.Length > GameConfigFormat.MaxBytes || allowGlobalSection || edits.Count != 1
            || requiredValues is not [{ Section: Section, Key: Version, Value: "1", AllowedValues: null }]) throw Unsupported();
        var edit = edits[0];
        if (edit.Section != Section || edit.Key != Value || edit.Value is not ("0" or "1") || edit.AllowedValues is not { Length: 2 } allowed || !allowed.Contains("0", StringComparer.Ordinal) || !allowed.Contains("1", StringComparer.Ordinal)) throw Unsupported();
        if (original.AsSpan().StartsWith((ReadOnlySpan<byte>)[0xFF, 0xFE]) || original.AsSpan().StartsWith((ReadOnlySpan<byte>)[0xFE, 0xFF])) throw Unsupported();
        var offset = original.AsSpan().StartsWith((ReadOnlySpan<byte>)[0xEF, 0xBB, 0xBF]) ? 3 : 0;
        // Strict decoding refuses invalid UTF-8 anywhere, including inside strings the reader
        // would not unescape.
        try { new UTF8Encoding(false, true).GetCharCount(original, offset, original.Length - offset); }
        catch (DecoderFallbackException) { throw Unsupported(); }

        string? version = null;
        int position = -1;
        try
        {
            var reader = new Utf8JsonReader(original.AsSpan(offset), new JsonReaderOptions { CommentHandling = JsonCommentHandling.Disallow, MaxDepth = 64 });
            // One name set per open object (null for arrays): names must be unique ignoring case
            // at every level, so a case variant of an owned name is ambiguous.
            var scopes = new Stack<HashSet<string>?>();
            string? member = null, owned = null;
            bool inSection = false;
            while (reader.Read())
            {
                switch (reader.TokenType)
                {
                    case JsonTokenType.StartObject:
                        if (scopes.Count == 1 && member == Section) inSection = true;
                        else if (inSection) throw Unsupported();
                        scopes.Push(new(StringComparer.OrdinalIgnoreCase));
                        break;
                    case JsonTokenType.StartArray:
                        if (scopes.Count == 0 || inSection || scopes.Count == 1 && member == Section) throw Unsupported();
                        scopes.Push(null);
                        break;
                    case JsonTokenType.EndObject:
                    case JsonTokenType.EndArray:
                        scopes.Pop();
                        if (scopes.Count == 1) inSection = false;
                        break;
                    case JsonTokenType.PropertyName:
                        var name = reader.GetString()!;
                        if (!scopes.Peek()!.Add(name)) throw Unsupported();
                        if (scopes.Count == 1)
                        {
                            if (name.Equals(Section, StringComparison.OrdinalIgnoreCase) && name != Section) throw Unsupported();
                            member = name;
                        }
                        else if (inSection)
                        {
                            if (name is not (Version or Value)) throw Unsupported();
                            owned = name;
                        }
                        break;
                    default:
                        // A scalar at the top, or in place of the owned object, is refused.
                        if (scopes.Count == 0 || scopes.Count == 1 && member == Section) throw Unsupported();
                        if (!inSection) break;
                        if (reader.TokenType != JsonTokenType.Number || reader.ValueSpan.Length != 1) throw Unsupported();
                        var digit = ((char)reader.ValueSpan[0]).ToString();
                        if (owned == Version) version = digit;
                        else if (digit is "0" or "1") { values[0] = digit; position = checked((int)reader.TokenStartIndex); }
                        else throw Unsupported();
                        break;
                }
            }
        }
        // GetString refuses escaped lone surrogates with InvalidOperationException.
        catch (Exception error) when (error is JsonException or InvalidOperationException) { throw Unsupported(); }
        if (position < 0 || version != "1") throw Unsupported();
        var copy = (byte[])original.Clone();
        copy[offset + position] = (byte)edit.Value[0];
        return copy;
    }

    private static InvalidDataException Unsupported() => new("This Halo Infinite settings file or recipe has an unsupported or ambiguous shape. Existing files were kept.");
}
