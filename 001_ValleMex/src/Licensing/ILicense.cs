using System;

namespace ValleMex.Licensing {
    /// <summary>
    /// Describe required methods to validate a license.
    /// </summary>
    public interface ILicense {
        // Properties.
        string Value { get; }
        LicenseStatus Status { get; }
        DateTime ExpirationDate { get; }
        LicenseType Type { get; }
        /// <summary>
        /// The minute difference is a string, so parse it before doing arithmetic.
        /// </summary>
        string DiffInMin { get; }

        // Events.
        event Action<bool> ValidateComplete;

        // Methods.
        /// <summary>
        /// Validate the given license.
        /// </summary>
        /// <param name="license"></param>
        /// <param name="async"></param>
        /// <param name="OnValidateComplete"></param>
        void Validate( string license, bool async = true, Action<bool> OnValidateComplete = null);
    }

    /// <summary>
    /// Status and Type are independent. FreeTrialPeriodExpired is a type, so it can appear
    /// alongside any status.
    /// </summary>
    public enum LicenseStatus { Valid, Expired, Invalid }
    public enum LicenseType { Basic, Pro, Unknown, FreeTrial, FreeTrialPeriodExpired }

    /// <summary>
    /// Type here is a raw string, not a LicenseType, so callers must map it themselves. diffInMin
    /// is also a string.
    /// </summary>
    public struct ValidationResponse
    {
        /// <summary>
        /// Láve is Valid or not..
        /// </summary>
        public bool Valid;
        /// <summary>
        /// Lave is expired or not
        /// </summary>
        public bool Expired;
        /// <summary>
        /// Lave type weather it in FD AD RC....
        /// </summary>
        public string Type;
        /// <summary>
        /// Lave Expiration date
        /// </summary>
        public DateTime ExpireDate;
        /// <summary>
        /// Contains the diffInMin"" + diff.TotalMinutes.
        /// </summary>
        public string diffInMin;

    }
}
