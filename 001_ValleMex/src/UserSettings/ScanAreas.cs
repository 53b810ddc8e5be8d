/*
 * Keeps persisted driver-scan options, three bool flags and a download folder string, in a
 * process-wide instance. They are stored under the class name as group and can be read from or
 * written to JSON.
 */
using ValleMex.Settings;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ValleMex.UserSettings
{
    public class ScanAreas
    {
        private static ScanAreas _this;

        public PersistentBool IncludeSystemDevices = new PersistentBool("IncludeSystemDevices", typeof(ScanAreas).Name);
        public PersistentBool IncludeUnplugged = new PersistentBool("IncludeUnplugged", typeof(ScanAreas).Name);
        public PersistentBool IncludeBrandedDriversOnly = new PersistentBool("IncludeBrandedDriversOnly", typeof(ScanAreas).Name);
        /// <summary>
        /// Created without a default, so nothing is written to the file when no entry exists.
        /// </summary>
        public PersistentValue DownloadFolder = new PersistentValue("DownloadFolder", typeof(ScanAreas).Name);

        private ScanAreas()
        {
        }

        public static ScanAreas GetInstance()
        {
            return _this ?? (_this = new ScanAreas());
        }

        public void parseJSON(string json)
        {
            var jsonObject = (JObject)JsonConvert.DeserializeObject(json);
            IncludeSystemDevices.Value = (bool)jsonObject["IncludeSystemDevices"];
            IncludeUnplugged.Value = (bool)jsonObject["IncludeUnplugged"];
            IncludeBrandedDriversOnly.Value = (bool)jsonObject["IncludeBrandedDriversOnly"];
            // Each assignment saves immediately; unlike the bool flags, the folder string is
            // written even when it is unchanged.
            DownloadFolder.Value = (string)jsonObject["DownloadFolder"];
        }
        public string toJSON()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
