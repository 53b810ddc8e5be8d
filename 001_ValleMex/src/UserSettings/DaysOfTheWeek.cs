/*
 * Keeps one persisted on/off flag per weekday, all on by default, behind a single lazily created
 * instance. parseJSON, Set and toJSON let callers change or export the flags. GetFlags packs them
 * into a Scheduler.Days bit mask, so it reflects whatever those calls last wrote.
 */
using ValleMex.Settings;
using ValleMex.Utils.TaskScheduler;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace ValleMex.UserSettings
{
    public class DaysOfTheWeek
    {
        private static DaysOfTheWeek _this;

        private DaysOfTheWeek()
        {
        }

        public static DaysOfTheWeek GetInstance()
        {
            if (_this != null)
                return _this;
            else
                return _this = new DaysOfTheWeek();
        }

        public PersistentBool Monday = new PersistentBool("Monday", "DaysOfTheWeek", true);
        public PersistentBool Tuesday = new PersistentBool("Tuesday", "DaysOfTheWeek", true);
        public PersistentBool Wednesday = new PersistentBool("Wednesday", "DaysOfTheWeek", true);
        public PersistentBool Thursday = new PersistentBool("Thursday", "DaysOfTheWeek", true);
        public PersistentBool Friday = new PersistentBool("Friday", "DaysOfTheWeek", true);
        public PersistentBool Saturday = new PersistentBool("Saturday", "DaysOfTheWeek", true);
        public PersistentBool Sunday = new PersistentBool("Sunday", "DaysOfTheWeek", true);

        /// <summary>
        /// Assigns bits from Sunday at bit 0 to Saturday at bit 6, each as 2 raised to its index.
        /// With only Monday and Friday on, the result is 2 | 32 = 34. With no day on, the result
        /// stays None.
        /// </summary>
        public Scheduler.Days GetFlags()
        {
            int index = 0;
            Scheduler.Days days = Scheduler.Days.None;

            if (Sunday.Value) days |= (Scheduler.Days)Math.Pow(2, index);
            index++;

            if (Monday.Value) days |= (Scheduler.Days)Math.Pow(2, index);
            index++;

            if (Tuesday.Value) days |= (Scheduler.Days)Math.Pow(2, index);
            index++;

            if (Wednesday.Value) days |= (Scheduler.Days)Math.Pow(2, index);
            index++;

            if (Thursday.Value) days |= (Scheduler.Days)Math.Pow(2, index);
            index++;

            if (Friday.Value) days |= (Scheduler.Days)Math.Pow(2, index);
            index++;

            if (Saturday.Value) days |= (Scheduler.Days)Math.Pow(2, index);
            index++;


            return days;
        }

        /// <summary>
        /// Each key is cast straight to bool, so all seven keys must be present and hold a value
        /// convertible to bool, or the cast throws. Keys are assigned in a fixed order, so if a
        /// later key throws, the days assigned before it keep their new values.
        /// </summary>
        public void parseJSON(string json)
        {
            var jsonObject = (JObject)JsonConvert.DeserializeObject(json);
            this.Monday.Value = (bool)jsonObject["Monday"];
            this.Tuesday.Value = (bool)jsonObject["Tuesday"];
            this.Wednesday.Value = (bool)jsonObject["Wednesday"];
            this.Thursday.Value = (bool)jsonObject["Thursday"];
            this.Friday.Value = (bool)jsonObject["Friday"];
            this.Saturday.Value = (bool)jsonObject["Saturday"];
            this.Sunday.Value = (bool)jsonObject["Sunday"];
        }

        /// <summary>
        /// Matches the English day name exactly and case-sensitively, the form DayOfWeek.ToString()
        /// produces. Any other string changes nothing.
        /// </summary>
        public void Set(string day, bool value)
        {
            if ("Monday" == day) this.Monday.Value = value;
            else if ("Tuesday" == day) this.Tuesday.Value = value;
            else if ("Wednesday" == day) this.Wednesday.Value = value;
            else if ("Thursday" == day) this.Thursday.Value = value;
            else if ("Friday" == day) this.Friday.Value = value;
            else if ("Saturday" == day) this.Saturday.Value = value;
            else if ("Sunday" == day) this.Sunday.Value = value;
        }

        /// <summary>
        /// Serializes the public fields with Newtonsoft defaults, so each day's entry takes
        /// whatever shape PersistentBool serializes to.
        /// </summary>
        public string toJSON()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
