/*
 * Opens Google Translate through IBrowserService with the selection in the query and the source
 * language set to auto-detect. The target language comes from the "Translate:TargetLanguage"
 * setting, with "en" as the default. Nothing is put on the clipboard.
 */
using Microsoft.Extensions.Configuration;

namespace WinClip.Actions;

public class TranslateAction : IAction
{
    private readonly IBrowserService _browserService;
    private readonly IConfiguration _configuration;

    public TranslateAction(IBrowserService browserService, IConfiguration configuration)
    {
        _browserService = browserService ?? throw new ArgumentNullException(nameof(browserService));
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
    }

    public string Name => "Translate";
    public string Description => "Translate selected text using Google Translate";
    public string IconName => "Translate";

    public bool IsAvailable() => true;

    public Task<ActionResult> ExecuteAsync(string? selectedText, ActionContext? context = null)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(selectedText))
                return Task.FromResult(ActionResult.FailureResult("No text selected to translate"));

            var targetLang = _configuration["Translate:TargetLanguage"] ?? "en";

            // WebUtility.UrlEncode turns spaces into "+", which the query string reads back as
            // spaces.
            var encoded = System.Net.WebUtility.UrlEncode(selectedText);
            // targetLang goes into the URL exactly as configured.
            var url = $"https://translate.google.com/?sl=auto&tl={targetLang}&text={encoded}&op=translate";

            _browserService.OpenUrl(url);
            return Task.FromResult(ActionResult.SuccessResult($"Opened translation (to {targetLang})"));
        }
        catch (Exception ex)
        {
            return Task.FromResult(ActionResult.FailureResult("Failed to open translation", ex));
        }
    }
}
