/*
 * Rewrites a Source console config byte array so that selected settings get new quoted numeric
 * values, while every other byte stays as it was. Transform first checks the bytes: size, no
 * byte-order mark, strict UTF-8, and no stray control characters. It then checks the recipe and
 * walks the text line by line, splitting each line with Tokens. A line whose command matches an
 * edit records its old value and a splice position. A line that matches a required value must
 * already hold the expected number. Any other line must fit a narrow whitelist, or the whole call
 * throws. Only after every rule has been seen exactly once are the splices applied and the text
 * re-encoded.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Talvidor.App.Actions;

/// <summary>
/// Edits Source-family configuration only through whole-file console parsing. It deliberately
/// refuses executable commands and preserves numeric spacing, letter case, CRLF, and final EOF.
/// </summary>
internal static class GameConfigSourceConsole
{
    /// <summary>
    /// Match timeout shared by every regex here, so a pathological line raises
    /// RegexMatchTimeoutException instead of running on.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Keys that are always protected in addition to every rule key: no unrelated line may mention
    /// them among its arguments.
    /// </summary>
    private static readonly string[] ProtectedKeys =
        ["r_waterforceexpensive", "pyro_dof"];

    /// <summary>Console settings whose quoted value may be text rather than a number.</summary>
    private static readonly HashSet<string> StringSettings = new(StringComparer.OrdinalIgnoreCase)
    {
        "name", "password", "rcon_password", "cl_logofile", "cl_soundfile",
        "cl_language", "cc_lang", "con_filter_text", "con_filter_text_out",
    };

    /// <summary>
    /// values receives, per edit index, the number found in the file before replacement. Rules past
    /// edits come from requiredValues and are only checked, never rewritten. The call throws unless
    /// allowGlobalSection is true.
    /// </summary>
    internal static byte[] Transform(
        byte[] original,
        IReadOnlyList<GameConfigEdit> edits,
        IReadOnlyList<GameConfigEdit>? requiredValues,
        out string[] values,
        bool allowGlobalSection)
    {
        // Assigned before any check to satisfy the out contract; a slot stays null only for an
        // edit whose line is never found, and then the count check throws anyway.
        values = new string[edits.Count];
        if (original.Length > GameConfigFormat.MaxBytes)
        {
            throw new InvalidDataException("The game configuration is too large to edit safely.");
        }

        // Rejects files that begin with the UTF-8 or either UTF-16 byte-order mark before any
        // decoding.
        if (original.AsSpan().StartsWith(new byte[] { 0xEF, 0xBB, 0xBF })
            || original.AsSpan().StartsWith(new byte[] { 0xFF, 0xFE })
            || original.AsSpan().StartsWith(new byte[] { 0xFE, 0xFF }))
        {
            throw new InvalidDataException("Source console configurations require UTF-8 text without a byte-order mark.");
        }

        // throwOnInvalidBytes makes malformed UTF-8 raise instead of becoming replacement
        // characters, and the same encoder writes the result, so no mark is added on output.
        var strictUtf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
        var text = strictUtf8.GetString(original);
        // Tab, LF and CR are the only control characters allowed anywhere in the file.
        if (text.Any(character => char.IsControl(character) && character is not '\t' and not '\n' and not '\r'))
        {
            throw Unsupported();
        }

        // Edits come first, so an index below edits.Count is an edit and any index at or above it
        // is a required value. Keys must be unique across both lists, compared ignoring case.
        var rules = edits.Concat(requiredValues ?? []).ToArray();
        if (!allowGlobalSection || edits.Count == 0 || rules.Select(rule => rule.Key).Distinct(StringComparer.OrdinalIgnoreCase).Count() != rules.Length)
        {
            throw new InvalidDataException("The Source console recipe is empty or ambiguous.");
        }
        // Every rule must use the empty section, name a plain identifier and carry a numeric
        // target. An AllowedValues list, if present, must hold 1 to 16 numeric entries that
        // include the target.
        foreach (var rule in rules)
        {
            if (rule.Section != ""
                || !Identifier(rule.Key)
                || !Number(rule.Value)
                || rule.AllowedValues is { } allowed
                && (allowed.Length is 0 or > 16
                    || !allowed.Contains(rule.Value, StringComparer.Ordinal)
                    || allowed.Any(value => !Number(value))))
            {
                throw new InvalidDataException("The Source console recipe contains an unsupported assignment.");
            }
        }
        // Each rule key is also protected, so a line that mentions it as an argument fails, even
        // though the key's own assignment line is handled separately.
        var protectedKeys = ProtectedKeys
            .Concat(rules.Select(rule => rule.Key))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // counts[i] tallies the lines that assign rules[i], changes holds splice positions in the
        // decoded text, and offset is where the current line starts in that text.
        var counts = new int[rules.Length];
        var changes = new List<(int Start, int Length, string Replacement)>();
        var offset = 0;
        // Split only at actual newline sequences; Regex.Split(\R) would discard a trailing
        // empty segment, making EOF look like an extra line and collapsing a final LF to CR.
        foreach (Match source in Regex.Matches(text, @"[^\r\n]*(?:\r\n|\n|\r|$)", RegexOptions.None, Timeout))
        {
            // The pattern also matches empty at the very end, after a final newline; for "a\n" it
            // yields "a\n" and then "". Skipping the empty match avoids a phantom line.
            if (source.Length == 0)
            {
                continue;
            }
            var segment = source.Value;
            var line = segment.TrimEnd('\r', '\n');
            // Blank and comment-only lines yield no tokens; Tokens itself throws on malformed
            // quoting or more than three tokens.
            var tokens = Tokens(line);
            if (tokens.Count == 0)
            {
                offset += source.Length;
                continue;
            }
            var command = tokens[0];
            // The command must be an unquoted identifier; a quoted command is refused outright.
            if (command.Quoted || !Identifier(command.Value))
            {
                throw Unsupported();
            }
            // The case-insensitive lookup finds the rule even when the casing differs, so the next
            // check can refuse such a line instead of treating it as an unrelated setting.
            var ruleIndex = Array.FindIndex(
                rules,
                candidate => candidate.Key.Equals(command.Value, StringComparison.OrdinalIgnoreCase));
            if (ruleIndex >= 0)
            {
                var uniqueRule = rules[ruleIndex];
                // A matching line must spell the key exactly as the rule does and carry exactly
                // one quoted number, like `key "60"`.
                if (command.Value != uniqueRule.Key || tokens.Count != 2 || !tokens[1].Quoted || !Number(tokens[1].Value))
                {
                    throw Unsupported();
                }
                var number = tokens[1].Value;
                if (uniqueRule.AllowedValues is { } choices && !choices.Contains(number, StringComparer.Ordinal))
                {
                    throw Unsupported();
                }
                // Counted before the required/edit split, so a duplicate of either kind fails the
                // final check.
                ++counts[ruleIndex];
                if (ruleIndex >= edits.Count)
                {
                    // A differing required value means the file does not have the layout the
                    // recipe expects.
                    if (number != uniqueRule.Value)
                    {
                        throw new InvalidDataException("The game configuration version or schema is unsupported.");
                    }
                    offset += source.Length;
                    continue;
                }
                values[ruleIndex] = number;
                // tokens[1].Start is the index just past the opening quote, so with offset 40 and
                // the line `k "2"`, Start is 3 and the splice covers 1 character at 43.
                changes.Add((offset + tokens[1].Start, number.Length, uniqueRule.Value));
                offset += source.Length;
                continue;
            }

            // Source executes lines from top to bottom. A later change from another tool could
            // rebind the round-trip input or override the unused preserved value even when the
            // parser can recognize both intended assignments.
            if (ControlCommand(command.Value)
                || tokens.Skip(1).Any(token => protectedKeys.Any(key => References(token.Value, key))))
            {
                throw Unsupported();
            }
            if (command.Value.Equals("bind", StringComparison.OrdinalIgnoreCase))
            {
                // Accept `bind "<nonempty key>" "<safe command>"` but keep arbitrary executable
                // command lists, aliases, and file-control verbs under the untouched fallback.
                if (tokens.Count != 3 || !tokens[1].Quoted || !tokens[2].Quoted || tokens[1].Value.Length == 0
                    || Regex.IsMatch(
                        tokens[2].Value,
                        @"(?:^|[\s;])(?:exec\w*|alias\w*|toggle|incrementvar|multvar|cyclevar|bindtoggle|cmd|rcon|script\w*|stuffcmds)(?:[\s;]|$)",
                        RegexOptions.IgnoreCase,
                        Timeout))
                {
                    throw Unsupported();
                }
            }
            else if (command.Value.Equals("unbindall", StringComparison.OrdinalIgnoreCase))
            {
                // unbindall is accepted only with no arguments.
                if (tokens.Count != 1)
                {
                    throw Unsupported();
                }
            }
            else if (tokens.Count != 2
                || !tokens[1].Quoted || !Number(tokens[1].Value) && !StringSettings.Contains(command.Value))
            {
                throw Unsupported();
            }
            offset += source.Length;
        }
        // Zero lines and two lines for the same key both fail here, after the whole file has been
        // scanned, so no partial result is ever returned.
        if (counts.Any(count => count != 1))
        {
            throw new InvalidDataException("The expected game settings are missing or duplicated. Open the game's settings once, then scan again.");
        }

        var result = new StringBuilder(text);
        // Replace the raw number on its original line, not on a parsed canonical spelling.
        foreach (var change in changes.OrderByDescending(change => change.Start))
        {
            // Working from the highest start downward keeps the earlier offsets valid when a
            // replacement is longer or shorter than the number it replaces.
            _ = result.Remove(change.Start, change.Length).Insert(change.Start, change.Replacement);
        }
        // Text outside the splices is re-encoded unchanged, which keeps the line endings, casing,
        // spacing and the presence or absence of a final newline.
        return strictUtf8.GetBytes(result.ToString());
    }

    /// <summary>
    /// Value excludes the quotes, Start is the index in the line of the first character of Value,
    /// and Quoted records whether quotes surrounded it.
    /// </summary>
    private sealed record Token(string Value, int Start, bool Quoted);

    /// <summary>
    /// Splits one line at spaces or tabs and stops at a // comment. A quoted token ends at the next
    /// quote and may not contain backslashes or control characters. An unquoted token may not
    /// contain a quote, semicolon, slash, #, bracket, brace or backslash.
    /// </summary>
    private static List<Token> Tokens(string line)
    {
        var result = new List<Token>();
        var index = 0;
        while (index < line.Length)
        {
            while (index < line.Length && line[index] is '\t' or ' ')
            {
                ++index;
            }
            if (index == line.Length || line.AsSpan(index).StartsWith("//"))
            {
                return result;
            }
            // A fourth token throws rather than being ignored.
            if (result.Count >= 3)
            {
                throw Unsupported();
            }
            if (line[index] == '"')
            {
                var start = ++index;
                while (index < line.Length && line[index] != '"')
                {
                    if (line[index] == '\\' || char.IsControl(line[index]))
                    {
                        throw Unsupported();
                    }
                    ++index;
                }
                // A quote with no closing partner throws.
                if (index == line.Length)
                {
                    throw Unsupported();
                }
                result.Add(new(line[start..index], start, true));
                ++index;
            }
            else
            {
                var start = index;
                while (index < line.Length && line[index] is not '\t' and not ' ')
                {
                    if (char.IsControl(line[index]) || line[index] is '"' or ';' or '/' or '#' or '[' or ']' or '{' or '}' or '\\')
                    {
                        throw Unsupported();
                    }
                    ++index;
                }
                result.Add(new(line[start..index], start, false));
            }
            // After a token only whitespace or a // comment may follow, so `"1"x` and `"a""b"` are
            // both refused.
            if (index < line.Length && line[index] is not '\t' and not ' ' && !line.AsSpan(index).StartsWith("//"))
            {
                throw Unsupported();
            }
        }
        return result;
    }

    private static bool Identifier(string value) => Regex.IsMatch(
        value, "^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.None, Timeout);

    /// <summary>
    /// Accepts an optional sign followed by digits with an optional fraction, or by a fraction with
    /// a leading dot: 1, -2. and +.5 pass, while empty input, ".", exponents and hex fail.
    /// </summary>
    private static bool Number(string value) => Regex.IsMatch(
        value, @"^[+-]?(?:[0-9]+(?:\.[0-9]*)?|\.[0-9]+)$", RegexOptions.None, Timeout);

    /// <summary>
    /// Whole-word match, ignoring case: the key inside a longer identifier such as key_2 does not
    /// count, but key;x or "key 1" does.
    /// </summary>
    private static bool References(string value, string key) => Regex.IsMatch(
        value, $@"(?<![A-Za-z0-9_]){Regex.Escape(key)}(?![A-Za-z0-9_])", RegexOptions.IgnoreCase, Timeout);

    /// <summary>
    /// Prefix checks catch every command starting with exec, alias or script; the other names must
    /// match exactly, ignoring case.
    /// </summary>
    private static bool ControlCommand(string value) => value.StartsWith("exec", StringComparison.OrdinalIgnoreCase)
        || value.StartsWith("alias", StringComparison.OrdinalIgnoreCase)
        || value.StartsWith("script", StringComparison.OrdinalIgnoreCase)
        || ((ReadOnlySpan<string>)["toggle", "incrementvar", "multvar", "cyclevar", "bindtoggle", "cmd", "rcon", "stuffcmds", "wait", "command", "convar"])
            .Contains(value, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the shared exception rather than throwing it, so each call site writes throw
    /// Unsupported().
    /// </summary>
    private static InvalidDataException Unsupported()
        => new("This game settings file contains custom commands or unsupported formatting. Existing files were kept.");
}
