/*
 * Runs a license validation with a key the test network refuses, and checks four things: the
 * request hit the validate endpoint with that key, both the callback and the ValidateComplete
 * event reported false, the status became Invalid, and the stored key did not change.
 */
using System;
using System.IO;
using ValleMex.Licensing;
using Xunit;

namespace ValleMex.Tests
{
    /// <summary>
    /// Licensing.License against the maker's server stand-in, which refuses every key.
    /// </summary>
    [Collection("WebForm")]
    public class LicenseTests
    {
        [Fact]
        public void RefusedKeyLeavesTheProgramUnregistered()
        {
            InChild.Run(typeof(LicenseTests), nameof(RefusedKeyInChild));
        }

        public static void RefusedKeyInChild()
        {
            TestNetwork.EnsureStarted();
            const string key = "TEST-4F2A-9C1B-77D0";
            License license = License.GetInstance();
            // Read before validating, so the last assertion can show that a refused key is never
            // written over the stored one.
            string storedKey = license.Value;
            bool? answer = null, heard = null;
            Action<bool> listener = valid => heard = valid;
            license.ValidateComplete += listener;
            try
            {
                // The assertions read answer and heard right after this returns, so the test
                // relies on both the callback and the event having run by then.
                license.Validate(key, false, valid => answer = valid);
            }
            finally
            {
                // Removed in finally so the handler does not stay attached to the instance
                // GetInstance returns.
                license.ValidateComplete -= listener;
            }

            Assert.Contains("/license/validate", File.ReadAllText(TestNetwork.LogPath));
            Assert.Contains(key, File.ReadAllText(TestNetwork.LogPath));
            Assert.False(answer);
            Assert.False(heard);
            Assert.Equal(LicenseStatus.Invalid, license.Status);
            Assert.Equal(storedKey, license.Value);
        }
    }
}
