/*
 * Stores named string settings, each identified by an id and a group, in a settings.xml file
 * beside the executable. Every instance shares one static XmlHelper, and each set writes straight
 * through to the file.
 */
using System;
using System.Windows.Forms;
using ValleMex.Utils;
using ValleMex.Utils.Helpers;

namespace ValleMex.Settings
{
    public class PersistentValue
    {
        public string Id { get; private set; }
        public string Group { get; private set; }

        public string Value
        {
            get { return _value; }
            set
            {
                try
                {
                    // The field is updated before saving, so if SetElement throws, the new value
                    // is kept in memory and the error is only logged.
                    _value = value;
                    _xmlHelper.SetElement(Id, Group, _value);
                }
                catch(Exception e)
                {
                   Logger.Report_Error(e,"PersistentValue \nValue set");
                }
            }
        }

        private string _value = "";
        private static string _settingsxml = Application.StartupPath + "\\settings.xml"; 
        private static XmlHelper _xmlHelper = new XmlHelper(_settingsxml);
        
        public PersistentValue(string identifier, string group = null, string defaultValue = null)
        {
            try
            {
                Id = identifier;
                // A null group is recorded as "UserSettings".
                Group = group == null ? "UserSettings" : group;
                _value = "";

                _value = _xmlHelper.GetElement(identifier, group);
                
                // A default is written only when no element was found and a default was passed;
                // any failure in the constructor is logged and swallowed.
                if (_value == null && defaultValue != null)
                {
                    _value = defaultValue;
                    _xmlHelper.SetElement(identifier, group, _value);
                }                
            }
            catch(Exception e)
            {
                Logger.Report_Error(e, "PersistentValue \nPersistentValue");
            }
        }
    }
}
