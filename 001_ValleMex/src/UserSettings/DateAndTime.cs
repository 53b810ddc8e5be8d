/*
 * Holds one shared schedule date and time as persisted values and converts them to and from JSON.
 * GetInstance creates the single instance on its first call and returns that same instance
 * afterwards.
 */
using ValleMex.Settings;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace ValleMex.UserSettings
{
    public class DateAndTime
    {
        private static DateAndTime _this;

        private DateAndTime()
        {
        }

        public static DateAndTime GetInstance()
        {
            if (_this != null)
                return _this;
            else
                return _this = new DateAndTime();
        }

        /// <summary>
        /// Defaults to the local date at the moment the instance is created, written as two-digit
        /// month, two-digit day and four-digit year separated by slashes.
        /// </summary>
        public PersistentValue Date = new PersistentValue("Date", "DateAndTime", DateTime.Now.ToString("MM/dd/yyyy"));
        /// <summary>
        /// "hh" is the 12-hour clock and "tt" its AM/PM marker, so 14:30 is stored as "02:30 PM".
        /// </summary>
        public PersistentValue Time = new PersistentValue("Time", "DateAndTime", DateTime.Now.ToString("hh:mm tt"));

        /// <summary>
        /// Reads the Date and Time keys as strings. A missing key makes the indexer return null and
        /// the ToString call throw.
        /// </summary>
        public void parseJSON(string json)
        {
            var jsonObject = (JObject)JsonConvert.DeserializeObject(json);
            this.Date.Value = jsonObject["Date"].ToString();
            this.Time.Value = jsonObject["Time"].ToString();
        }

        public string toJSON()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
