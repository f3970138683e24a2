namespace WinClip.Models
{
    /// <summary>
    /// Represents sensitive data handling settings.
    /// </summary>
    public class SensitiveDataSettings
    {
        /// <summary>
        /// Gets or sets the expiry duration in seconds.
        /// </summary>
        public int ExpiryDurationSeconds { get; set; }

        /// <summary>
        /// Gets or sets whether auto-expiry is enabled.
        /// </summary>
        public bool AutoExpiryEnabled { get; set; }

        /// <summary>
        /// Initializes a new instance of the SensitiveDataSettings class.
        /// </summary>
        public SensitiveDataSettings()
        {
            // Both defaults apply to any new instance until they are overwritten.
            ExpiryDurationSeconds = 60; // Default: 60 seconds
            AutoExpiryEnabled = true;   // Default: enabled
        }
    }
}
