/*
 * Keeps an int setting in memory and writes it through its stored string whenever it changes.
 */
using System;

namespace ValleMex.Settings
{
    public class PersistentInt
    {
        private int _value;
        private PersistentValue _setting;

        public int Value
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

        public PersistentInt(string id, string group = null)
        {
            _setting = new PersistentValue(id, group);
            // Null or empty counts as unset and is replaced by a saved "0"; any other text goes to
            // Convert.ToInt32, so "abc" throws FormatException out of the constructor.
            if (_setting.Value != null && _setting.Value != "")
                _value = Convert.ToInt32(_setting.Value);
            else
            {
                _value = 0;
                _setting.Value = System.Convert.ToString(0);
            }
        }
    }
}
