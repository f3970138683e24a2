using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace WinClip.Integrations.Blip;

/// <summary>
/// Service for detecting Blip installation and running state.
/// Handles finding the Blip executable via multiple methods.
/// </summary>
public class BlipDetector : IBlipDetector
{
    private bool? _isInstalledCache = null;
    private string? _executablePathCache = null;

    /// <summary>
    /// Checks if Blip is installed on the system.
    /// </summary>
    /// <returns>True if Blip is found on the system; otherwise, false.</returns>
    public bool IsInstalled()
    {
        // Return cached result if available
        if (_isInstalledCache == true)
        {
            return true;
        }

        // Method 1: Check common installation paths
        var blipPath = GetBlipExecutablePath();
        if (!string.IsNullOrEmpty(blipPath))
        {
            _isInstalledCache = true;
            return true;
        }

        // Method 2: Check if Blip process is running
        if (IsBlipRunning())
        {
            _isInstalledCache = true;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Gets the full path to the Blip executable.
    /// </summary>
    /// <returns>The full path to Blip.exe, or null if not found.</returns>
    public string? GetBlipExecutablePath()
    {
        // Return cached result if available and still valid
        if (_executablePathCache != null)
        {
            // The cached path is checked again on every call, so an uninstalled or moved
            // executable is noticed and the full search runs again, even though the IsInstalled
            // cache stays true.
            if (File.Exists(_executablePathCache))
            {
                return _executablePathCache;
            }
            else
            {
                // Cache is stale, clear it
                _executablePathCache = null;
            }
        }

        // Method 0: Check Windows Registry (highest priority - most authoritative)
        var registryPath = CheckRegistryForBlipPath();
        if (!string.IsNullOrEmpty(registryPath) && File.Exists(registryPath))
        {
            _executablePathCache = registryPath;
            return _executablePathCache;
        }

        // Method 1: Check common installation paths
        var possiblePaths = new[]
        {
            // AppData/Local/Microsoft/WindowsApps/blip.exe (MSIX packages)
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Microsoft", "WindowsApps", "blip.exe"),

            // Program Files/Blip/Blip.exe
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "Blip", "Blip.exe"),

            // Program Files (x86)/Blip/Blip.exe
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                "Blip", "Blip.exe"),

            // AppData/Local/Blip/Blip.exe
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Blip", "Blip.exe"),

            // AppData/Local/Programs/Blip/Blip.exe (Squirrel/WinGet pattern)
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs", "Blip", "Blip.exe"),

            // AppData/Local/Programs/blip/Blip.exe (lowercase variant)
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs", "blip", "Blip.exe"),

            // AppData/Local/blip/Blip.exe (lowercase variant)
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "blip", "Blip.exe"),

            // Scoop installation
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "scoop", "apps", "blip", "current", "Blip.exe"),
        };

        // The order of this array sets the priority, and the first existing file wins; on a
        // case-insensitive file system the lowercase variants usually match the same folders as
        // the entries above them.
        foreach (var path in possiblePaths)
        {
            if (File.Exists(path))
            {
                _executablePathCache = path;
                return _executablePathCache;
            }
        }

        // Method 2: Check if process is running (fallback method)
        try
        {
            var processes = Process.GetProcessesByName("Blip");
            foreach (var process in processes)
            {
                // When the main module cannot be read, for example when access is denied, that
                // process is skipped, and every process handle is released by the finally block
                // either way.
                try
                {
                    // Try to get main module path
                    var filePath = process.MainModule?.FileName;
                    if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
                    {
                        _executablePathCache = filePath;
                        // Returning early skips the later processes, so they are released here.
                        foreach (var other in processes) other.Dispose();
                        return _executablePathCache;
                    }
                }
                catch
                {
                    // Continue to next process or method if this fails
                    continue;
                }
                finally
                {
                    // OS cleanup: ensure process handles are always released
                    process.Dispose();
                }
            }
        }
        catch
        {
            // Continue to next method if this fails
        }

        // A lookup that finds nothing caches nothing, so the registry, the file paths and the
        // processes are all searched again on the next call.
        return null;
    }

    /// <summary>
    /// Checks the Windows Registry for the Blip installation path.
    /// Prioritized over other detection methods as it's the most reliable.
    /// </summary>
    /// <returns>The full path to Blip.exe, or null if not found in registry.</returns>
    private string? CheckRegistryForBlipPath()
    {
        try
        {
            // Method 0A: Check HKEY_LOCAL_MACHINE (system-wide installation)
            var installPath = GetRegistryValue(
                Registry.LocalMachine,
                @"SOFTWARE\Blip",
                "InstallPath");

            // The machine-wide key is tried before the per-user key, and a value whose folder has
            // no Blip.exe falls through to the next source instead of being returned.
            if (!string.IsNullOrEmpty(installPath))
            {
                var exePath = Path.Combine(installPath, "Blip.exe");
                if (File.Exists(exePath))
                {
                    return exePath;
                }
            }

            // Method 0B: Check HKEY_CURRENT_USER (current user installation)
            installPath = GetRegistryValue(
                Registry.CurrentUser,
                @"SOFTWARE\Blip",
                "InstallPath");

            if (!string.IsNullOrEmpty(installPath))
            {
                var exePath = Path.Combine(installPath, "Blip.exe");
                if (File.Exists(exePath))
                {
                    return exePath;
                }
            }
        }
        catch
        {
            // Registry access failed, but don't fail the entire check
            // We'll fall back to other detection methods
        }

        return null;
    }

    /// <summary>
    /// Safely reads a registry value from either HKLM or HKCU.
    /// </summary>
    /// <param name="hive">The registry hive (LocalMachine or CurrentUser).</param>
    /// <param name="keyPath">The registry key path (e.g., @"SOFTWARE\Blip").</param>
    /// <param name="valueName">The name of the registry value to read.</param>
    /// <returns>The string value from the registry, or null if not found or inaccessible.</returns>
    private string? GetRegistryValue(
        RegistryKey hive,
        string keyPath,
        string valueName)
    {
        try
        {
#pragma warning disable CA1416 // This call site is reachable on all platforms; Registry only available on Windows
            using var key = hive.OpenSubKey(keyPath);
            // A value that is not a string is converted with ToString, so an unexpected value type
            // produces a path that will most likely fail the File.Exists check.
            return key?.GetValue(valueName)?.ToString();
#pragma warning restore CA1416
        }
        catch
        {
            // Silently fail if registry access is denied or key doesn't exist
            return null;
        }
    }

    /// <summary>
    /// Checks if Blip is currently running.
    /// </summary>
    /// <returns>True if Blip process is running; otherwise, false.</returns>
    public bool IsBlipRunning()
    {
        Process[]? processes = null;
        try
        {
            processes = Process.GetProcessesByName("Blip");
            // Matching is by process name only, so any process named Blip counts, whether or not
            // it is this application.
            return processes.Length > 0;
        }
        catch
        {
            return false;
        }
        finally
        {
            // OS cleanup: dispose all process handles to prevent resource leaks
            if (processes != null)
            {
                // The array holds live handles that are released here, on both the success path
                // and the failure path.
                foreach (var process in processes)
                {
                    process.Dispose();
                }
            }
        }
    }
}
