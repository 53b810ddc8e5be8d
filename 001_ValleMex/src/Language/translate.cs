using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace ValleMex.Language
{
    /// <summary>
    /// Translates the program's English texts with WebUI\&lt;lang&gt;\Language-&lt;lang&gt;.txt beside
    /// the exe: one "English text:translation" line each, split at the first colon like 002's
    /// LanguageDictionary. A text the file lacks, or a missing file, gives the English text.
    /// </summary>
    public static class translate
    {
        private static readonly Dictionary<string, Dictionary<string, string>> Languages = new Dictionary<string, Dictionary<string, string>>();

        public static string getLangString(string text, string lang)
        {
            string value;
            if (text != null && GetLanguage(lang).TryGetValue(text, out value))
                return value;
            return text;
        }

        private static Dictionary<string, string> GetLanguage(string lang)
        {
            lang = lang ?? "";
            lock (Languages)
            {
                Dictionary<string, string> dictionary;
                if (Languages.TryGetValue(lang, out dictionary))
                    return dictionary;

                dictionary = new Dictionary<string, string>();
                string languageFile = Application.StartupPath + "\\WebUI\\" + lang + "\\Language-" + lang + ".txt";
                if (lang != "" && File.Exists(languageFile))
                {
                    foreach (string statement in File.ReadAllLines(languageFile))
                    {
                        string[] key_value = statement.Split(new char[] { ':' }, 2);
                        if (key_value.Length == 2)
                            dictionary[key_value[0]] = key_value[1];
                    }
                }
                Languages[lang] = dictionary;
                return dictionary;
            }
        }
    }
}
