/*
 * Merges ini files line by line. It tracks the current section so keys are looked up as
 * "section->key" in the translation dictionary. Only the text after '=' is replaced, and a result
 * that fails the placeholder check reverts to the original line with a warning. TestIniString is
 * also used by the directive merger.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace LocaleInpector {
    internal sealed class MergeIni : Merge {
        public MergeIni(IniFile dic) : base(dic) {}

        protected override string MergeFile(string translatedModule, string path) {
            IniFile translated = new IniFile(translatedModule+path);
            Dictionary<string,string> translation = translated.LoadHashtable();
            return MergeFileEx(translation, path);
        }

        protected override string MergeFileEx(Dictionary<string,string> keysL10n, string path) {
            List<string> lines = (m_dic as IniFile).LoadLines();
            string[] output = new string[lines.Count];
            m_dic.LoadHashtable();

            string main = string.Empty;
            MatchEvaluator evaluator = new MatchEvaluator(MergeItemCallback);
            for(int i = 0; i<lines.Count; i++) {
                string line = lines[i];
                // Null marks lines that are neither section nor key, such as comments or blanks,
                // and they are copied verbatim.
                string[] kv = IniFile.ParseIniLine(line);
                if(kv == null) {
                    output[i] = line;
                    continue;
                }

                // A one-part result is a section header, and main names it for the keys that
                // follow. Keys before any header are looked up as "->key".
                if(kv.Length!=2) {
                    main = kv[0];
                    output[i] = line;
                    continue;
                }

                if(!keysL10n.ContainsKey(main + "->" + kv[0])) {
                    WriteWarning("missing " + path + " => [" + main + "]" + kv[0] + ". Using the original value.");
                    output[i] = line;
                    continue;
                }

                string result = keysL10n[main + "->" + kv[0]];
                m_value = result;
                // Replaces from the first '=' to the end of the line and keeps the spaces after
                // it. "title= Hello" with "Hola" becomes "title= Hola".
                output[i] = Regex.Replace(line, @"=(\s*).*", evaluator);
                string resultTest = TestIniString(line, output[i]);
                if(resultTest!=null) {
                    output[i] = line;
                    WriteWarning(resultTest + ": " + path + " => [" + main + "]" + kv[0] + ". Using the original value.");
                }
            }
            return string.Join(m_dic.Eol, output);
        }
        /// <summary>
        /// Static, so this value is shared by every MergeIni instance.
        /// </summary>
        private static string m_value;

        private string MergeItemCallback(Match match) {
            GroupCollection collection = match.Groups;
            return "=" + collection[1].Value + m_value;
        }

        /// <summary>
        /// Returns the placeholder mismatch message, or null when the two strings agree.
        /// </summary>
        public static string TestIniString(string original, string translated) {
            string r = PlaceholderExpressionsTest.CompareCore(original, translated);
            if(r != null) return r;
            return r;
        }
    }
}
