/*
 * Loads a key-to-text table once, on first use, from WebUI\<language>\Language-<language>.txt
 * under the current directory. The language is DriversScanner.Selected_language as read at that
 * moment.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ValleMex.Scanner
{
    public static class LanguageDictionary
    {
        private static Dictionary<string, string> _dictionary;

        static LanguageDictionary()
        {
            _dictionary = new Dictionary<string, string>();

            string languageFile = Directory.GetCurrentDirectory() + "\\WebUI\\" +
                                  DriversScanner.Selected_language + "\\Language-" +
                                  DriversScanner.Selected_language + ".txt";

            foreach (string statement in File.ReadAllLines(languageFile))
            {
                // Splits at the first colon only, so values may contain colons; lines without a
                // colon are skipped.
                string[] key_value = statement.Split(new char[]{':'}, 2, StringSplitOptions.None);

                if (key_value.Length == 2)
                {
                    // A repeated key throws here, and a failed static constructor leaves the class
                    // unusable.
                    _dictionary.Add(key_value[0], key_value[1]);
                }
            }
        }

        public static string GetValue(string key)
        {
            return _dictionary[key];
        }


    }
}
