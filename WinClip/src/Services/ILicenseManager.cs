using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace WinClip.Services
{
    /// <summary>
    /// Service for managing license state and validation operations.
    /// </summary>
    public interface ILicenseManager
    {
        /// <summary>Current license information (never null - starts as Free).</summary>
        Models.LicenseInfo CurrentLicense { get; }
        
        /// <summary>True when Pro license is active and valid.</summary>
        bool IsPro { get; }

        /// <summary>True when we're inside the initial free-trial window (no Pro, not yet expired).</summary>
        bool IsTrialActive { get; }

        /// <summary>Days remaining in the free trial, or 0 when Pro-active or already expired.</summary>
        int TrialDaysRemaining { get; }

        /// <summary>True when the trial window has elapsed and Pro has NOT been activated.</summary>
        bool IsTrialExpired { get; }
        
        /// <summary>Attempts to activate a Pro license with the provided key.</summary>
        Task<Models.LicenseValidationResult> ActivateAsync(string licenseKey);
        
        /// <summary>Revalidates the current license against the activation service.</summary>
        Task<Models.LicenseValidationResult> RevalidateAsync();
        
        /// <summary>Deactivates the current license and returns to free mode.</summary>
        Task DeactivateAsync();
        
        /// <summary>Loads cached license state from settings on startup.</summary>
        void RestoreFromSettings();
    }
}
