/*
 * Plain data holders for a driver update event and its feedback entries. Every string starts empty
 * rather than null, and each UpdateEvent gets its own empty Feedback list, so callers can append
 * to it without checks.
 */
using System.Collections.Generic;

namespace ValleMex.Scanner
{
    public class UpdateEvent
    {
        public string UpdateEventId = string.Empty;
        public string Uuid = string.Empty;
        public string Windows = string.Empty;
        public string WinId = string.Empty;
        public string WinIdDesc = string.Empty;
        public string InstalledDrDate = string.Empty;
        public string NewDrDate = string.Empty;
        public string NewVer = string.Empty;
        public string NewDrId = string.Empty;
        public string NewVendorId = string.Empty;
        public List<EventFeedback> Feedback = new List<EventFeedback>();
    }

    public class EventFeedback
    {
        public EventFeedbackValueType ValueType;
        public DriverFeedbackType Value;
        public string UserComments = string.Empty;
    }

    public enum EventFeedbackValueType
    {
        Update,
        UserFeedback,
        Reboot
    }
}
