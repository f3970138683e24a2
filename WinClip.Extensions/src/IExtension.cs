namespace WinClip.Extensions;

/// <summary>
/// Entry point of an extension assembly, initialized once after loading.
/// </summary>
public interface IExtension : IDisposable
{
    /// <summary>Extension unique identifier.</summary>
    string Id { get; }

    /// <summary>Initialize the extension with its context.</summary>
    Task InitializeAsync(ExtensionContext context);
}
