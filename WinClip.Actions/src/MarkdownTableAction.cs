/*
 * Turns comma- or tab-separated lines into a padded Markdown table and copies it to the clipboard.
 * IsRelevantFor offers it only for multi-line text whose first line holds a comma or a tab.
 * ExecuteAsync drops blank lines and picks the delimiter from the first line. It parses each line
 * through ParseRow, which hands commas to the quote-aware ParseCsvRow and splits tabs directly,
 * then sizes every column to its widest cell. The first non-blank line always becomes the header
 * row.
 */
namespace WinClip.Actions;

/// <summary>
/// Converts CSV/TSV data into a Markdown table. Auto-detects comma vs tab delimiters,
/// parses the header row, and outputs an aligned Markdown table.
/// </summary>
public class MarkdownTableAction : IAction, IContextualAction
{
    public string Name => "Markdown Table";
    public string Description => "Convert CSV/TSV data to a Markdown table";
    public string IconName => "Table";
    public bool IsAvailable() => true;

    public bool IsRelevantFor(string selectedText)
    {
        if (string.IsNullOrWhiteSpace(selectedText)) return false;
        if (!selectedText.Contains('\n')) return false;

        var firstLine = selectedText.Split(["\r\n", "\n"], StringSplitOptions.None)[0];
        return firstLine.Contains(',') || firstLine.Contains('\t');
    }

    public Task<ActionResult> ExecuteAsync(string selectedText, ActionContext? context = null)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(selectedText))
                return Task.FromResult(ActionResult.FailureResult("No text selected"));

            // Parse lines
            string[] lines = selectedText.Split(["\r\n", "\n"], StringSplitOptions.None)
                .Where(l => !string.IsNullOrWhiteSpace(l))
                .ToArray();

            if (lines.Length < 1)
                return Task.FromResult(ActionResult.FailureResult("Need at least a header row"));

            // Detect delimiter from first line
            char delimiter = lines[0].Contains('\t') ? '\t' : ',';

            // Parse all rows; a bar inside a cell is escaped so it is not read as a column separator
            string[][] rows = lines.Select(l => ParseRow(l, delimiter).Select(f => f.Replace("|", @"\|")).ToArray()).ToArray();

            // Determine max column count
            int colCount = rows.Max(r => r.Length);

            // Calculate column widths (minimum 3 for the Markdown separator)
            int[] widths = new int[colCount];
            // Rows may differ in length, so only the columns a row actually has can widen a width;
            // missing cells are later written as empty strings padded to that width.
            foreach (var row in rows)
                for (int i = 0; i < row.Length; i++)
                    widths[i] = Math.Max(widths[i], row[i].Length);

            // Widths below three are raised because the separator row needs at least three dashes;
            // for a header "id" the width becomes 3, giving "id " above "---".
            for (int i = 0; i < widths.Length; i++)
                widths[i] = Math.Max(widths[i], 3);

            // Build Markdown table
            var md = new System.Text.StringBuilder();

            // Header row
            md.Append("| ");
            for (int c = 0; c < colCount; c++)
            {
                // A header with fewer fields than colCount gets empty cells, so every line has the
                // same number of bars.
                string cell = c < rows[0].Length ? rows[0][c] : "";
                md.Append(cell.PadRight(widths[c]));
                md.Append(" | ");
            }
            md.AppendLine();

            // Separator row
            md.Append("| ");
            for (int c = 0; c < colCount; c++)
            {
                md.Append(new string('-', widths[c]));
                md.Append(" | ");
            }
            md.AppendLine();

            // Data rows
            for (int r = 1; r < rows.Length; r++)
            {
                md.Append("| ");
                for (int c = 0; c < colCount; c++)
                {
                    string cell = c < rows[r].Length ? rows[r][c] : "";
                    md.Append(cell.PadRight(widths[c]));
                    md.Append(" | ");
                }
                md.AppendLine();
            }

            // Each row ends with " | ", so every line keeps a trailing space; only the final line
            // break is trimmed away.
            ClipboardService.Set(md.ToString().TrimEnd('\r', '\n'));
            return Task.FromResult(ActionResult.SuccessResult(
                $"Markdown table ({rows.Length} rows, {colCount} cols) copied to clipboard"));
        }
        catch (Exception ex)
        {
            return Task.FromResult(ActionResult.FailureResult("Failed to create Markdown table", ex));
        }
    }

    private static string[] ParseRow(string line, char delimiter)
    {
        if (delimiter == ',')
        {
            return ParseCsvRow(line);
        }

        // Tab-separated fields get no quote handling and are only trimmed, so a field written as
        // "b" keeps its quote characters.
        return line.Split(delimiter).Select(f => f.Trim()).ToArray();
    }

    // CSV — basic parser that respects quotes
    private static string[] ParseCsvRow(string line)
    {
        var fields = new List<string>();
        var current = new System.Text.StringBuilder();
        bool inQuotes = false;

        // A single pass tracks whether it is inside quotes; commas split fields only outside them,
        // so a,"b, ""c""",d gives a, b, "c" and d.
        for (int i = 0; i < line.Length; i++)
        {
            char ch = line[i];
            if (inQuotes)
            {
                if (ch == '"')
                {
                    // Inside quotes a doubled quote stands for one literal quote, and the index
                    // skips the second one.
                    if (i + 1 < line.Length && line[i + 1] == '"')
                    {
                        current.Append('"');
                        i++;
                    }
                    else
                    {
                        inQuotes = false;
                    }
                }
                else
                {
                    current.Append(ch);
                }
            }
            else
            {
                // A quote outside quotes opens a quoted section even in mid-field, and the quote
                // character itself is dropped.
                if (ch == '"')
                {
                    inQuotes = true;
                }
                else if (ch == ',')
                {
                    fields.Add(current.ToString().Trim());
                    current.Clear();
                }
                else
                {
                    current.Append(ch);
                }
            }
        }

        // The last field is added after the loop, so a trailing comma yields an empty final field
        // and an unclosed quote puts the rest of the line into that field.
        fields.Add(current.ToString().Trim());
        return fields.ToArray();
    }
}
