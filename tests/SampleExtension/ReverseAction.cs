using WinClip.Actions;
using WinClip.Extensions;

namespace SampleExtension;

/// <summary>The extension's entry point; records the context it was given.</summary>
public sealed class SampleEntry : IExtension
{
    public string Id => "sample.reverse";
    public Task InitializeAsync(ExtensionContext context)
    {
        File.WriteAllText(Path.Combine(context.DataDirectory, "initialized.txt"), Id);
        return Task.CompletedTask;
    }
    public void Dispose() { }
}

/// <summary>Reverses the selected text and reports it in the message.</summary>
public sealed class ReverseAction : IAction
{
    public string Name => "Reverse Text";
    public string Description => "Reverse the characters";
    public string IconName => "Text";
    public bool IsAvailable() => true;
    public Task<ActionResult> ExecuteAsync(string selectedText, ActionContext? context = null)
        => Task.FromResult(ActionResult.SuccessResult(new string(selectedText.Reverse().ToArray())));
}
