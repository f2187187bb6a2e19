/*
 * Test helper that builds a throwaway original/translated/target folder tree and runs the
 * LocaleSync program on it as a separate dotnet process. Run puts the three folders first and the
 * switches after them, and RunRaw captures standard output and records the exit code. Dispose
 * deletes the whole tree.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Inspector.Tests.LocaleSync
{
    /// <summary>A temporary ORIGINAL / TRANSLATED / TARGET tree and a run of the built LocaleSync program on it.</summary>
    internal sealed class LocaleSyncRun : IDisposable
    {
        /// <summary>
        /// A fresh GUID keeps each run's root separate from every other run.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "localesync-" + Guid.NewGuid().ToString("N"));

        public LocaleSyncRun()
        {
            // Only target and translated are created here; the original folder appears once Write
            // puts a file in it.
            Directory.CreateDirectory(Path.Combine(Root, "target"));
            Directory.CreateDirectory(Path.Combine(Root, "translated"));
        }

        public string Original(string path) => Path.Combine(Root, "original", path);
        public string Translated(string path) => Path.Combine(Root, "translated", path);
        public string Target(string path) => Path.Combine(Root, "target", path);

        public static void Write(string path, string text, bool bom = false)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // UTF8Encoding writes a byte order mark only when bom is true.
            File.WriteAllText(path, text, new UTF8Encoding(bom));
        }

        public int ExitCode;

        /// <summary>Runs LocaleSync with the tree's three folders and the switches; returns its console output.</summary>
        public string Run(params string[] switches)
        {
            // The three folder paths take the first three slots, and the switches follow in their
            // given order.
            string[] args = new string[switches.Length + 3];
            args[0] = Path.Combine(Root, "original");
            args[1] = Path.Combine(Root, "translated");
            args[2] = Path.Combine(Root, "target");
            switches.CopyTo(args, 3);
            return RunRaw(args);
        }

        public string RunRaw(params string[] args)
        {
            // Only standard output is redirected. LocaleSync.dll is expected next to the test
            // assembly.
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, WorkingDirectory = Root };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "LocaleSync.dll"));
            foreach (string arg in args) info.ArgumentList.Add(arg);
            using (Process process = Process.Start(info))
            {
                // Reading all output before WaitForExit stops the child from blocking on a full
                // pipe buffer.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Holds the last run's exit code; it stays 0 until a run finishes.
                ExitCode = process.ExitCode;
                return output;
            }
        }

        public void Dispose()
        {
            // Recursive delete removes everything the run and the tests wrote under Root.
            Directory.Delete(Root, true);
        }
    }
}
