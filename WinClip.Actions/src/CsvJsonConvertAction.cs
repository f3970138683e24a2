/*
 * Converts the selected text between CSV and a JSON array of objects and copies the result to the
 * clipboard. Text whose first non-blank character is '[' is treated as JSON; any other text is
 * treated as CSV if its first non-blank line has a comma and there are at least two non-blank
 * lines. CSV to JSON parses each line with ParseCsvLine and renames duplicate headers. JSON to CSV
 * gathers the keys from all objects and quotes fields through EscapeCsvField.
 */
using System.Text;
using System.Text.Json;
using WinClip.Core;

namespace WinClip.Actions;

/// <summary>
/// Action to convert between CSV and JSON array formats
/// </summary>
public class CsvJsonConvertAction : IAction, IContextualAction
{
    public string Name => "CSV ↔ JSON";
    public string Description => "Convert between CSV and JSON array formats";
    public string IconName => "Table";

    public bool IsAvailable() => true;

    public bool IsRelevantFor(string selectedText)
    {
        if (string.IsNullOrWhiteSpace(selectedText))
            return false;

        return IsJsonArray(selectedText) || IsCsv(selectedText);
    }

    public Task<ActionResult> ExecuteAsync(string selectedText, ActionContext? context = null)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(selectedText))
                return Task.FromResult(ActionResult.FailureResult("No text selected"));

            // The JSON check runs first, so text that starts with '[' is never tried as CSV. If it
            // is not valid JSON, JsonDocument.Parse throws and the catch below returns "Failed to
            // convert".
            if (IsJsonArray(selectedText))
                return Task.FromResult(JsonToCsv(selectedText));

            if (IsCsv(selectedText))
                return Task.FromResult(CsvToJson(selectedText));

            return Task.FromResult(ActionResult.FailureResult("Text is not recognized as CSV or JSON array"));
        }
        catch (Exception ex)
        {
            return Task.FromResult(ActionResult.FailureResult("Failed to convert", ex));
        }
    }

    private static bool IsJsonArray(string text)
    {
        // Only the first non-whitespace character is checked. Whether the array is valid and holds
        // objects is decided later, in JsonToCsv.
        return text.TrimStart().StartsWith('[');
    }

    private static bool IsCsv(string text)
    {
        // Blank and whitespace-only lines are dropped before counting. Only the header line is
        // checked for a comma, so "a,b\nhello" counts as CSV.
        var lines = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None)
                        .Where(l => !string.IsNullOrWhiteSpace(l)).ToArray();
        // CSV must have at least a header and one data row, and header must contain commas
        return lines.Length >= 2 && lines[0].Contains(',');
    }

    private static ActionResult CsvToJson(string csv)
    {
        var lines = csv.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None)
                       .Where(l => !string.IsNullOrWhiteSpace(l)).ToArray();
        if (lines.Length < 2)
            return ActionResult.FailureResult("CSV needs at least a header row and one data row");

        var headers = ParseCsvLine(lines[0]);

        // Handle duplicate headers by appending suffix
        var seen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Header matching ignores case, and later duplicates get a counter suffix:
        // "id,Name,name,NAME" becomes id, Name, name_2, NAME_3. A suffix that another header
        // already holds is skipped: "a,a,a_2" becomes a, a_3, a_2.
        for (int i = 0; i < headers.Length; i++)
        {
            var h = headers[i];
            if (seen.TryGetValue(h, out var count))
            {
                // The loop keeps counting up until it finds a name that no header already uses,
                // compared without regard to case.
                do count++; while (headers.Contains($"{h}_{count}", StringComparer.OrdinalIgnoreCase));
                seen[h] = count;
                headers[i] = $"{h}_{count}";
            }
            else
            {
                seen[h] = 1;
            }
        }

        var records = new List<Dictionary<string, string>>();
        // Each data row is matched to the headers by position. Missing trailing fields become ""
        // and extra fields are dropped, so with headers "a,b" the row "1" gives {"a":"1","b":""}
        // and the row "1,2,3" gives {"a":"1","b":"2"}. Every value stays a JSON string.
        for (int i = 1; i < lines.Length; i++)
        {
            var fields = ParseCsvLine(lines[i]);
            var record = new Dictionary<string, string>();
            for (int j = 0; j < headers.Length; j++)
            {
                var value = j < fields.Length ? fields[j] : "";
                record[headers[j]] = value;
            }
            records.Add(record);
        }

        var json = JsonSerializer.Serialize(records, new JsonSerializerOptions
        {
            WriteIndented = true,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        });

        ClipboardService.Set(json, 30);
        return ActionResult.SuccessResult($"CSV → JSON ({records.Count} records) copied to clipboard");
    }

    private static ActionResult JsonToCsv(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        // The empty-array check runs before the element loop, so "[]" fails here with no output.
        if (root.ValueKind != JsonValueKind.Array || root.GetArrayLength() == 0)
            return ActionResult.FailureResult("JSON must be a non-empty array of objects");

        // Collect all unique keys in order of first appearance
        var allKeys = new List<string>();
        var keyLookup = new HashSet<string>(StringComparer.Ordinal);
        // Keys are collected in the order they first appear across all objects, compared
        // case-sensitively. [{"a":1},{"b":2,"a":3}] gives the columns a,b. A single non-object
        // element rejects the whole input.
        foreach (var element in root.EnumerateArray())
        {
            if (element.ValueKind != JsonValueKind.Object)
                return ActionResult.FailureResult("Each array element must be an object");

            foreach (var prop in element.EnumerateObject())
            {
                if (keyLookup.Add(prop.Name))
                    allKeys.Add(prop.Name);
            }
        }

        var lines = new List<string>();

        // Header row
        lines.Add(string.Join(",", allKeys.Select(EscapeCsvField)));

        // Data rows
        foreach (var item in root.EnumerateArray())
        {
            var fields = allKeys.Select(key =>
            {
                if (item.TryGetProperty(key, out var val))
                {
                    // A string is written without its JSON quotes, and a null or missing key
                    // becomes an empty cell. Numbers, booleans, objects and arrays keep their raw
                    // JSON text, so [1,2] becomes the field "[1,2]" once escaped.
                    return val.ValueKind switch
                    {
                        JsonValueKind.String => val.GetString() ?? "",
                        JsonValueKind.Null => "",
                        _ => val.GetRawText()
                    };
                }
                return "";
            });

            lines.Add(string.Join(",", fields.Select(EscapeCsvField)));
        }

        var csv = string.Join(Environment.NewLine, lines);
        ClipboardService.Set(csv, 30);
        return ActionResult.SuccessResult($"JSON → CSV ({root.GetArrayLength()} rows, {allKeys.Count} columns) copied to clipboard");
    }

    /// <summary>
    /// Parse a single CSV line, handling quoted fields with embedded commas and quotes
    /// </summary>
    private static string[] ParseCsvLine(string line)
    {
        // Scans one line and tracks whether it is inside quotes. For example, a,"b,c", "d""e"
        // gives a | b,c | d"e. A comma inside quotes stays in the field. A quote that is never
        // closed keeps the rest of the line in one field.
        var fields = new List<string>();
        var current = new StringBuilder();
        bool inQuotes = false;

        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];

            if (inQuotes)
            {
                if (c == '"')
                {
                    // Check for escaped quote ("")
                    if (i + 1 < line.Length && line[i + 1] == '"')
                    {
                        current.Append('"');
                        i++; // skip next quote
                    }
                    else
                    {
                        inQuotes = false;
                    }
                }
                else
                {
                    current.Append(c);
                }
            }
            else
            {
                // A quote opens quoted mode even in the middle of a field. The quote itself is
                // never kept, so x"y"z becomes xyz.
                if (c == '"')
                {
                    inQuotes = true;
                }
                else if (c == ',')
                {
                    fields.Add(current.ToString().Trim());
                    current.Clear();
                }
                else
                {
                    current.Append(c);
                }
            }
        }

        // The last field is added after the loop, so a trailing comma gives an empty last field.
        // Trim runs on the whole field, so it also removes spaces that were inside quotes at the
        // field's edges.
        fields.Add(current.ToString().Trim());
        return fields.ToArray();
    }

    private static string EscapeCsvField(string field)
    {
        // A field is quoted only if it contains a comma, a quote or '\n', and inner quotes are
        // doubled: He said "hi" becomes "He said ""hi""".
        if (field.Contains(',') || field.Contains('"') || field.Contains('\n'))
            return "\"" + field.Replace("\"", "\"\"") + "\"";
        return field;
    }
}
