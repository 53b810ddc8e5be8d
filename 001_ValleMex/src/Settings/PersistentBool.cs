/*
 * Wraps a stored string setting as a bool. It reads the setting once at construction and writes it
 * back only when the value changes.
 */
namespace ValleMex.Settings
{
    public class PersistentBool
    {
        private PersistentValue _setting;

        public bool Value
        {
            get { return _value; }
            set
            {
                if (_value != value)
                {
                    _value = value;
                    _setting.Value = _value.ToString();
                }
            }
        }

        private bool _value = true;

        /// <summary>
        /// Only the exact strings "True" and "False", as produced by bool.ToString, are recognised;
        /// null, "true" or "1" all fall back to defaultValue, which is then saved.
        /// </summary>
        public PersistentBool(string id, string group = null, bool defaultValue = true)
        {
            _setting = new PersistentValue(id, group);
            if (_setting.Value == "True")
            {
                _value = true;
                return;
            }

            if (_setting.Value == "False")
            {
                _value = false;
                return;
            }
            _value = defaultValue;
            _setting.Value = System.Convert.ToString(_value);
        }
    }
}
