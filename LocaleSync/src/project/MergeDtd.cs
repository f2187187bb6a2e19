/*
 * Merges DTD entity files by swapping each entity's quoted value for its translation. The content
 * is first sanitized, which stores some fragments in a list and leaves numbered placeholders, and
 * the fragments are put back after replacement. MergeFile reads translations that already carry
 * quotes from a translated DTD. MergeFileEx adds quotes to plain values itself. Both paths then
 * share MergeFileCore, whose regex callback reads the translations and file path from fields.
 */
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace LocaleInpector {
    internal sealed class MergeDtd : Merge {
        public MergeDtd(DtdFile dic) : base(dic) {}

        protected override string MergeFile(string translatedModule, string path) {
            DtdFile mergeFile = new DtdFile(translatedModule + path);
            Dictionary<string, string> merge = mergeFile.LoadHashtableQuoted();
            return MergeFileCore(merge, path);
        }

        /// <summary>
        /// Set only while MergeFileCore runs, so the regex callback can read them.
        /// </summary>
        private Dictionary<string, string> m_mergeTranslatedPhrases;
        private string m_mergeFilePath;
        private string MergeFileCore(Dictionary<string, string> trans, string path) {
            m_mergeTranslatedPhrases = trans;
            m_mergeFilePath = path;
            List<string> extra = new List<string>();
            string content = (m_dic as DtdFile).SanitizeContent(extra);

            MatchEvaluator evaluatorName = new MatchEvaluator(GetLocalizedEntity);
            // Double-quoted values are replaced first, then single-quoted ones. Group 1 is the
            // entity name and group 2 the value with its quotes.
            content = Regex.Replace(content, "<!ENTITY\\s*([^\\s\\\"]+)\\s*(\\\"([^\\\"]*)\\\")\\s*>", evaluatorName);
            content = Regex.Replace(content, "<!ENTITY\\s*([^\\s\\']+)\\s*(\\'([^\\']*)\\')\\s*>", evaluatorName);

            // restore
            for(int i = 0; i<extra.Count; i++) {
                // The i-th saved fragment replaces marker "<&SAFEPLACEHOLDER#i&>".
                content = content.Replace("<&SAFEPLACEHOLDER#"+i+"&>", extra[i]);
            }
            extra.Clear();
            m_mergeFilePath = null;
            return content;
        }

        private string GetLocalizedEntity(Match match) {
            GroupCollection collection = match.Groups;
            if(collection.Count<4) {
                return collection[0].Value;
            }
            if(m_mergeTranslatedPhrases.ContainsKey(collection[1].Value)) {
                string original = collection[2].Value;
                string translated = m_mergeTranslatedPhrases[collection[1].Value];
                string compare = TestDtdString(original, translated);
                // Group 2 and the translation both include their quotes, so the whole quoted value
                // is swapped inside the matched declaration.
                if(compare == null) return collection[0].Value.Replace(original, this.Escape(translated));
                WriteWarning(compare + ": " + m_mergeFilePath + " => " + collection[1].Value + ". Using the original value.");
                return collection[0].Value;
            }
            WriteWarning("Missing key " + m_mergeFilePath + " => " + collection[1].Value + ". Using the original value.");
            return collection[0].Value;
        }

        /// <summary>
        /// The three checks run in order, and the first non-null message wins. Null means the
        /// translation is acceptable.
        /// </summary>
        private static string TestDtdString(string original, string translated) {
            string r = MalformedEntityTest.CompareCore(original, translated);//Malformed
            if(r != null) return r;

            r = EntityTest.CompareCore(original, translated);
            if(r != null) return r;

            r = PlaceholderExpressionsTest.CompareCore(original, translated);
            if(r != null) return r;

            return r;
        }

        protected override string MergeFileEx(Dictionary<string, string> trans, string path) {
            Dictionary<string, string> newData = new Dictionary<string, string>(trans.Count);
            const string QUOTE = ("\"");
            foreach(var pair in trans) {
                string value = pair.Value;
                // Without a double quote the value is wrapped in double quotes. With one but no
                // apostrophe it uses single quotes. With both, e.g. He said "it's" becomes "He
                // said &quot;it's&quot;".
                if(value.IndexOf('"') == -1) {
                    value = QUOTE + value + QUOTE;
                } else if(value.IndexOf('\'') == -1) {
                    value = "'" + value + "'";
                } else {
                    value = QUOTE + value.Replace(QUOTE, "&quot;") + QUOTE;
                }
                newData.Add(pair.Key, value);
            }
            return MergeFileCore(newData, path);
        }

        /// <summary>
        /// Newlines become the file's line ending. When the text starts with a quote, its first and
        /// last characters are treated as the quote pair and left alone.
        /// </summary>
        private string Escape(string txt) {
            if(txt.Length==0) return txt;
            txt = txt.Replace("\n", m_dic.Eol);
            int start = 0;
            int end = txt.Length - 1;
            switch(txt[0]) {
            case '"' :
            case '\'': { end--; start++; break; }
            }
            StringBuilder builder = new StringBuilder(txt);
            // Walking backwards keeps inserts from shifting characters not yet visited. "50%"
            // becomes "50&#037;".
            for(int i = end; i>=start; i--) {
                char ch = builder[i];
                switch(ch) {
                case '%' : {
                    builder[i] = '&';
                    builder.Insert(i+1, "#037;");
                    break;
                }
                }
            }

            return builder.ToString();
        }
    }
}
