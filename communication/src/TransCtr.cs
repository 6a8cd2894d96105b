/*
 * Translates a UI string by looking for a line "text=translation" in lang\<current UI culture>.txt
 * under the application base directory. A missing file or a text with no matching line gives the
 * input back unchanged.
 */
using System;
using System.Globalization;
using System.IO;

namespace CommonClass
{
    //界面文字翻译：读取程序目录下 lang\<文化名>.txt，每行 “英文=译文”
    public class TransCtr
    {
        public static string Translate(string text)
        {
            string file = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lang"), CultureInfo.CurrentUICulture.Name + ".txt");
            if (!File.Exists(file))
            {
                return text;
            }
            foreach (string line in File.ReadAllLines(file))
            {
                int idx = line.IndexOf('=');
                // Requiring idx > 0 skips lines that have no '=' or an empty key. The first
                // matching line wins, and the file is read again on every call.
                if (idx > 0 && line.Substring(0, idx) == text)
                {
                    return line.Substring(idx + 1);
                }
            }
            return text;
        }
    }
}
