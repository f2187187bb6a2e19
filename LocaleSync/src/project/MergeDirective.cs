/*
 * Merges "#define NAME value" files. Every line of the original is kept in order, and only the
 * value is replaced on definition lines that have a translation. A translated line that fails the
 * shared placeholder check reverts to the original with a warning.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace LocaleInpector {
    internal sealed class MergeDirective : Merge {
        public MergeDirective(DirectiveFile dic) : base(dic) {}

        protected override string MergeFile(string translatedDir, string path) {
            DirectiveFile translated = new DirectiveFile(translatedDir + path);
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
                string[] key = DirectiveFile.ParseDirectiveLine(line);
                // Lines that are not definitions are copied verbatim.
                if(key == null) {
                    output[i] = line;
                    continue;
            	}

                if(!translation.ContainsKey(key[0]) ) {
                    WriteWarning("missing " + path + " => " + key[0] + ". Using the original value.");
                    output[i] = line;
                    continue;
                }

                string result = translation[key[0]];
                // The evaluator receives only the Match, so the translated value is passed through
                // this field.
                m_value = result;
                // Group 1 keeps "#define", the name and the spacing after it. Example: "#define
                // TITLE  Hello" with "Hola" becomes "#define TITLE  Hola".
                output[i] = Regex.Replace(line, @"(#define\s+\w+\s*)(.*)", evaluator);
                // Compares the whole original and new lines; a non-null message means they
                // disagree, so the original line is kept.
                string resultTest = MergeIni.TestIniString(line, output[i]);
                if(resultTest!=null) {
                    output[i] = line;
                    WriteWarning(resultTest + ": " + path + " => " + key[0] + ". Using the original value.");
                }

            }
            // Re-joined with the original file's line ending.
            return string.Join(m_dic.Eol, output);
        }
        private string m_value;


        private string MergeItemCallback(Match match) {
            GroupCollection collection = match.Groups;
            return collection[1].Value + m_value;
        }
    }
}
