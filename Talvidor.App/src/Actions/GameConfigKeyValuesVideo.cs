using System.IO;
using System.Text;

namespace Talvidor.App.Actions;

/// <summary>
/// Flips only Counter-Strike 2's shader detail digit in a flat "video.cfg" KeyValues file
/// (cs2_video.txt), so every other byte of the file stays unchanged.
/// </summary>
internal static class GameConfigKeyValuesVideo
{
    private const string Root = "video.cfg", OwnedKey = "setting.shaderquality";

    /// <summary>
    /// The recipe must be exactly one edit of the owned key to 0 or 1, allowing exactly those two
    /// values, with no guards.
    /// </summary>
    internal static byte[] Transform(byte[] original, IReadOnlyList<GameConfigEdit> edits, IReadOnlyList<GameConfigEdit>? requiredValues, out string[] values, bool allowGlobalSection)
    {
        values = new string[edits.Count];
        if (original.Length > GameConfigFormat.MaxBytes || allowGlobalSection || edits.Count != 1 || requiredValues is { Count: > 0 }) throw Unsupported();
        var edit = edits[0];
        if (edit.Section != Root || edit.Key != OwnedKey || edit.Value is not ("0" or "1") || edit.AllowedValues is not { Length: 2 } allowed || !allowed.Contains("0", StringComparer.Ordinal) || !allowed.Contains("1", StringComparer.Ordinal)) throw Unsupported();
        // UTF-16 byte order marks are refused; a UTF-8 BOM is skipped for parsing and kept.
        if (original.AsSpan().StartsWith((ReadOnlySpan<byte>)[0xFF, 0xFE]) || original.AsSpan().StartsWith((ReadOnlySpan<byte>)[0xFE, 0xFF])) throw Unsupported();
        var offset = original.AsSpan().StartsWith((ReadOnlySpan<byte>)[0xEF, 0xBB, 0xBF]) ? 3 : 0;
        var encoding = new UTF8Encoding(false, true);
        string text;
        try { text = encoding.GetString(original, offset, original.Length - offset); }
        catch (DecoderFallbackException) { throw Unsupported(); }
        if (text.Any(character => char.IsControl(character) && character is not '\t' and not '\n' and not '\r')) throw Unsupported();

        int position = -1;
        try
        {
            // The Dota reader enforces the same quoting, comment and brace rules.
            var reader = new GameConfigDotaVideo.Reader(text);
            if (reader.Quoted().Value != Root) throw Unsupported();
            reader.Symbol('{');
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (!reader.AtClose())
            {
                var key = reader.Quoted();
                // Keys are unique ignoring case, so a case variant of the owned key is ambiguous.
                if (key.Value.Length == 0 || key.Value.Trim() != key.Value || !names.Add(key.Value)) throw Unsupported();
                var value = reader.Quoted();
                if (!key.Value.Equals(OwnedKey, StringComparison.OrdinalIgnoreCase)) continue;
                if (key.Value != OwnedKey || value.Value is not ("0" or "1")) throw Unsupported();
                values[0] = value.Value;
                position = value.Start;
            }
            reader.Symbol('}');
            reader.End();
        }
        catch (InvalidDataException) { throw Unsupported(); }
        if (position < 0) throw Unsupported();
        var copy = (byte[])original.Clone();
        // Old and new values are one ASCII byte each, so one byte is overwritten at the value's
        // byte offset after the BOM.
        copy[offset + encoding.GetByteCount(text.AsSpan(0, position))] = (byte)edit.Value[0];
        return copy;
    }

    private static InvalidDataException Unsupported() => new("This Counter-Strike 2 video settings file or recipe has an unsupported or ambiguous shape. Existing files were kept.");
}
