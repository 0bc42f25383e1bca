/*
 * Parses a World of Warcraft SavedVariables Lua data file into nested dictionaries and summarizes
 * the discovery records it holds, per character, without executing any Lua. Parse checks the size,
 * runs SavedVariablesReader.Read, then walks each profile's numbered location records. It hashes
 * each record's id together with the profile's adventurerId and counts the hashes missing from the
 * already uploaded set. The reader advances one shared cursor, _index, through the text, skipping
 * whitespace and comments before each token, while _entries counts table entries across the whole
 * file.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace ElvoVan;

// Summaries purely from data already present in this exact SavedVariables snapshot. No network request is made.
internal sealed record UploadPreview(string Source, string Hash, string[] RecordKeys, CharacterPreview[] Characters)
{
    /// <summary>
    /// Limit is in UTF-8 bytes, 2,097,152, so non-ASCII text reaches it with fewer characters.
    /// </summary>
    private const int MaximumUploadBytes = 2 * 1024 * 1024;

    public int Records => Characters.Sum(character => character.Records);
    public int NewRecords => Characters.Sum(character => character.NewRecords);
    public string Summary => String.Join(Environment.NewLine, Characters.Select(character => $"{character.Name} - {character.Realm}: {character.Records} records ({character.NewRecords} new locally)\n  {character.Dates}"));
    /// <summary>
    /// uploaded must hold uppercase hex SHA-256 hashes, since Convert.ToHexString produces
    /// uppercase and the set compares ordinally.
    /// </summary>
    public static UploadPreview Parse(string source, IEnumerable<string> uploaded)
    {
        if (Encoding.UTF8.GetByteCount(source) > MaximumUploadBytes)
        {
            throw new InvalidOperationException("Syteto.lua is larger than the 2 MB upload limit.");
        }

        Dictionary<string, object> root = new SavedVariablesReader(source).Read();
        Dictionary<string, object>? profiles = root.GetValueOrDefault("profiles") as Dictionary<string, object>;

        if (profiles is null)
        {
            throw new InvalidOperationException("This file has no Syteto character profiles. Choose WTF / Account / ... / SavedVariables / Syteto.lua.");
        }

        // parsed spans every profile, so the same record hash found twice counts as new at most
        // once, though Records still counts both copies.
        HashSet<string> existing = uploaded.ToHashSet(StringComparer.Ordinal);
        HashSet<string> parsed = new(StringComparer.Ordinal);
        List<CharacterPreview> characters = [];

        foreach (Dictionary<string, object> profile in profiles.Values.OfType<Dictionary<string, object>>())
        {
            // A profile without a character table, a locations table or a non-blank string
            // adventurerId is skipped rather than rejected.
            if (profile.GetValueOrDefault("character") is not Dictionary<string, object> character || profile.GetValueOrDefault("locations") is not Dictionary<string, object> locations || profile.GetValueOrDefault("adventurerId") is not string adventurerId || String.IsNullOrWhiteSpace(adventurerId))
            {
                continue;
            }

            // Keys arrive as strings because the reader stores positional entries as "1", "2" and
            // so on, and turns a bracketed numeric key such as [3] into "3". Keys like "0", "-1"
            // or "name" are left out.
            Dictionary<string, object>[] records = locations.Where(pair => Int32.TryParse(pair.Key, out int id) && id > 0).Select(pair => pair.Value).OfType<Dictionary<string, object>>().ToArray();

            if (records.Length == 0)
            {
                continue;
            }

            int newRecords = 0;

            foreach (Dictionary<string, object> record in records)
            {
                if (record.GetValueOrDefault("id") is not string id || String.IsNullOrWhiteSpace(id))
                {
                    // One record without an id aborts the whole preview, not only that profile.
                    throw new InvalidOperationException("A record has no ID. Update the addon and save your data again.");
                }

                // The NUL separator keeps pairs such as ("ab", "c") and ("a", "bc") from hashing
                // the same text.
                string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{adventurerId}\0{id}")));

                // Add runs first, so a repeated hash is neither re-added nor counted again.
                if (parsed.Add(hash) && !existing.Contains(hash))
                {
                    newRecords++;
                }
            }

            // Timestamps without an offset are read as UTC; unparsable or missing capturedAt
            // values are dropped, and the yyyy-MM-dd strings sort in date order.
            string[] dates = records.Select(record => record.GetValueOrDefault("capturedAt") as string).Where(date => DateTimeOffset.TryParse(date, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out _)).Select(date => DateTimeOffset.Parse(date!, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal).UtcDateTime.ToString("yyyy-MM-dd")).Distinct().Order().ToArray();
            // One distinct day prints alone; several print as earliest to latest.
            string dateSummary = dates.Length == 0 ? "Adventure dates unavailable" : dates.Length == 1 ? dates[0] + " (UTC)" : dates[0] + " to " + dates[^1] + " (UTC)";
            characters.Add(new CharacterPreview(character.GetValueOrDefault("name") as string ?? "Unknown character", character.GetValueOrDefault("realm") as string ?? "Unknown realm", records.Length, newRecords, dateSummary));
        }

        if (characters.Count == 0)
        {
            throw new InvalidOperationException("No recorded discoveries yet. Play with Syteto enabled, then log out or /reload.");
        }

        // Hash covers the full source text, and RecordKeys follows the HashSet's enumeration
        // order.
        return new UploadPreview(source, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source))), [.. parsed], [.. characters.OrderBy(character => character.Name)]);
    }
}

// A structural reader for ordinary SavedVariables only. A data file cannot contain executable Lua.
internal sealed class SavedVariablesReader(string source)
{
    /// <summary>
    /// A leading byte order mark is removed so the root identifier check starts on a letter.
    /// </summary>
    private readonly string _source = source.TrimStart('\uFEFF');
    private int _index;
    private int _entries;
    /// <summary>
    /// Past the end this yields '\0', which no check accepts, so truncated input fails instead of
    /// indexing out of range.
    /// </summary>
    private char Current => _index < _source.Length ? _source[_index] : '\0';

    /// <summary>
    /// Accepts only one assignment of a table to one of three root names, followed by nothing but
    /// whitespace and comments.
    /// </summary>
    public Dictionary<string, object> Read()
    {
        string root = Identifier();

        if (root is not ("SytetoDB" or "WoWForeverAtlasDB" or "WoWForeverAtlasRetailDB"))
        {
            Fail();
        }

        Expect('=');

        Dictionary<string, object>? table = Value() as Dictionary<string, object>;

        Skip();

        if (_index != _source.Length || table is null)
        {
            Fail();
        }

        return table!;
    }

    private static void Fail() => throw new InvalidOperationException("This is not a valid Syteto SavedVariables data file. Choose the saved Syteto.lua, not the addon source.");

    private bool Consume(char value)
    {
        if (Current != value)
        {
            return false;
        }

        _index++;
        return true;
    }

    private void Expect(char value)
    {
        Skip();

        if (!Consume(value))
        {
            Fail();
        }
    }

    /// <summary>
    /// A block comment opened by "--[[" ends at the next "]]", or at the end of the text if
    /// unclosed; any other "--" comment runs to the end of its line.
    /// </summary>
    private void Skip()
    {
        while (_index < _source.Length)
        {
            if (Char.IsWhiteSpace(Current))
            {
                _index++;
            }
            else if (_source.AsSpan(_index).StartsWith("--"))
            {
                if (_source.AsSpan(_index).StartsWith("--[["))
                {
                    int longEnd = _source.IndexOf("]]", _index + 4, StringComparison.Ordinal);
                    _index = longEnd < 0 ? _source.Length : longEnd + 2;
                }
                else
                {
                    int lineEnd = _source.IndexOf('\n', _index);
                    _index = lineEnd < 0 ? _source.Length : lineEnd + 1;
                }
            }
            else
            {
                break;
            }
        }
    }

    /// <summary>
    /// Leaves the cursor just past the name; a first character that is not an ASCII letter or
    /// underscore fails.
    /// </summary>
    private string Identifier()
    {
        Skip();
        int start = _index;

        if (!Char.IsAsciiLetter(Current) && Current != '_')
        {
            Fail();
        }

        _index++;

        while (Char.IsAsciiLetterOrDigit(Current) || Current == '_')
        {
            _index++;
        }

        return _source[start.._index];
    }

    /// <summary>
    /// Nesting deeper than 32 levels fails, which bounds recursion on hostile input.
    /// </summary>
    private object? Value(int depth = 0)
    {
        Skip();

        if (depth > 32)
        {
            Fail();
        }

        if (Consume('{'))
        {
            Dictionary<string, object> table = [];
            // Only entries without an explicit key consume positions, as in Lua, so {a=1, "x"}
            // stores "x" under "1".
            int sequence = 1;

            while (true)
            {
                Skip();

                if (Consume('}'))
                {
                    return table;
                }

                // _entries is never reset, so the 60000 cap applies to all tables in the file
                // combined.
                if (++_entries > 60000)
                {
                    Fail();
                }

                string? key = null;

                if (Consume('['))
                {
                    // A bracketed key of any value becomes its invariant string, so [2] and ["2"]
                    // land on the same key and true becomes "True".
                    key = Convert.ToString(Value(depth + 1), CultureInfo.InvariantCulture);
                    Expect(']');
                    Expect('=');
                }
                else if (Char.IsAsciiLetter(Current) || Current == '_')
                {
                    int start = _index;
                    string name = Identifier();
                    Skip();

                    if (Consume('='))
                    {
                        key = name;
                    }
                    else
                    {
                        // A bare name not followed by '=' is rewound and parsed again below as a
                        // value such as true, false or nil.
                        _index = start;
                    }
                }

                // A repeated key overwrites the earlier value, and nil is stored as a null entry.
                table[key ?? sequence++.ToString(CultureInfo.InvariantCulture)] = Value(depth + 1)!;
                Skip();

                // A separator may be omitted only before '}', so trailing commas pass but {1 2}
                // fails.
                if (!Consume(',') && !Consume(';') && Current != '}')
                {
                    Fail();
                }
            }
        }

        if (Current is '"' or '\'')
        {
            return String();
        }

        if (Current is '-' or >= '0' and <= '9')
        {
            int start = _index++;

            // Scanning is greedy, so "1-2" is collected whole and then rejected by TryParse; hex
            // like "0x10" stops at "0" and then fails at the 'x'.
            while (Char.IsAsciiDigit(Current) || Current is '.' or 'e' or 'E' or '+' or '-')
            {
                _index++;
            }

            if (!Double.TryParse(_source[start.._index], NumberStyles.Float, CultureInfo.InvariantCulture, out double number) || !Double.IsFinite(number))
            {
                Fail();
            }

            return number;
        }

        // Any other name, such as a function call, is refused, so only literal data is accepted.
        return Identifier() switch
        {
            "true" => true,
            "false" => false,
            "nil" => null,
            _ => throw new InvalidOperationException("Executable Lua is not accepted. Choose the SavedVariables file."),
        };
    }

    private string String()
    {
        // The cursor sits on the opening quote, which is also the closing character sought.
        char quote = _source[_index++];
        StringBuilder builder = new();

        while (_index < _source.Length)
        {
            char value = _source[_index++];

            if (value == quote)
            {
                return builder.ToString();
            }

            if (value != '\\')
            {
                builder.Append(value);
                continue;
            }

            if (_index >= _source.Length)
            {
                Fail();
            }

            value = _source[_index++];

            // Up to three decimal digits give a code from 0 to 255, appended as one char, so "\65"
            // yields 'A' and escaped UTF-8 bytes stay separate chars.
            if (Char.IsAsciiDigit(value))
            {
                string digits = value.ToString();

                while (digits.Length < 3 && Char.IsAsciiDigit(Current))
                {
                    digits += _source[_index++];
                }

                int code = Int32.Parse(digits, CultureInfo.InvariantCulture);

                if (code > byte.MaxValue)
                {
                    Fail();
                }

                builder.Append((char)code);
                continue;
            }

            builder.Append(value switch
            {
                'n' or '\n' => '\n',
                'r' => '\r',
                't' => '\t',
                'a' => '\a',
                'b' => '\b',
                'f' => '\f',
                'v' => '\v',
                '\\' => '\\',
                '"' => '"',
                '\'' => '\'',
                _ => throw new InvalidOperationException("Unsupported SavedVariables string escape."),
            });
        }

        // An unterminated string fails here; the return only satisfies the signature, since Fail
        // always throws.
        Fail();
        return "";
    }
}
