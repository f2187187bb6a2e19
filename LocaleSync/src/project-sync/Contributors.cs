/*
 * Inserts configured contributor names into license blocks found in a file's text. The constructor
 * turns a semicolon-separated preference into trimmed names. Append runs a regex over the text and
 * rewrites each block through the callback, which keeps the block's own line prefix and
 * line-ending style.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace LocaleInpector {
    internal sealed class Contributors {
        /// <summary>
        /// Trimmed names in their given order; an empty preference gives no names, so Append only
        /// re-joins lines.
        /// </summary>
        private string[] m_contributors;

        public Contributors(string pref) {
            if(pref.Length == 0) {
                m_contributors= new string[0];
                return;
            }
            m_contributors = pref.Split(';');
            for(int i = 0; i<m_contributors.Length; i++) {
                m_contributors[i] = m_contributors[i].Trim();
            }

        }

        public string Append(string sourceFile) {
            MatchEvaluator evaluator = new MatchEvaluator(AddContributorCallback);
            return Regex.Replace(sourceFile, "/*/*/*/*/* BEGIN LICENSE BLOCK /*/*/*/*/*.*?/*/*/*/*/* END LICENSE BLOCK /*/*/*/*/*", evaluator, RegexOptions.Singleline);
        }

        private string AddContributorCallback(Match match) {
            string normal = match.Groups[0].Value;

            List<string> lines = Strings.SplitLines(normal);
            int contributorPos = -1;
            string prefix = null;
            for(int i = 0; i<lines.Count; i++) {
                // The first contributor header decides the prefix that new lines share, either "#"
                // or "   -".
                if(lines[i].StartsWith("# Contributor")) {
                    contributorPos = i;
                    prefix = "#";
                    break;
                }
                if(lines[i].StartsWith("   - Contributor")) {
                    contributorPos = i;
                    prefix = "   -";
                    break;
                }
            }
            if(prefix == null) {
                // A block without a contributor header is returned unchanged.
                return normal;
            }
            contributorPos++;
            // Looks for the first line that is blank after its prefix. If there is none, the names
            // go directly under the header.
            for(int i = contributorPos; i < lines.Count; i++) {
                string txt = lines[i].Substring(prefix.Length).Trim();
                if(txt.Length == 0) {
                    contributorPos = i;
                    break;
                }
            }
            for(int i = 0; i<m_contributors.Length; i++) {
                // Example: header at index 5, names at 6 and 7, and a bare "#" at 8 give
                // contributorPos 8, so the new names follow the existing ones.
                lines.Insert(contributorPos + i, prefix + "   " + m_contributors[i]);
            }
            string[] arr = new string[lines.Count];
            lines.CopyTo(arr, 0);
            string eol = Strings.FindEol(normal);
            normal = string.Join(eol, arr);
            return normal;
        }
    }
}
