/*
 * One class serves eight text transforms, chosen by the TransformKind given to the constructor;
 * Name, Description and ExecuteAsync all switch on it. The result goes to the clipboard and is
 * returned with SuccessWithPaste. Only the clipboard write is inside the try block.
 */
namespace WinClip.Actions;

public class TextTransformAction : IAction
{
    public enum TransformKind
    {
        Uppercase,
        Lowercase,
        TitleCase,
        PascalCase,
        CamelCase,
        SnakeCase,
        KebabCase,
        Trim
    }

    private readonly TransformKind _kind;

    public TextTransformAction(TransformKind kind)
    {
        _kind = kind;
    }

    /// <summary>
    /// The "_" arm covers integer values cast to TransformKind that match no member.
    /// </summary>
    public string Name => _kind switch
    {
        TransformKind.Uppercase => "UPPERCASE",
        TransformKind.Lowercase => "lowercase",
        TransformKind.TitleCase => "Title Case",
        TransformKind.PascalCase => "PascalCase",
        TransformKind.CamelCase => "camelCase",
        TransformKind.SnakeCase => "snake_case",
        TransformKind.KebabCase => "kebab-case",
        TransformKind.Trim => "Trim",
        _ => "Transform"
    };

    public string Description => $"Transform text to {Name}";

    public string IconName => "TextTransform";

    public bool IsAvailable() => true;

    public Task<ActionResult> ExecuteAsync(string? selectedText, ActionContext? context = null)
    {
        if (string.IsNullOrWhiteSpace(selectedText))
            return Task.FromResult(ActionResult.FailureResult("No text to transform"));

        var result = _kind switch
        {
            TransformKind.Uppercase => selectedText.ToUpperInvariant(),
            TransformKind.Lowercase => selectedText.ToLowerInvariant(),
            TransformKind.TitleCase => ToTitleCase(selectedText),
            TransformKind.PascalCase => ToPascalCase(selectedText),
            TransformKind.CamelCase => ToCamelCase(selectedText),
            TransformKind.SnakeCase => ToSnakeCase(selectedText),
            TransformKind.KebabCase => ToKebabCase(selectedText),
            TransformKind.Trim => selectedText.Trim(),
            _ => selectedText
        };

        try
        {
            ClipboardService.Set(result, 30);
            return Task.FromResult(ActionResult.SuccessWithPaste($"Transformed to {Name}"));
        }
        catch (Exception ex)
        {
            return Task.FromResult(ActionResult.FailureResult("Failed to set clipboard", ex));
        }
    }

    /// <summary>
    /// Lowercases first because TextInfo.ToTitleCase leaves all-uppercase words unchanged, so "NASA
    /// rocket" becomes "Nasa Rocket".
    /// </summary>
    private static string ToTitleCase(string text)
    {
        return System.Globalization.CultureInfo.InvariantCulture.TextInfo
            .ToTitleCase(text.ToLowerInvariant());
    }

    /// <summary>
    /// Splits only on whitespace, underscores and hyphens, then capitalizes each word's first
    /// character and lowercases the rest. "hello-WORLD foo_bar" becomes "HelloWorldFooBar", but
    /// "myValue" becomes "Myvalue". Input made only of separators, such as "---", is returned
    /// unchanged.
    /// </summary>
    private static string ToPascalCase(string text)
    {
        // Split on whitespace, hyphens, underscores
        var words = System.Text.RegularExpressions.Regex.Split(text, @"[\s_\-]+")
            .Where(w => w.Length > 0)
            .ToArray();

        if (words.Length == 0) return text;

        return string.Concat(words.Select(w =>
            char.ToUpperInvariant(w[0]) + w[1..].ToLowerInvariant()));
    }

    /// <summary>
    /// Same splitting as ToPascalCase, but the first word is fully lowercased: "Hello World"
    /// becomes "helloWorld".
    /// </summary>
    private static string ToCamelCase(string text)
    {
        var words = System.Text.RegularExpressions.Regex.Split(text, @"[\s_\-]+")
            .Where(w => w.Length > 0)
            .ToArray();

        if (words.Length == 0) return text;

        return words[0].ToLowerInvariant() +
               string.Concat(words.Skip(1).Select(w =>
                   char.ToUpperInvariant(w[0]) + w[1..].ToLowerInvariant()));
    }

    /// <summary>
    /// Splits only at a lowercase-to-uppercase pair. "myValue Test" becomes "my_Value Test", then
    /// "my_Value_Test", then "my_value_test", while "HTTPServer" becomes "httpserver". Non-ASCII
    /// letters count as separators, so "café" becomes "caf".
    /// </summary>
    private static string ToSnakeCase(string text)
    {
        // Insert underscores at PascalCase/camelCase boundaries, then replace non-alphanumeric
        var withUnderscores = System.Text.RegularExpressions.Regex.Replace(text, @"([a-z])([A-Z])", "$1_$2");
        var normalized = System.Text.RegularExpressions.Regex.Replace(withUnderscores, @"[^a-zA-Z0-9]+", "_");
        return normalized.Trim('_').ToLowerInvariant();
    }

    /// <summary>
    /// Same word boundaries as snake_case, joined with hyphens: "myHTTP value" becomes "my-http-value".
    /// </summary>
    private static string ToKebabCase(string text) => ToSnakeCase(text).Replace('_', '-');
}
