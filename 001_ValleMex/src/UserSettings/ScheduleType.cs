/*
 * Holds the persisted schedule type id, defaulting to "option4", behind one lazily created
 * instance, and converts it to and from JSON.
 */
using ValleMex.Settings;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ValleMex.UserSettings
{
    public class ScheduleType
    {
        private static ScheduleType _this;

        private ScheduleType()
        {
        }

        public static ScheduleType GetInstance()
        {
            if (_this != null)
                return _this;
            else
                return _this = new ScheduleType();
        }

        public PersistentValue Id = new PersistentValue("Id", "ScheduleType", "option4");

        public void parseJSON(string json)
        {
            var jsonObject = (JObject)JsonConvert.DeserializeObject(json);
            // A missing Id key makes the indexer return null and the ToString call throw.
            this.Id.Value = jsonObject["Id"].ToString();
        }

        public string toJSON()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
