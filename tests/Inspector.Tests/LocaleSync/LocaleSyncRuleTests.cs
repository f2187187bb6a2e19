/*
 * Unit tests that fix the parsing and checking rules of the locale merge. Most tests call the
 * static line parsers and the CompareCore checks directly, while whole-file parsing goes through
 * Load and a temporary file. The last two tests run end to end: one builds a zip archive and
 * merges a DTD translation into it with SavePo, and the other runs the built program through
 * LocaleSyncRun and inspects the bytes it writes.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using LocaleInpector;
using Xunit;

namespace Inspector.Tests.LocaleSync
{
    /// <summary>The rules the merge rests on: each format's parsing, the checks, line endings and BOM.</summary>
    public class LocaleSyncRuleTests
    {
        /// <summary>
        /// Each call writes to a temp path made unique by a fresh GUID and deletes it in the
        /// finally block, even when parsing throws, so no file is left behind.
        /// </summary>
        private static Dictionary<string, string> Load(NameValueFileKind kind, string text)
        {
            string path = Path.Combine(Path.GetTempPath(), "ls-rule-" + System.Guid.NewGuid().ToString("N"));
            File.WriteAllText(path, text);
            try
            {
                switch (kind)
                {
                    case NameValueFileKind.Properties: return new PropertiesFile(path).LoadHashtable();
                    case NameValueFileKind.Ini: return new IniFile(path).LoadHashtable();
                    case NameValueFileKind.Directive: return new DirectiveFile(path).LoadHashtable();
                    // Dtd is the fallback case, and it uses the quoted loader, so DTD values keep
                    // their surrounding quote marks.
                    default: return new DtdFile(path).LoadHashtableQuoted();
                }
            }
            finally
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Load uses this to choose which parser reads the temporary file.
        /// </summary>
        public enum NameValueFileKind { Properties, Ini, Directive, Dtd }

        [Fact]
        public void PropertiesLinesAndValues()
        {
            // Comment lines and blank lines come back as a "#" marker plus the raw line. A line
            // with '=' splits at the first '=' only and trims around it, and a line without '='
            // comes back as one element with its leading spaces kept.
            Assert.Equal(new[] { "#", "# note" }, PropertiesFile.ParsePropertyLine("# note"));
            Assert.Equal(new[] { "#", "  " }, PropertiesFile.ParsePropertyLine("  "));
            Assert.Equal(new[] { "key", "a = b" }, PropertiesFile.ParsePropertyLine(" key =  a = b"));
            Assert.Equal(new[] { "  continued" }, PropertiesFile.ParsePropertyLine("  continued"));

            var values = Load(NameValueFileKind.Properties, "a=one \\\n   two\nb=\\u00e9\\n\\\\\nc=x\\\\\nd=y\n");
            Assert.Equal("one two", values["a"]);
            Assert.Equal("é\n\\", values["b"]);
            Assert.Equal("x\\", values["c"]);
            Assert.Equal("y", values["d"]);
        }

        [Fact]
        public void IniSectionsKeysAndComments()
        {
            // Comments and lines without '=' give null. A trimmed bracket line gives the section
            // name alone, and a key line splits at the first '='.
            Assert.Null(IniFile.ParseIniLine("; comment"));
            Assert.Null(IniFile.ParseIniLine("no equals sign"));
            Assert.Equal(new[] { "Strings" }, IniFile.ParseIniLine(" [Strings] "));
            Assert.Equal(new[] { "Title", "A=B" }, IniFile.ParseIniLine("Title = A=B"));

            // Keys are stored as section, "->", key, and keys above any section get an empty
            // prefix, so the same k yields three entries.
            var values = Load(NameValueFileKind.Ini, "k=top\n[One]\nk=1\n[Two]\nk=2\n");
            Assert.Equal("top", values["->k"]);
            Assert.Equal("1", values["One->k"]);
            Assert.Equal("2", values["Two->k"]);
        }

        [Fact]
        public void DirectivesAndDtdEntities()
        {
            // Only #define yields a name/value pair. Other directives give null, which is why the
            // #unfilter line is skipped during loading.
            Assert.Equal(new[] { "NAME", "some value" }, DirectiveFile.ParseDirectiveLine("#define NAME some value"));
            Assert.Null(DirectiveFile.ParseDirectiveLine("#filter emptyLines"));
            Assert.Equal("v", Load(NameValueFileKind.Directive, "#unfilter x\n#define N v\n")["N"]);

            // The entity inside the XML comment is not loaded, so the count is 2. Extra spaces
            // around the name and before '>' are accepted, and either quote style may contain the
            // other.
            var entities = Load(NameValueFileKind.Dtd, "<!-- <!ENTITY hidden \"x\"> -->\n<!ENTITY a \"A 'q'\">\n<!ENTITY  b  'B \"q\"' >\n");
            Assert.Equal(2, entities.Count);
            Assert.Equal("\"A 'q'\"", entities["a"]);
            Assert.Equal("'B \"q\"'", entities["b"]);
        }

        /// <summary>
        /// CompareCore returns null when both strings carry matching arguments, and the message
        /// otherwise. %n$ positions may reorder arguments, %% counts as none, and unpositioned
        /// arguments compare in order, so swapping %S and %d fails.
        /// </summary>
        [Theory]
        [InlineData("Open %S", "Ouvrir %S", null)]
        [InlineData("%S of %S", "%2$S de %1$S", null)]
        [InlineData("%1$S of %2$d", "%2$d de %1$S", null)]
        [InlineData("100%% %S", "%S 100%%", null)]
        [InlineData("Open %S", "Ouvrir", "Different printf-style arguments")]
        [InlineData("%S of %d", "%d de %S", "Different printf-style arguments")]
        public void PrintfArguments(string original, string translated, string expected)
        {
            Assert.Equal(expected, CStyleFormatTest.CompareCore(original, translated));
        }

        /// <summary>
        /// The %NAME%, $Name and #n forms must all reappear in the translation. Their order may
        /// change, but dropping or renumbering one fails.
        /// </summary>
        [Theory]
        [InlineData("%APP% Update", "Mise à jour %APP%", null)]
        [InlineData("Install $BrandShortName", "Installer $BrandShortName", null)]
        [InlineData("#1 files;#1 file", "#1 fichiers;#1 fichier", null)]
        [InlineData("%1$S left", "reste %1$S", null)]
        [InlineData("%APP% Update", "Mise à jour", "Different placeholders")]
        [InlineData("Install $BrandShortName", "Installer Firefox", "Different placeholders")]
        [InlineData("#1 files", "#2 fichiers", "Different placeholders")]
        public void Placeholders(string original, string translated, string expected)
        {
            Assert.Equal(expected, PlaceholderExpressionsTest.CompareCore(original, translated));
        }

        [Fact]
        public void Entities()
        {
            // The extra &amp; in the translation does not count as a different entity, but a
            // missing or added named entity does.
            Assert.Null(EntityTest.CompareCore("\"Hi &brand;\"", "\"Salut &brand; &amp; co\""));
            Assert.Equal("Different entities", EntityTest.CompareCore("\"Hi &brand;\"", "\"Salut\""));
            Assert.Equal("Different entities", EntityTest.CompareCore("\"Hi\"", "\"Salut &other;\""));
            // Named, dotted, decimal and hex references all pass. A bare '&', or a name without
            // its ';', is malformed.
            Assert.Null(MalformedEntityTest.CompareCore("\"A\"", "\"B &amp; &#037; &#x41; &brand.name;\""));
            Assert.Equal("Malformed entity", MalformedEntityTest.CompareCore("\"A and B\"", "\"A & B\""));
            Assert.Equal("Malformed entity", MalformedEntityTest.CompareCore("\"A\"", "\"&brand\""));
        }

        [Fact]
        public void SavePoMergesTheLocaleOfAChromePackageArchive()
        {
            string dir = Path.Combine(Path.GetTempPath(), "ls-po-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string xpi = Path.Combine(dir, "app.xpi");
                // The writer is disposed before the archive, so the entry's text is flushed before
                // the zip is closed.
                using (ZipArchive zip = ZipFile.Open(xpi, ZipArchiveMode.Create))
                using (var writer = new StreamWriter(zip.CreateEntry("chrome/app/locale/fr/a.dtd").Open()))
                {
                    writer.Write("<!ENTITY q \"Quote\">\n<!ENTITY k \"Keep\">\n");
                }
                // Translations are keyed by entry path, then by entity name.
                var translations = new Dictionary<string, Dictionary<string, string>>
                {
                    ["chrome/app/locale/fr/a.dtd"] = new Dictionary<string, string> { ["q"] = "Say \"hi\", it's" }
                };
                string po = Path.Combine(dir, "out.zip");
                Merge.SavePo(translations, xpi, po);

                using (ZipArchive zip = ZipFile.OpenRead(po))
                using (var reader = new StreamReader(zip.GetEntry("chrome/app/locale/fr/a.dtd").Open()))
                {
                    // Only q changes. Its double quotes become &quot; because the value is
                    // delimited by double quotes, the apostrophe stays as it is, and k keeps its
                    // original text.
                    Assert.Equal("<!ENTITY q \"Say &quot;hi&quot;, it's\">\n<!ENTITY k \"Keep\">\n", reader.ReadToEnd());
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void LineEndingsAndBomOfTheOriginalStay()
        {
            using (var run = new LocaleSyncRun())
            {
                LocaleSyncRun.Write(run.Original("a.dtd"), "<!ENTITY a \"A\">\r\n<!ENTITY b \"B\">\r\n", bom: true);
                // The translated b contains a bare '&', and the assertion shows the target keeps
                // the original "B" for it. b.properties exists only in the original folder.
                LocaleSyncRun.Write(run.Translated("a.dtd"), "<!ENTITY a \"Ä\">\n<!ENTITY b \"B & C\">\n", bom: true);
                LocaleSyncRun.Write(run.Original("b.properties"), "k=v\r\nl=w\r\n", bom: true);
                run.Run();

                byte[] bytes = File.ReadAllBytes(run.Target("a.dtd"));
                // The first three bytes must be the UTF-8 byte order mark.
                Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes[..3]);
                Assert.Equal("<!ENTITY a \"Ä\">\r\n<!ENTITY b \"B\">\r\n", Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3));
                Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF, (byte)'k' }, File.ReadAllBytes(run.Target("b.properties"))[..4]);
                // File.ReadAllText detects and strips the BOM, so this compares the text alone.
                Assert.Equal("k=v\r\nl=w\r\n", File.ReadAllText(run.Target("b.properties")));
            }
        }
    }
}
