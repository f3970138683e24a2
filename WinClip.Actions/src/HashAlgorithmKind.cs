namespace WinClip.Actions;

/// <summary>
/// The digests HashAction computes; the names are shown in its messages.
/// </summary>
public enum HashAlgorithmKind
{
    MD5,
    SHA1,
    SHA256
}
