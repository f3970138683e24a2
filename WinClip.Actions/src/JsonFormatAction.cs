/*
 * Checks that the selection parses as JSON, rewrites it indented or compact depending on the mode,
 * and copies the result to the clipboard.
 */
using System.Text.Json;
using WinClip.Core;

namespace WinClip.Actions;

/// <summary>
/// Action to prettify or minify JSON text
/// </summary>
public class JsonFormatAction : IAction, IContextualAction
{
    private readonly JsonFormatMode _mode;

    public JsonFormatAction(JsonFormatMode mode)
    {
        _mode = mode;
    }

    public string Name => _mode switch
    {
        JsonFormatMode.Prettify => "JSON Prettify",
        JsonFormatMode.Minify => "JSON Minify",
        _ => "JSON Format"
    };

    public string Description => _mode switch
    {
        JsonFormatMode.Prettify => "Format JSON with indentation",
        JsonFormatMode.Minify => "Minify JSON to a single line",
        _ => "Format JSON"
    };

    public string IconName => "Code";

    public bool IsAvailable() => true;

    public bool IsRelevantFor(string selectedText)
    {
        if (string.IsNullOrWhiteSpace(selectedText))
            return false;

        var trimmed = selectedText.TrimStart();
        // This is only a cheap prefix test for the menu. Whether the JSON is valid is decided when
        // the action runs.
        return trimmed.StartsWith('{') || trimmed.StartsWith('[');
    }

    public Task<ActionResult> ExecuteAsync(string selectedText, ActionContext? context = null)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(selectedText))
                return Task.FromResult(ActionResult.FailureResult("No text selected to format"));

            // Parse to validate
            using var doc = JsonDocument.Parse(selectedText);

            using var stream = new MemoryStream();
            // Only Prettify turns on indentation, so Minify and any other mode value produce
            // compact output.
            using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions
            {
                Indented = _mode == JsonFormatMode.Prettify,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            }))
            {
                // The inner using block disposes the writer, which flushes its buffered bytes into
                // the stream. Without that, stream.ToArray() could return incomplete output.
                doc.RootElement.WriteTo(writer);
            }
            var formatted = System.Text.Encoding.UTF8.GetString(stream.ToArray());

            ClipboardService.Set(formatted, 30);

            // Any mode other than Prettify is reported as "minified", which matches the compact
            // output written above.
            var modeLabel = _mode == JsonFormatMode.Prettify ? "prettified" : "minified";
            return Task.FromResult(ActionResult.SuccessResult($"JSON {modeLabel} and copied to clipboard"));
        }
        catch (JsonException)
        {
            // A parse failure, such as a trailing comma or a missing brace, gives this fixed
            // message without the exception details.
            return Task.FromResult(ActionResult.FailureResult("Invalid JSON — could not parse"));
        }
        catch (Exception ex)
        {
            return Task.FromResult(ActionResult.FailureResult("Failed to format JSON", ex));
        }
    }
}
