/*
 * Validates and rewrites game settings-file bytes so that only the values named by a recipe
 * change, and every other byte of the file is preserved. Apply, ReadValues and Restore all go
 * through Transform. Transform sends each non-INI dialect to its own transformer and handles the
 * INI and colon-flat formats here. Both local formats split the text into lines with their endings
 * kept, require exactly one match for each recipe key and schema guard, check the guard values,
 * and replace only the value token. Any deviation throws InvalidDataException before bytes are
 * returned, so a caller gets either a complete rewritten file or nothing.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Talvidor.App.Actions;

// Immutable catalogue record for a supported game's settings file: where it lives, which game
// processes gate it, and the exact section/key/value edits of the known-good video settings
// recipe.
internal sealed record GameConfigDefinition(
    string Id,
    string Title,
    string RelativePath,
    string[] GameExecutableNames,
    GameConfigEdit[] Edits,
    GameConfigEdit[]? RequiredValues = null,
    bool AllowGlobalSection = false,
    GameConfigDialect Dialect = GameConfigDialect.Ini);

// Pure transform of game settings-file text. Separated out so the bounded edit logic can be
// verified without the process gate, backup files, or UI.
internal static class GameConfigFormat
{
    // Transform `original` per `edits` (schema guards + the new values). Fails closed — throwing
    // InvalidDataException — if the settings have unexpected content or aren't exactly one match per
    // expected location, so the caller applies nothing.
    internal static byte[] Apply(byte[] original, IReadOnlyList<GameConfigEdit> edits, IReadOnlyList<GameConfigEdit>? requiredValues = null, bool allowGlobalSection = false, GameConfigDialect dialect = GameConfigDialect.Ini)
    {
        // The observed values are discarded here. preserveDesiredSpelling stays true, so a key
        // that already holds the target value in different casing, such as "True" when the recipe
        // says "true", keeps its existing spelling.
        return Transform(original, edits, requiredValues, out _, allowGlobalSection: allowGlobalSection, dialect: dialect);
    }

    // Exact observed values used by everyday toggles: leading/trailing ASCII whitespace is not
    // significant, but lookalike numeric formats still fail closed.
    internal static string[] ReadValues(byte[] original, IReadOnlyList<GameConfigEdit> edits, IReadOnlyList<GameConfigEdit>? requiredValues = null, bool allowGlobalSection = false, GameConfigDialect dialect = GameConfigDialect.Ini)
    {
        // Only the captured values matter, and the transformed bytes are dropped. On the INI and
        // colon paths the array has one entry per edit, in edit order, and guard entries are left
        // out.
        Transform(original, edits, requiredValues, out var values, allowGlobalSection: allowGlobalSection, dialect: dialect);
        return values;
    }

    // Key-by-key three-way merge for Restore: a setting still in the applied state rewinds to its
    // saved-original value, while one the user deliberately changed since the apply is kept
    // untouched. Fails closed (InvalidDataException) when the saved original/applied recipe is
    // unusable, or when the current file changed the guarded settings outside the recorded keys.
    internal static byte[] Restore(byte[] original, byte[] applied, byte[] current, IReadOnlyList<GameConfigEdit> edits, IReadOnlyList<GameConfigEdit>? requiredValues = null, bool allowGlobalSection = false, GameConfigDialect dialect = GameConfigDialect.Ini)
    {
        // The saved applied file is accepted if it equals the recipe applied to the original in
        // either form: keeping existing casing, or writing the recipe's spelling verbatim.
        var appliedMatchesOriginal =
            Apply(original, edits, requiredValues, allowGlobalSection, dialect).AsSpan().SequenceEqual(applied)
            || Transform(original, edits, requiredValues, out _, preserveDesiredSpelling: false,
                    allowGlobalSection: allowGlobalSection, dialect: dialect).AsSpan().SequenceEqual(applied);
        if (!appliedMatchesOriginal)
            throw new InvalidDataException("The saved applied configuration does not match this recipe's original.");

        // The guard lines are identical in all three files (checked before any write), so the
        // exact-value scan of each file lines up with the recipe entries.
        var originalValues = ReadValues(original, edits, requiredValues, allowGlobalSection, dialect);
        var appliedValues = ReadValues(applied, edits, requiredValues, allowGlobalSection, dialect);
        var currentValues = ReadValues(current, edits, requiredValues, allowGlobalSection, dialect);

        // Each entry keeps the recipe's section and key; only Value is replaced, so the final
        // Transform targets the same lines.
        var restoreTo = new GameConfigEdit[edits.Count];
        for (var i = 0; i < edits.Count; i++)
        {
            // Comparison ignores case, so a casing-only difference counts as unchanged. Example:
            // original "0" and applied "1". A current value of "1" or "0" restores "0", while a
            // current value of "2" throws.
            var talvidorChanged = !originalValues[i].Equals(appliedValues[i], StringComparison.OrdinalIgnoreCase);
            if (talvidorChanged && !currentValues[i].Equals(appliedValues[i], StringComparison.OrdinalIgnoreCase)
                               && !currentValues[i].Equals(originalValues[i], StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"Restore blocked: the {edits[i].Key} value changed outside TALVIDOR. " +
                                               "Its current value and the saved original were kept.");
            // Keys the recipe did not change are rewritten with their current value, so the user's
            // later edit survives untouched.
            restoreTo[i] = edits[i] with { Value = talvidorChanged ? originalValues[i] : currentValues[i] };
        }

        // The current file is the base, so unrelated edits elsewhere in it carry through and its
        // guards are checked again. With spelling preservation off, the exact saved text is
        // written.
        return Transform(current, restoreTo, requiredValues, out _, preserveDesiredSpelling: false,
            allowGlobalSection: allowGlobalSection, dialect: dialect);
    }

    private static byte[] Transform(byte[] original, IReadOnlyList<GameConfigEdit> edits, IReadOnlyList<GameConfigEdit>? requiredValues, out string[] values, bool preserveDesiredSpelling = true, bool allowGlobalSection = false, GameConfigDialect dialect = GameConfigDialect.Ini)
    {
        // ColonFlat is handled locally, and any other unknown dialect value throws.
        if (dialect == GameConfigDialect.DotaVideo)
            return GameConfigDotaVideo.Transform(original, edits, requiredValues, out values, allowGlobalSection);
        if (dialect == GameConfigDialect.HaloSettingsJson)
            return GameConfigHaloSettingsJson.Transform(original, edits, requiredValues, out values, allowGlobalSection);
        if (dialect == GameConfigDialect.ApexVideo)
            return GameConfigApexVideo.Transform(original, edits, requiredValues, out values, allowGlobalSection);
        if (dialect == GameConfigDialect.OverwatchQuotedIni)
            return GameConfigOverwatchQuotedIni.Transform(original, edits, requiredValues, out values, allowGlobalSection);
        if (dialect == GameConfigDialect.KeyValuesVideo)
            return GameConfigKeyValuesVideo.Transform(original, edits, requiredValues, out values, allowGlobalSection);
        if (dialect == GameConfigDialect.RobloxXml)
            return GameConfigRobloxXml.Transform(original, edits, requiredValues, out values, allowGlobalSection);
        if (dialect == GameConfigDialect.CvarXml)
            return GameConfigCvarXml.Transform(original, edits, requiredValues, out values, allowGlobalSection);
        if (dialect == GameConfigDialect.SourceConsole)
            return GameConfigSourceConsole.Transform(original, edits, requiredValues, out values, allowGlobalSection);
        if (dialect == GameConfigDialect.ColonFlat)
            return TransformColon(original, edits, requiredValues, out values, allowGlobalSection);
        if (dialect != GameConfigDialect.Ini) throw new InvalidDataException("The game configuration dialect is unsupported.");

        values = new string[edits.Count];
        // The 2 MiB cap is checked on the raw bytes before any decoding work.
        if (original.Length > MaxBytes)
            throw new InvalidDataException("The game configuration is too large to edit safely.");
        // Both encodings returned by Detect are created with throw-on-invalid enabled, so
        // malformed byte sequences make GetString throw instead of being silently substituted.
        var (encoding, preambleLength) = Detect(original);
        var text = encoding.GetString(original, preambleLength, original.Length - preambleLength);
        // A NUL character points to binary content, such as UTF-16 text without a byte-order mark
        // decoded as UTF-8.
        if (text.Contains('\0'))
            throw new InvalidDataException("The game configuration is not a supported text file.");
        // Duplicates are detected on the upper-cased (section, key) pair, so "Video/Quality" and
        // "video/QUALITY" count as the same setting.
        if (edits.Count == 0 || edits.Select(e => (e.Section.ToUpperInvariant(), e.Key.ToUpperInvariant())).Distinct().Count() != edits.Count)
            throw new InvalidDataException("The configuration recipe is empty or ambiguous.");
        // Edits come first and guards after them, so any index at or beyond edits.Count identifies
        // a schema guard later on.
        var combined = edits.Concat(requiredValues ?? []).ToArray();
        if (combined.Select(e => (e.Section.ToUpperInvariant(), e.Key.ToUpperInvariant())).Distinct().Count() != combined.Length)
            throw new InvalidDataException("The recipe repeats a schema guard or setting.");
        foreach (var edit in combined)
        {
            // An empty section is allowed only when allowGlobalSection is set and the section is
            // exactly "". Values must be a plain decimal or true/false: "1", "-0.5", ".5" and "2."
            // pass, while "1e3" and "0x10" fail.
            if ((string.IsNullOrWhiteSpace(edit.Section) && !(allowGlobalSection && edit.Section == ""))
                || string.IsNullOrWhiteSpace(edit.Key) || edit.Section.IndexOfAny(['[', ']', '\r', '\n', '\0']) >= 0
                || edit.Key.IndexOfAny(['=', '[', ']', '\r', '\n', '\0']) >= 0
                || !Regex.IsMatch(edit.Value, "^(?:[+-]?(?:\\d+(?:\\.\\d*)?|\\.\\d+)|true|false)$",
                    RegexOptions.IgnoreCase, RegexTimeout))
                throw new InvalidDataException("The configuration recipe contains an unsupported assignment.");
        }
        // An allowed-values list must hold between 1 and 16 entries and must contain the target
        // value, compared case-insensitively.
        foreach (var edit in combined)
            if (edit.AllowedValues is { } allowed
                && (allowed.Length is 0 or > 16 || !allowed.Contains(edit.Value, StringComparer.OrdinalIgnoreCase)))
                throw new InvalidDataException("The requested value is outside the recipe's supported range.");

        // Line-oriented but bounded: capture all contiguous non-newline text, including a newline-free
        // final line, and edit values only on `key = value` lines inside the recipe's sections.
        var lines = Regex.Matches(text, "[^\\r\\n]*(?:\\r\\n|\\n|\\r|$)", RegexOptions.None, RegexTimeout)
            .Cast<Match>().Where(m => m.Length > 0).Select(m => m.Value).ToArray();
        var matchesPerEdit = new int[combined.Length];
        var sections = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var currentSection = "";
        // The global pseudo-section is pre-counted once so that entries with section "" pass the
        // section check at the end. Any real header then throws at the next check.
        if (allowGlobalSection) sections[""] = 1;
        for (var lineIndex = 0; lineIndex < lines.Length; lineIndex++)
        {
            var line = lines[lineIndex];
            // A header is a bracketed name, optionally followed by a ";" or "#" comment, with
            // whitespace allowed around it.
            var sectionMatch = Regex.Match(line, "^\\s*\\[([^\\]\\r\\n]+)\\]\\s*(?:[;#][^\\r\\n]*)?(?:\\r\\n|\\n|\\r)?$",
                RegexOptions.None, RegexTimeout);
            if (sectionMatch.Success)
            {
                if (allowGlobalSection) throw new InvalidDataException("Flat game configurations cannot contain section headers.");
                currentSection = sectionMatch.Groups[1].Value.Trim();
                // Every occurrence of a header is counted. A repeated section fails only if a
                // recipe entry lives in it.
                sections[currentSection] = sections.GetValueOrDefault(currentSection) + 1;
                continue;
            }
            // A line starting with "[" that is not a well-formed header aborts the edit rather
            // than being skipped.
            if (line.TrimStart().StartsWith('['))
                throw new InvalidDataException("The game configuration contains a malformed section header.");
            // The groups are indent, key, "=" with its surrounding spaces, raw value, and line
            // ending. Because the key cannot start with ";" or "#", commented-out lines like ";
            // Quality=1" never match. Lines without "=" are ignored.
            var match = Regex.Match(line, "^(\\s*)([^=;#\\r\\n]+?)(\\s*=\\s*)([^\\r\\n]*?)(\\r\\n|\\n|\\r)?$", RegexOptions.None, RegexTimeout);
            if (!match.Success) continue;
            var key = match.Groups[2].Value.Trim();
            for (var editIndex = 0; editIndex < combined.Length; editIndex++)
            {
                var edit = combined[editIndex];
                // Keys that appear before any header belong to section "".
                if (!currentSection.Equals(edit.Section, StringComparison.OrdinalIgnoreCase)
                    || !key.Equals(edit.Key, StringComparison.OrdinalIgnoreCase)) continue;
                // The match is counted before the value is validated, so a duplicated key is still
                // detected even when a later check would throw.
                matchesPerEdit[editIndex]++;
                // The value may have surrounding whitespace and a trailing comment: "1 ; high"
                // passes, while "1.0f" or "on" fails.
                var valueMatch = Regex.Match(match.Groups[4].Value, "^(\\s*)([+-]?(?:\\d+(?:\\.\\d*)?|\\.\\d+)|true|false)(\\s*(?:[;#].*)?)$",
                    RegexOptions.IgnoreCase, RegexTimeout);
                if (!valueMatch.Success)
                    throw new InvalidDataException($"The {edit.Key} value uses an unsupported format.");
                var existing = valueMatch.Groups[2].Value;
                // The value already in the file must itself be in the allowed list, not only the
                // target value.
                if (edit.AllowedValues is not null && !edit.AllowedValues.Contains(existing, StringComparer.OrdinalIgnoreCase))
                    throw new InvalidDataException($"The {edit.Key} value is outside the supported game settings range.");
                // A guard must already hold its required value (ignoring case) and is never
                // rewritten.
                if (editIndex >= edits.Count)
                {
                    if (!existing.Equals(edit.Value, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("The game configuration version or schema is unsupported.");
                    continue;
                }
                values[editIndex] = existing;
                var desiredSpelling = preserveDesiredSpelling && existing.Equals(edit.Value, StringComparison.OrdinalIgnoreCase)
                    ? existing : edit.Value;
                // Only the value token is swapped; indentation, spacing around "=", any trailing
                // comment and the original line ending are kept.
                lines[lineIndex] = match.Groups[1].Value + match.Groups[2].Value + match.Groups[3].Value
                                   + valueMatch.Groups[1].Value + desiredSpelling + valueMatch.Groups[3].Value + match.Groups[5].Value;
            }
        }

        // Every edit and guard must occur exactly once, and every section they name must appear
        // exactly once. For example, a key inside two [Video] blocks fails here.
        if (matchesPerEdit.Any(n => n != 1)
            || combined.Any(e => sections.GetValueOrDefault(e.Section) != 1))
            throw new InvalidDataException("The expected game settings are missing or duplicated. Open the game's settings once, then scan again.");

        // The text is re-encoded with the detected encoding, and the original byte-order mark
        // bytes are prepended unchanged.
        var body = encoding.GetBytes(string.Concat(lines));
        return original.AsSpan(0, preambleLength).ToArray().Concat(body).ToArray();
    }

    // Minimal colon-separated flat profile. The file must hold exactly one top-level `Key:value`
    // line per recipe entry, with the key spelled exactly as in the recipe.
    private static byte[] TransformColon(byte[] original, IReadOnlyList<GameConfigEdit> edits,
        IReadOnlyList<GameConfigEdit>? requiredValues, out string[] values, bool allowGlobalSection)
    {
        values = new string[edits.Count];
        if (original.Length > MaxBytes) throw new InvalidDataException("The game configuration is too large to edit safely.");
        var (encoding, preambleLength) = Detect(original);

        // This dialect accepts only UTF-8 text without a byte-order mark.
        if (encoding.CodePage != Encoding.UTF8.CodePage || preambleLength != 0)
            throw new InvalidDataException("Colon-separated game options require UTF-8 text without a byte-order mark.");
        var text = encoding.GetString(original, preambleLength, original.Length - preambleLength);
        if (text.Contains('\0')) throw new InvalidDataException("The game configuration is not a supported text file.");
        var combined = edits.Concat(requiredValues ?? []).ToArray();
        // This format requires allowGlobalSection. Keys must be unique ignoring case, because the
        // format has no sections.
        if (!allowGlobalSection || edits.Count == 0
            || combined.Select(edit => edit.Key).Distinct(StringComparer.OrdinalIgnoreCase).Count() != combined.Length)
            throw new InvalidDataException("The flat configuration recipe is empty or ambiguous.");
        foreach (var edit in combined)
        {
            // The value pattern here has no IgnoreCase option, so "True" is rejected, and keys
            // must be ASCII identifiers.
            if (edit.Section != "" || !Regex.IsMatch(edit.Key, "^[A-Za-z][A-Za-z0-9_]*$", RegexOptions.None, RegexTimeout)
                || !Regex.IsMatch(edit.Value, "^(?:[+-]?(?:\\d+(?:\\.\\d*)?|\\.\\d+)|true|false)$", RegexOptions.None, RegexTimeout))
                throw new InvalidDataException("The flat configuration recipe contains an unsupported assignment.");
            // Contains without a comparer uses ordinal string equality, which is stricter than the
            // INI path.
            if (edit.AllowedValues is { } allowed && (allowed.Length is 0 or > 16 || !allowed.Contains(edit.Value)))
                throw new InvalidDataException("The requested value is outside the recipe's supported range.");
        }

        var lines = Regex.Matches(text, "[^\\r\\n]*(?:\\r\\n|\\n|\\r|$)", RegexOptions.None, RegexTimeout)
            .Cast<Match>().Where(match => match.Length > 0).Select(match => match.Value).ToArray();
        var matchesPerEdit = new int[combined.Length];
        for (var lineIndex = 0; lineIndex < lines.Length; lineIndex++)
        {
            var line = lines[lineIndex];
            if (line.TrimStart().StartsWith('[')) throw new InvalidDataException("Flat game configurations cannot contain section headers.");
            var content = line.TrimEnd('\r', '\n');
            // The key is the text before the first colon, cut again at "=". A line such as
            // "Quality=1" is therefore still recognised and then rejected instead of being
            // ignored.
            var separator = content.IndexOf(':');
            var rawKey = separator >= 0 ? content[..separator] : content;
            var key = rawKey.Split('=', 2)[0].Trim();
            for (var editIndex = 0; editIndex < combined.Length; editIndex++)
            {
                var edit = combined[editIndex];
                if (!key.Equals(edit.Key, StringComparison.OrdinalIgnoreCase)) continue;
                // An exact-spelling check: with a recipe key of "Quality", the lines "quality:1"
                // and " Quality:1" both throw.
                if (separator < 0 || !rawKey.Equals(edit.Key, StringComparison.Ordinal))
                    throw new InvalidDataException($"The {edit.Key} key uses an unsupported spelling or separator.");
                matchesPerEdit[editIndex]++;
                // Nothing is trimmed, so "Quality: 1" fails the value format check.
                var existing = content[(separator + 1)..];
                if (!Regex.IsMatch(existing, "^(?:[+-]?(?:\\d+(?:\\.\\d*)?|\\.\\d+)|true|false)$", RegexOptions.None, RegexTimeout))
                    throw new InvalidDataException($"The {edit.Key} value uses an unsupported format.");
                if (edit.AllowedValues is not null && !edit.AllowedValues.Contains(existing))
                    throw new InvalidDataException($"The {edit.Key} value is outside the supported game settings range.");
                if (editIndex >= edits.Count)
                {
                    if (!existing.Equals(edit.Value, StringComparison.Ordinal))
                        throw new InvalidDataException("The game configuration version or schema is unsupported.");
                    continue;
                }
                values[editIndex] = existing;
                // Appending line[content.Length..] puts back the stripped line terminator.
                lines[lineIndex] = rawKey + ":" + edit.Value + line[content.Length..];
            }
        }
        if (matchesPerEdit.Any(count => count != 1))
            throw new InvalidDataException("The expected game settings are missing or duplicated. Open the game's settings once, then scan again.");
        return original.AsSpan(0, preambleLength).ToArray().Concat(encoding.GetBytes(string.Concat(lines))).ToArray();
    }

    private static (Encoding Encoding, int PreambleLength) Detect(byte[] bytes)
    {
        // The UTF-32 little-endian mark starts with the UTF-16 little-endian mark FF FE, so it
        // must be tested first.
        if (bytes.AsSpan().StartsWith(new byte[] { 0xff, 0xfe, 0x00, 0x00 })
            || bytes.AsSpan().StartsWith(new byte[] { 0x00, 0x00, 0xfe, 0xff }))
            throw new InvalidDataException("UTF-32 game configuration is unsupported.");
        if (bytes.AsSpan().StartsWith(new byte[] { 0xef, 0xbb, 0xbf }))
            return (new UTF8Encoding(false, true), 3);
        if (bytes.AsSpan().StartsWith(new byte[] { 0xff, 0xfe })) return (new UnicodeEncoding(false, false, true), 2);
        if (bytes.AsSpan().StartsWith(new byte[] { 0xfe, 0xff })) return (new UnicodeEncoding(true, false, true), 2);
        // Without a byte-order mark, the file is treated as strict UTF-8.
        return (new UTF8Encoding(false, true), 0);
    }

    /// <summary>
    /// 2 × 1024 × 1024 = 2,097,152 bytes.
    /// </summary>
    internal const int MaxBytes = 2 * 1024 * 1024;
    /// <summary>
    /// Each regex call is limited to 250 ms; exceeding the limit throws RegexMatchTimeoutException.
    /// </summary>
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(250);
}
