/*
 * Base for the settings objects. It keeps every setting in one dictionary keyed "section->key" and
 * exposes the most recently built instance through Current. The constructor fixes the thread
 * culture to invariant, so formatted numbers such as Elapsed do not depend on the machine locale.
 * Subclasses fill the dictionary in InitIni. Other code reads it through GetPref, which checks
 * "cmd-line" before "hidden", and through ValidateDir for the "dir3" directories.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;

namespace LocaleInpector {
    internal abstract class Config2 {
        public static Config2 Current; // Initialized on ctor
        protected Dictionary<string, string> m_contentIni;
        public abstract bool InitIni();
        /// <summary>
        /// Start of the run, used by Elapsed.
        /// </summary>
        private readonly DateTime m_startDate = DateTime.UtcNow;

        public Config2() {
            Current = this;
            Thread thread = Thread.CurrentThread;
            thread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
            m_contentIni = new Dictionary<string, string>();
            SetIniDefault("hidden", "out", "");
            SetIniDefault("hidden", "escapes.unicode", "false");
            SetIniDefault("hidden", "escapes.mt", "true");
        }
        protected void SetIniDefault(string section, string key, string value) {
            // Applies to "out" in any section: on Windows "a\b.txt" is stored as "a.b.txt".
            if(key == "out") {
                value = value.Replace(Path.DirectorySeparatorChar, '.');
            }
            string id = section + "->" + key;
            // The indexer overwrites, so a later call for the same section and key replaces the
            // earlier value.
            m_contentIni[id] = value;
        }

        /// <summary>
        /// An unknown name yields an empty string, never null, so callers test Length.
        /// </summary>
        public string GetPref(string name) {
            string id = "cmd-line->"+name;
            if(m_contentIni.ContainsKey(id)) {
                return m_contentIni[id];
            }
            id = "hidden->"+name;
            if(m_contentIni.ContainsKey(id)) {
                return m_contentIni[id];
            }
            return string.Empty;
        }

        public static string FixDirPath(string path) {
            return Path.GetFullPath(FixDirPathCore(path));
        }
        /// <summary>
        /// Guarantees a trailing separator so callers can append relative file paths directly. An
        /// empty path becomes a bare separator, which GetFullPath turns into the current drive's
        /// root.
        /// </summary>
        private static string FixDirPathCore(string path) {
            if(path.Length == 0) {
                return Path.DirectorySeparatorChar.ToString();
            }
            if(path[path.Length-1] == Path.DirectorySeparatorChar) {
                return path;
            }
            return path + Path.DirectorySeparatorChar;
        }


        /// <summary>
        /// Writes the resolved path or a reason on the current output line, and returns null on any
        /// failure.
        /// </summary>
        public string ValidateDir(string type) {
            const string HEAD = "dir3";
            string id = HEAD + "->" + type;
            if(!m_contentIni.ContainsKey(id)) {
                Output.Write("[ERROR] \"" + type + "\" entry not declared in ini file.");
                return null;
            }
            string path = m_contentIni[id];
            if(path.Length == 0) {
                Output.Write("[ERROR] \"" + type + "\" not declared in ini file.");
                return null;
            }
            path = FixDirPath(path);
            if(!BPIO.IsDir(path)) {
                Output.Write("[NOT FOUND] " + path);
                return null;
            }
            Output.Write(path);
            return path;
        }


        public string Elapsed { get { return (DateTime.UtcNow - m_startDate).TotalSeconds.ToString("n1") + "s"; } }

        public List<string> GetOptions() {
            List<string> list = new List<string>();
            foreach(KeyValuePair<string, string> pair in m_contentIni) {
                // Splitting "cmd-line->out" on '>' gives "cmd-line-" and "out", which is why the
                // section is compared with a trailing dash.
                string[] key = pair.Key.Split('>');
                if(key[0] != "cmd-line-") continue;

                // Boolean values show as "/name+" or "/name-". Values containing a space are
                // quoted, and an empty value shows as e.g. "/out:".
                switch(pair.Value) {
                case "true":  list.Add("/" + key[1] + "+"); continue;
                case "false": list.Add("/" + key[1] + "-"); continue;
                }
                string data = pair.Value;
                if(data.IndexOf(" ")>-1) {
                    list.Add("/" + key[1] + ":\"" + data + "\"");
                } else {
                    list.Add("/" + key[1] + ":" + data);
                }
            }
            list.Sort();
            return list;
        }

        public static string GetVersion() {
            Assembly assembly = Assembly.GetExecutingAssembly();
            AssemblyName assemblyName = assembly.GetName();
            Version version = assemblyName.Version;
            // Three fields: major.minor.build.
            return version.ToString(3);
        }

        public static int WriteHeader() {
            System.Console.Write(BPIO.GetStringFromResource("about.txt").Replace("<?v?>", GetVersion()));
            // Returned as the process exit code for a usage error.
            return 1;
        }
    }
}
