/*
 * Program entry point. It creates the settings object, parses the command line, checks the three
 * directories, runs the merge and prints a summary. When an "out" preference is set, everything
 * the run writes to the console is captured in memory and saved as a UTF-8 file, with a short
 * progress message on the real console. The exit code is 1 for bad arguments or a failed directory
 * check, and 0 otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace LocaleInpector {
    internal sealed class Inspector {
        public static Inspector Current;
        private string m_mergeModule;
        private string m_originalModule;
        private string m_translatedModule;
        private ConfigSync m_config;


        public static int Main() {
            return MainCore();
        }

        private static int MainCore() {
            string version = "Locale Sync " + ConfigSync.GetVersion();
            Console.Title = version;
            Inspector inspector = new Inspector();
            return inspector.Parse();
        }


        private Inspector() {
            Current = this;
            // Building ConfigSync also sets Config2.Current, which GetPref in Parse and the merge
            // code read later.
            m_config = new ConfigSync();
        }

        private int Parse() {
            if(!m_config.InitIni()) {
                // WriteHeader prints usage and returns 1, which becomes the exit code.
                return Config2.WriteHeader();
            }

            bool result;
            string output = Config2.Current.GetPref("out");
            if(output.Length > 0) {
                // SetIniDefault has already replaced directory separators in this value with '.',
                // so on Windows "logs\run.txt" resolves to "logs.run.txt" in the working
                // directory.
                output = Path.GetFullPath(output);
                using(StringWriter stringWriter = new StringWriter()) {
                    TextWriter tw = Console.Out;
                    // This is written before redirection so it reaches the real console; the " OK"
                    // below completes the line after the original writer is restored.
                    Console.Write("Saving output to " + output);
                    Console.SetOut(stringWriter);
                    result = ParseCore();
                    // The captured text is saved before the original console writer is put back.
                    BPIO.Save(stringWriter.ToString(), output, BPIO.UTF8);
                    Console.SetOut(tw);
                }
                Console.WriteLine(" OK");
            } else {
                result = ParseCore();
            }
            if(!result) {
                return 1;
            }
            return 0;
        }

        private bool ParseCore() {
            Output.WriteLine(Environment.CommandLine);
            Status totalStatus = new Status(); // Total modifications
            Status mergeStatus = new Status(); // Total merge files
            Status saveStatus = new Status(); // Total saved files

            Output.OpenH1("Config");
            {
                Output.Write("Original:  ");
                m_originalModule = m_config.ValidateDir("original");
                Output.WriteLine(string.Empty);
                Output.Write("Localized: ");
                m_translatedModule = m_config.ValidateDir("translated");
                Output.WriteLine(string.Empty);
                Output.Write("Target:    ");
                m_mergeModule = m_config.ValidateDir("merge");
                Output.WriteLine(string.Empty);
                Output.WriteLine(string.Empty);
                List<string> options = m_config.GetOptions();
                foreach(string option in options) {
                    Output.WriteLine(option);
                }
            }
            Output.Close();
            // A missing or invalid directory counts as one error and skips the merge entirely, so
            // ParseCore returns false.
            if(m_originalModule == null || m_translatedModule == null || m_mergeModule == null) {
                mergeStatus.Errors++;
            } else {
                saveStatus = Merge.Save(m_originalModule, m_translatedModule, m_mergeModule);
            }
            // Only mergeStatus feeds the total, so warnings in saveStatus do not change the
            // result.
            totalStatus.Add(mergeStatus);

            // Comparisons counts files created or updated, and Files counts original files that
            // loaded, e.g. "3/40 files have been modified (1.2s)".
            Output.OpenH1(saveStatus.Comparisons.ToString() + "/" + saveStatus.Files + " files have been modified (" + m_config.Elapsed + ")");
            Output.Close();
            return totalStatus.Errors == 0;
        }
    }
}
