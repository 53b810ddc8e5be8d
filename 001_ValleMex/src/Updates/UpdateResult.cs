/*
 * Plain data holders for the outcome of an update run and of an update check, whose constructors
 * set every property to a non-null starting value.
 */
using System;

namespace ValleMex.Updates
{
    public class UpdateResult
    {
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public UpdateTerminationStatus ExitStatus { get; set; }
        public Version Version { get; set; }

        public UpdateResult()
        {
            ExitStatus = UpdateTerminationStatus.None;
            Version = new Version();

            StartTime = new DateTime();
            EndTime = new DateTime();
        }
    }

    public class CheckResult
    {
        public String Id { get; set; }
        public String Url { get; set; }
        public String Tag { get; set; }
        public long SizeInBytes { get; set; }
        public String LocalPath { get; set; }
        public DateTime Timestamp { get; set; }
        public Version AvailableVersion { get; set; }

        public CheckResult()
        {
            Id = "";
            Url = "";
            Tag = "";
            LocalPath = "";
            // -1 cannot be a real byte count, so it lets a caller tell that the size was never
            // filled in; the parameterless Version here is 0.0.
            SizeInBytes = -1;
            Timestamp = DateTime.MinValue;
            AvailableVersion = new Version();
        }
    }
}
