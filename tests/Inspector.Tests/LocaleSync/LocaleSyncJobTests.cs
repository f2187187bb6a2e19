/*
 * Runs the locale sync program in a temporary LocaleSyncRun workspace with original, translated
 * and target folders. Each test checks the merged target files, the report, the exit code, or the
 * /out, /contributors and /escaped switches. Run returns the console text, and repeated runs in
 * one workspace show how unchanged and changed translations are reported.
 */
using System.IO;
using Xunit;

namespace Inspector.Tests.LocaleSync
{
    /// <summary>The program's jobs, run as a user runs them.</summary>
    public class LocaleSyncJobTests
    {
        [Fact]
        public void MergeWritesTranslatedValuesAndKeepsOriginalsOnMissingOrFailedKeys()
        {
            using (var run = new LocaleSyncRun())
            {
                LocaleSyncRun.Write(run.Original("a.dtd"), "<!-- <!ENTITY hidden \"x\"> -->\n<!ENTITY hello \"Hello &brandShortName;\">\n<!ENTITY bye \"Goodbye\">\n<!ENTITY only \"Only original\">\n");
                LocaleSyncRun.Write(run.Translated("a.dtd"), "<!ENTITY hidden \"y\">\n<!ENTITY hello \"Bonjour &brandShortName;\">\n<!ENTITY bye \"Au revoir &brand;\">\n");
                LocaleSyncRun.Write(run.Original("sub/b.properties"), "# comment\nopen=Open %S\ntwo=%1$S of %2$S\nplain=Plain\n");
                LocaleSyncRun.Write(run.Translated("sub/b.properties"), "open=Ouvrir\ntwo=%2$S de %1$S\nplain=Simple\n");
                LocaleSyncRun.Write(run.Original("c.ini"), "[Strings]\nTitle=%APP% Update\nInfo=Hello\n");
                LocaleSyncRun.Write(run.Translated("c.ini"), "[Strings]\nTitle=Mise à jour\nInfo=Bonjour\n");
                LocaleSyncRun.Write(run.Original("d.inc"), "#filter emptyLines\n#define CREATOR mozilla.org\n");
                LocaleSyncRun.Write(run.Translated("d.inc"), "#define CREATOR moi\n");
                LocaleSyncRun.Write(run.Original("notes.txt"), "not a locale file\n");

                // In a.dtd only hello takes its translation: the commented-out entity stays as it
                // was, bye's translation brings a different entity reference, and only has no
                // translation. In b.properties open keeps its original because the translation
                // dropped %S, while two accepts swapped numbered placeholders. In c.ini Title
                // keeps the original holding %APP%. notes.txt is not copied.
                string report = run.Run();

                Assert.Contains("Created: a.dtd", report);
                Assert.Contains("Created: " + Path.Combine("sub", "b.properties"), report);
                Assert.Contains("4/4 files have been modified", report);
                Assert.Equal("<!-- <!ENTITY hidden \"x\"> -->\n<!ENTITY hello \"Bonjour &brandShortName;\">\n<!ENTITY bye \"Goodbye\">\n<!ENTITY only \"Only original\">\n", File.ReadAllText(run.Target("a.dtd")));
                Assert.Equal("# comment\nopen=Open %S\ntwo=%2$S de %1$S\nplain=Simple\n", File.ReadAllText(run.Target("sub/b.properties")));
                Assert.Equal("[Strings]\nTitle=%APP% Update\nInfo=Bonjour\n", File.ReadAllText(run.Target("c.ini")));
                Assert.Equal("#filter emptyLines\n#define CREATOR moi\n", File.ReadAllText(run.Target("d.inc")));
                Assert.False(File.Exists(run.Target("notes.txt")));

                // A second run with nothing changed modifies no file, and a new translation of
                // c.ini then makes it reported as updated.
                Assert.Contains("0/4 files have been modified", run.Run());
                LocaleSyncRun.Write(run.Translated("c.ini"), "[Strings]\nInfo=Salut\n");
                Assert.Contains("Updated: c.ini", run.Run());
            }
        }

        [Fact]
        public void OutSwitchSendsTheReportToTheFile()
        {
            using (var run = new LocaleSyncRun())
            {
                LocaleSyncRun.Write(run.Original("a.ini"), "[S]\nk=v\n");
                // The relative report name resolves to the workspace root, and the console gets
                // just the confirmation line.
                string console = run.Run("/out:report.txt");
                string file = Path.Combine(run.Root, "report.txt");
                Assert.Equal("Saving output to " + file + " OK", console.Trim());
                Assert.Contains("Created: a.ini", File.ReadAllText(file));
            }
        }

        [Fact]
        public void ContributorsSwitchAddsNamesToEachLicenceBlock()
        {
            using (var run = new LocaleSyncRun())
            {
                LocaleSyncRun.Write(run.Original("a.properties"), "# ***** BEGIN LICENSE BLOCK *****\n# Contributor(s):\n#   First\n#\n# ***** END LICENSE BLOCK *****\nk=v\n");
                LocaleSyncRun.Write(run.Original("b.properties"), "# ***** BEGIN LICENSE BLOCK *****\r\r\n# Contributor(s):\r\r\n#\r\r\n# ***** END LICENSE BLOCK *****\r\r\n");
                // Names are split at ';' and written as '#   name' after the existing contributor
                // lines, before the bare '#' that ends the list. b.properties has no translation,
                // yet it still gets the names and keeps its line endings.
                run.Run("/contributors:Ann Lee <mailto:ann@example.org>;Bob");
                Assert.Equal("# ***** BEGIN LICENSE BLOCK *****\n# Contributor(s):\n#   First\n#   Ann Lee <mailto:ann@example.org>\n#   Bob\n#\n# ***** END LICENSE BLOCK *****\nk=v\n", File.ReadAllText(run.Target("a.properties")));
                // lines ending in CR CR LF
                Assert.Equal("# ***** BEGIN LICENSE BLOCK *****\r\r\n# Contributor(s):\r\r\n#   Ann Lee <mailto:ann@example.org>\r\r\n#   Bob\r\r\n#\r\r\n# ***** END LICENSE BLOCK *****\r\r\n", File.ReadAllText(run.Target("b.properties")));
            }
        }

        [Fact]
        public void EscapedSwitchWritesNonAsciiPropertiesValuesAsUnicodeEscapes()
        {
            using (var run = new LocaleSyncRun())
            {
                LocaleSyncRun.Write(run.Original("a.properties"), "k=Elephant\n");
                LocaleSyncRun.Write(run.Translated("a.properties"), "k=Éléphant\n");
                run.Run("/escaped+");
                Assert.Equal("k=\\u00c9l\\u00e9phant\n", File.ReadAllText(run.Target("a.properties")));
                run.Run("/escaped-");
                Assert.Equal("k=Éléphant\n", File.ReadAllText(run.Target("a.properties")));
            }
        }

        [Fact]
        public void BadArgumentsPrintUsageAndMissingFoldersAreReported()
        {
            using (var run = new LocaleSyncRun())
            {
                // Two bare arguments and an unknown switch both print usage and exit with code 1.
                Assert.Contains("Usage:", run.RunRaw("a", "b"));
                Assert.Equal(1, run.ExitCode);
                string usage = run.Run("/unknown+");
                Assert.StartsWith("Locale Sync 1.0.0", usage);
                Assert.Equal(1, run.ExitCode);

                // With no original folder, the run reports its path as not found, exits with 1 and
                // writes nothing to the target.
                string report = run.Run();
                Assert.Contains("[NOT FOUND] " + run.Original(""), report);
                Assert.Equal(1, run.ExitCode);
                Assert.Empty(Directory.GetFileSystemEntries(run.Target("")));
            }
        }
    }
}
