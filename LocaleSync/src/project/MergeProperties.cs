/*
 * Merges key=value property files line by line. Translated values are escaped before they replace
 * the text after '=', and they must pass C-style format and placeholder checks or the original
 * line is kept with a warning. Escaping of quotes, backslashes and special characters applies only
 * to paths ending in ".properties" and follows the "escaped" preference. Line breaks in values
 * become literal "\n" for every file.
 */
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace LocaleInpector {
    /// <summary>https://developer.mozilla.org/en/XUL/Method/getFormattedString</summary>
    internal sealed class MergeProperties : Merge {
        private string m_value;

        public MergeProperties(PropertiesFile dic) : base(dic) {}

        protected override string MergeFile(string translatedModule, string path) {
            PropertiesFile translated = new PropertiesFile(translatedModule + path);
            Dictionary<string, string> translation = translated.LoadHashtable();
            return MergeFileEx(translation, path);
        }

        protected override string MergeFileEx(Dictionary<string, string> translation, string path) {
            List<string> lines = Strings.SplitLines(m_dic.Content);
            string[] output = new string[lines.Count];

            m_dic.LoadHashtable();

            MatchEvaluator evaluator = new MatchEvaluator(MergeItemCallback);
            for(int i=0; i<lines.Count; i++) {
                string line = lines[i];
                string[] key = PropertiesFile.ParsePropertyLine(line);
                // A one-part parse result turns the line into an empty line rather than copying
                // it.
                if(key.Length == 1) {
                    output[i] = string.Empty;
                    continue;
                }

                string k0 = key[0];
                // A "#" key marks comment lines, which are copied verbatim.
                if(k0 == "#") {
                    output[i] = line;
                    continue;
                }

                if(!translation.ContainsKey(k0) ) {
                    WriteWarning("missing " + path + " => " + k0 + ". Using the original value.");
                    output[i] = line;
                    continue;
                }

                m_value = translation[k0];
                // Same replacement as in the ini merger: from the first '=' on, keeping the spaces
                // after it.
                output[i] = Regex.Replace(line, @"=(\s*).*", evaluator);
                string resultTest = TestPropertiesString(line, output[i]);
                if(resultTest!=null) {
                    output[i] = line;
                    WriteWarning(resultTest + ": " + path + " => " + k0 + ". Using the original value.");
                }

            }
            return string.Join(m_dic.Eol, output);
        }

        private string MergeItemCallback(Match match) {
            GroupCollection collection = match.Groups;
            return "=" + collection[1].Value + Escape(m_value);
        }

        private static string TestPropertiesString(string original, string translated) {

            // C-style format specifiers are checked before placeholders.
            string r = CStyleFormatTest.CompareCore(original, translated);
            if(r != null) return r;

            r = PlaceholderExpressionsTest.CompareCore(original, translated);
            if(r != null) return r;

            return r;
        }

        private string Escape(string txt) {
            bool escaped = Config2.Current.GetPref("escaped") == "true";
            StringBuilder builder = new StringBuilder(txt);

            if(m_dic.Path.EndsWith(".properties")) {
                // Walking backwards keeps inserts from shifting characters not yet visited. Quotes
                // and backslashes get a preceding backslash, while CR and LF are left for the
                // replacements below.
                for(int i = builder.Length-1; i>-1; i--) {
                    char chr = builder[i];
                    switch(chr) {
                    case '\r':
                    case '\n': continue;
                    case '"':
                    case '\'': builder.Insert(i, '\\'); continue;
                    case '\\': builder.Insert(i, '\\'); continue;
                    }
                    if(chr < 32 || (escaped && chr>127)) {
                        builder[i] = '\\'; builder.Insert(i+1, "u"+((int)chr).ToString("x4")); continue;
                    }
                }
            }

            // CRLF is replaced first so it becomes a single "\n" rather than two.
            builder = builder.Replace("\r\n", "\\n");
            builder = builder.Replace("\r",   "\\n");
            builder = builder.Replace("\n",   "\\n");

            return builder.ToString();
        }
    }
}
