/*
 * Disposable contract offering an Initialize call and an UpdateStatus call that takes an enabled
 * flag.
 */
namespace WinClip.Services;

public interface ITrayIconService : IDisposable
{
    void Initialize();
    void UpdateStatus(bool enabled);
}
