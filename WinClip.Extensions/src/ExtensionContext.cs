/*
 * Bundles the logger, data directory path and configuration an extension gets at initialization,
 * rejecting null for any of the three so each property is non-null once constructed.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace WinClip.Extensions;

/// <summary>Context passed to extensions during initialization.</summary>
public sealed class ExtensionContext
{
    public ILogger Logger { get; }
    public string DataDirectory { get; }
    public IConfiguration Configuration { get; }

    public ExtensionContext(ILogger logger, string dataDirectory, IConfiguration configuration)
    {
        Logger = logger ?? throw new ArgumentNullException(nameof(logger));
        DataDirectory = dataDirectory ?? throw new ArgumentNullException(nameof(dataDirectory));
        Configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
    }
}
