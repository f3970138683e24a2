using System.Collections.Generic;

namespace WinClip.Extensions;

/// <summary>
/// Key-value settings storage for an extension.
/// </summary>
public class ExtensionSettings
{
    private readonly Dictionary<string, object> _settings;

    /// <summary>Creates an empty settings instance.</summary>
    public ExtensionSettings()
    {
        _settings = new Dictionary<string, object>();
    }

    /// <summary>Creates settings from a dictionary.</summary>
    public ExtensionSettings(Dictionary<string, object> initialSettings)
    {
        // Copies the incoming dictionary, so later changes to the caller's dictionary do not
        // affect these settings and vice versa.
        _settings = new Dictionary<string, object>(initialSettings);
    }

    /// <summary>Gets a typed setting value by key.</summary>
    public T? Get<T>(string key)
    {
        if (_settings.TryGetValue(key, out var value))
        {
            // An exact type match returns directly; for example a stored int read as int skips
            // conversion.
            if (value is T typedValue)
                return typedValue;

            // Try to convert if types don't match
            try
            {
                // Conversion goes through IConvertible, so a stored string "42" read as int yields
                // 42, while "abc" throws and falls back below.
                return (T)Convert.ChangeType(value, typeof(T))!;
            }
            catch
            {
                // Any conversion failure, including a null stored value for a value type, returns
                // default instead of throwing.
                return default;
            }
        }
        return default;
    }

    /// <summary>Gets a typed setting value with a default fallback.</summary>
    public T GetOrDefault<T>(string key, T defaultValue)
    {
        // Get returns default(T) for a missing or unconvertible key, which for a value type is
        // not null; so both cases are checked here and give defaultValue for every type.
        if (!_settings.TryGetValue(key, out var value) || value is null) return defaultValue;
        try { return value is T typedValue ? typedValue : (T)Convert.ChangeType(value, typeof(T)); }
        catch { return defaultValue; }
    }

    /// <summary>Sets a setting value.</summary>
    public void Set(string key, object value)
    {
        _settings[key] = value;
    }

    /// <summary>Checks if a setting key exists.</summary>
    public bool ContainsKey(string key)
    {
        return _settings.ContainsKey(key);
    }

    /// <summary>Removes a setting by key.</summary>
    public bool Remove(string key)
    {
        return _settings.Remove(key);
    }

    /// <summary>Clears all settings.</summary>
    public void Clear()
    {
        _settings.Clear();
    }

    /// <summary>Gets all settings as a dictionary.</summary>
    public Dictionary<string, object> GetAll()
    {
        // Returns a copy so callers cannot change the stored settings through it.
        return new Dictionary<string, object>(_settings);
    }

    /// <summary>Number of settings.</summary>
    public int Count => _settings.Count;

    /// <summary>Enumerates all setting keys.</summary>
    public IEnumerable<string> Keys => _settings.Keys;
}
