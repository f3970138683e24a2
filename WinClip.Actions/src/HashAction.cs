/*
 * Hashes the UTF-8 bytes of the selected text with MD5, SHA1 or SHA256, chosen by the constructor
 * argument, and copies the lowercase hex digest to the clipboard.
 */
using System.Security.Cryptography;
using System.Text;
using WinClip.Core;

namespace WinClip.Actions;

/// <summary>
/// Action to generate hash of selected text
/// </summary>
public class HashAction : IAction
{
    private readonly HashAlgorithmKind _algorithm;

    public HashAction(HashAlgorithmKind algorithm)
    {
        _algorithm = algorithm;
    }

    /// <summary>
    /// An unknown enum value gets the plain name "Hash" here and is hashed with SHA256 below.
    /// </summary>
    public string Name => _algorithm switch
    {
        HashAlgorithmKind.MD5 => "Hash MD5",
        HashAlgorithmKind.SHA1 => "Hash SHA1",
        HashAlgorithmKind.SHA256 => "Hash SHA256",
        _ => "Hash"
    };

    public string Description => $"Generate {_algorithm} hash of selected text";
    public string IconName => "Hash";

    public bool IsAvailable()
    {
        return true;
    }

    public Task<ActionResult> ExecuteAsync(string selectedText, ActionContext? context = null)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(selectedText))
            {
                return Task.FromResult(ActionResult.FailureResult("No text selected to hash"));
            }

            // The text is not trimmed, so "abc" and "abc " hash differently. Only empty or
            // whitespace-only text is rejected.
            var bytes = Encoding.UTF8.GetBytes(selectedText);
            // The digest is lowercase hex: 32 characters for MD5, 40 for SHA1 and 64 for SHA256.
            string hash = _algorithm switch
            {
                HashAlgorithmKind.MD5 => Convert.ToHexString(MD5.HashData(bytes)).ToLowerInvariant(),
                HashAlgorithmKind.SHA1 => Convert.ToHexString(SHA1.HashData(bytes)).ToLowerInvariant(),
                HashAlgorithmKind.SHA256 => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
                _ => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant()
            };
            ClipboardService.Set(hash, 30);
            return Task.FromResult(ActionResult.SuccessResult($"{_algorithm} hash copied to clipboard"));
        }
        catch (Exception ex)
        {
            return Task.FromResult(ActionResult.FailureResult($"Failed to compute {_algorithm} hash", ex));
        }
    }
}
