/*
 * Runs the app against simulated meters to check the device-information dialog, the LGK410 check
 * of a scanned QR code, and the export of the meter passport to an .rdf file with its
 * notification. It then calls SaveLoadFile's tag-list XML methods directly. QR tests build codes
 * as they are printed: fields joined by '|', a base64 RSA signature appended, and letters and
 * digits shifted by one through Rot. WaitFor polls the screen because connecting and reading
 * finish later than the tap, and ReadRdf undoes both XOR layers and the gzip so exported XML can
 * be compared.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Android.Host;
using Logika.Meters;
using Xunit;

namespace Inspector.Tests.App
{
    /// <summary>Device information, the LGK410 check (QR code and signature), the passport export (.rdf, notification), SaveLoadFile.</summary>
    public class VerifyTests
    {
        // ---- device information

        [Theory]
        [InlineData("spt941", "СПТ941 мод. 1", "Заводской номер: 12345", "ИД: 941-Котельная")]
        [InlineData("spt943rev3", "СПТ943 rev3 мод. 3", "ИД: 943-ЦТП-4", "Контрольная сумма БД: DEADBEEF")]
        [InlineData("spt961", "СПТ961.2", "Заводской номер: 06542", "Контрольная сумма БД: A3F1")]
        public void DeviceInformationIsShownInADialog(string profile, string first, string second, string third)
        {
            using (var app = new AppSession(profile, "ftdi"))
            {
                Connect(app);
                app.Run("menu Информация о приборе");
                string screen = WaitFor(app, "-- dialog: Информация о приборе");
                // The dialog's first line, right under its title, must be the model name; the
                // other two facts may appear anywhere on the screen.
                Assert.Contains("-- dialog: Информация о приборе\n  " + first + "\n", screen);
                Assert.Contains(second, screen);
                Assert.Contains(third, screen);
                // No second, untitled dialog may be open, and pressing Ok must close this one so
                // no dialog text remains.
                Assert.DoesNotContain("-- dialog\n", screen);
                Assert.DoesNotContain("dialog", app.Run("dialog Ок"));
            }
        }

        // ---- LGK410 check

        [Theory]
        [InlineData(true, "ZS2:  12345678")]
        [InlineData(false, "ZS2:  #н/д")]
        public void LgkCheckReportsACodeSignedHereAsForged(bool withZs2, string zs2Line)
        {
            using (var app = new AppSession("lgk410", "ftdi"))
            {
                Connect(app);
                app.Run("menu Проверка ЛГК410");
                // the certificate's own values: only the signature is not a licensee's
                string body = "410|0|4172|2026-11-30|0.00045|1.00234|0.99871|" + (withZs2 ? "12345678|" : "");
                // Fields by position, as the report assertions show: type 410, licensee code 0,
                // serial 4172, date, then кZ 0.00045, кВ 1.00234, кН 0.99871 and an optional ZS2.
                // The signature fits the body but comes from a fresh key, so the check must call
                // it a forgery.
                string screen = app.Run("scan " + SignedHere(body), "tap btnRequestSavedLgkData");
                screen = WaitFor(app, "Цифровая подпись:");
                Assert.Contains("v2report: Прибор: ЛГК410\n    Зав.№:  4172\n", screen);
                // Without ZS2 in the code, the saved-data report prints the placeholder from the
                // test data instead of a value.
                Assert.Contains("кВ:   1.00234\n    кН:   0.99871\n    кZ:   0.00045\n    " + zs2Line + "\n", screen);
                Assert.Contains("Дата: 2026-11-30", screen);
                Assert.Contains("Цифровая подпись: ПОДДЕЛКА", screen);
                // The saved-data report leaves its header blank; the verdict appears in the
                // signature line.
                Assert.Contains("headerText: \n", screen);

                // Reading the meter gives the v1 report, whose ZS2 is 12345678 even when the code
                // had none. Its header text and icon flag the scanned code as forged.
                app.Run("tap btnRequestLgkData");
                screen = WaitFor(app, "v1report: Прибор: ЛГК410");
                Assert.Contains("v1report: Прибор: ЛГК410\n    Зав.№:  4172\n", screen);
                Assert.Contains("кВ:   1.00234\n    кН:   0.99871\n    кZ:   0.00045\n    ZS2:  12345678\n", screen);
                Assert.Contains("headerText: Ошибка: поддельный QR код", screen);
                Assert.Contains("imageHeaderd410: fail_48", screen);
            }
        }

        [Theory]
        [InlineData("411|0|4172|2026-11-30|0.00045|1.00234|0.99871|12345678|c2ln", "Ошибка: некорректный QR код")]
        [InlineData("410|0|4172|2026-11-30|0.00045|1.00234|c2ln", "Ошибка: некорректный QR код")]
        [InlineData("410|0|4172|2026-11-30|0.00045|1.00234|0.99871|12345678|x|c2ln", "Ошибка: некорректный QR код")]
        [InlineData("410|20|4172|2026-11-30|0.00045|1.00234|0.99871|12345678|c2ln", "Ошибка: некорректный код лицензиата: 20")]
        [InlineData("410|0|4172|2026-11-30|0.00045|1.00234|0.99871|12345678|#", "Ошибка: The input is not a valid Base-64 string")]
        public void MalformedCodeOrUnknownLicenseeIsAnError(string plain, string toast)
        {
            // No cable and no Bluetooth: the scanned code is checked with no meter connected.
            using (var app = new AppSession("lgk410", null, BluetoothMode.None))
            {
                app.Run("menu Проверка ЛГК410");
                // Each code is shifted by one, as printed. The cases are: type 411, one field too
                // few, one field too many, unknown licensee 20, and a signature that is not
                // base64. Each must give its toast and leave the report empty without a crash.
                string screen = app.Run("scan " + Rot(plain, 1), "tap btnRequestSavedLgkData");
                // Polls up to 25 × 200 ms = 5 s for the first toast starting with the error
                // prefix.
                for (int i = 0; i < 25 && !app.Phone.Toasts.Any(t => t.StartsWith("Ошибка")); i++) screen = app.Run("wait 200");
                Assert.Contains(app.Phone.Toasts, t => t.StartsWith(toast));
                Assert.Contains("v2report: \n", screen);
                Assert.DoesNotContain("! crash", screen);
            }
        }

        [Fact]
        public void NothingScannedLeavesTheReportAsItWas()
        {
            using (var app = new AppSession("lgk410", null, BluetoothMode.None))
            {
                // Tapping without a scan must neither fill the report nor raise a toast.
                string screen = app.Run("menu Проверка ЛГК410", "tap btnRequestSavedLgkData", "wait 300");
                Assert.Contains("v2report: \n", screen);
                Assert.Empty(app.Phone.Toasts);
            }
        }

        [Theory]
        [InlineData("btnRequestLgkData")]
        [InlineData("btnExportData")]
        public void AnotherMeterIsRefused(string button)
        {
            using (var app = new AppSession("spt943rev3", "ftdi"))
            {
                Connect(app);
                // With an SPT943 connected, both reading and exporting are refused with a toast
                // asking for the LGK410, and no .rdf is written anywhere under the app data.
                string screen = app.Run("menu Проверка ЛГК410", "tap " + button);
                for (int i = 0; i < 25 && app.Phone.Toasts.Count == 0; i++) screen = app.Run("wait 200");
                Assert.Contains("Ошибка: подключите расходомер ЛГК410", app.Phone.Toasts);
                Assert.Contains("v1report: \n", screen);
                Assert.Empty(Directory.GetFiles(app.Data, "*.rdf", SearchOption.AllDirectories));
            }
        }

        // ---- passport export

        [Fact]
        public void PassportIsExportedToRdfWithANotificationToShareOrOpen()
        {
            using (var app = new AppSession("lgk410", "ftdi"))
            {
                Connect(app);
                // The date is taken before and after the export, so either name is accepted if
                // midnight falls in between.
                string before = "lgk_4172_" + DateTime.Now.ToString("yyyy-MM-dd") + ".rdf";
                app.Run("menu Проверка ЛГК410", "tap btnExportData");
                string screen = WaitFor(app, "notification: Файл записан");
                // The written path is cut from the notification text, between its message and the
                // two action buttons in braces.
                string path = Regex.Match(screen, "notification: Файл записан: Считан файл (.+?) \\{Отправить файл \\| Открыть папку\\}").Groups[1].Value;
                Assert.Equal(Path.Combine(app.Data, "sdcard", "Download", "LogikaNkp", "reports"), Path.GetDirectoryName(path));
                Assert.Contains(Path.GetFileName(path), new[] { before, "lgk_4172_" + DateTime.Now.ToString("yyyy-MM-dd") + ".rdf" });

                string xml = ReadRdf(path);
                XElement list = XDocument.Parse(xml).Root;
                Assert.Equal("TLGK410", (string)list.Attribute("TargetDevice"));
                var tags = list.Element("Channel").Elements("Tag").ToDictionary(x => (string)x.Attribute("Name"), x => (string)x.Attribute("Value"));
                // The first Channel element holds 29 tags, each with its name and value in
                // attributes.
                Assert.Equal(29, tags.Count);
                Assert.Equal("1.00234", tags["кВ"]);
                Assert.Equal("0.00045", tags["кZ"]);
                Assert.Equal("ЛГК410 ППР-50 v1.2", tags["Информация о преобразователе"]);
                Assert.Equal("4172", tags["Заводской номер"]);
                // control codes as hex: 8 digits, the software checksum 4
                Assert.Equal("AABBCCDD", tags["Контрольный код настроечной БД"]);
                Assert.Equal("12345678", tags["Контрольный код ZS2"]);
                Assert.Equal("BEEF", tags["Контрольная сумма ПО"]);

                // Choosing the folder action opens a system chooser and must remove the
                // notification.
                screen = app.Run("notification Открыть папку");
                Assert.Contains("opened: chooser \"Выберите приложение для просмотра папки\"", screen);
                Assert.DoesNotContain("notification:", screen);

                // a second export replaces the file
                app.Run("tap btnExportData");
                WaitFor(app, "notification: Файл записан");
                // The folder still holds one file, and its unmasked XML is identical to the first
                // export's.
                Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)));
                Assert.Equal(xml, ReadRdf(path));
                screen = app.Run("notification Отправить файл");
                Assert.Contains("opened: chooser \"Выберите приложение, чтобы отправить файл\"", screen);

                // the masking stream unmasks only the bytes it has read
                byte[] buffer = { 0, 0, 7, 7 };
                // Only 2 of the 4 requested bytes exist: 1 ^ 0x69 = 0x68 and 2 ^ 0x69 = 0x6B,
                // while the last two buffer bytes keep their 7.
                Assert.Equal(2, new Verify410Activity.XorStream(new MemoryStream(new byte[] { 1, 2 }), 0x69).Read(buffer, 0, 4));
                Assert.Equal(new byte[] { 0x68, 0x6B, 7, 7 }, buffer);
            }
        }

        // ---- SaveLoadFile (internal: its public static calls are reached by name)

        [Theory]
        [InlineData("TSPT943rev3", true)]
        [InlineData("TSPT961", false)]
        public void TagListIsSavedAsXmlAndReadBack(string type, bool opersKept)
        {
            Meter m = Meter.FromTypeString(type);
            // each tag in its first channel; Logika6 structures and their indexed elements are left out
            Tag[] tags = m.Tags.All.Where(d => !(d is DataTagDef6 d6) || (d6.NodeType == Tag6NodeType._leaf && d6.Index == null
                    && !m.Tags.All.Any(x => x != d && x.Ordinal == d.Ordinal && x.ChannelDef == d.ChannelDef)))
                .Select(d => (Tag)new DataTag(d, d.ChannelDef.Start)).ToArray();
            // Value 0 is empty and value 1 holds <, & and quotes, so XML escaping must survive the
            // round trip; the rest read 1.2, 1.3 and so on.
            string[] values = tags.Select((x, i) => i == 0 ? "" : i == 1 ? "a<b & \"c\"" : "1." + i).ToArray();
            // Odd positions are marked as opers, and every third unit, starting at position 0, is
            // blank.
            bool[] opers = tags.Select((x, i) => i % 2 == 1).ToArray();
            string[] eus = tags.Select((x, i) => i % 3 == 0 ? "" : "м³/ч").ToArray();
            string path = Path.Combine(Path.GetTempPath(), "taglist-" + Guid.NewGuid().ToString("N") + ".xml");
            try
            {
                File.WriteAllText(path, SaveLoadFile.SaveXmlDoc(m, tags, values, opers, eus, "имя", "описание", "SN-7", "ИД-3"));
                // GetMeterFromFile must rebuild a meter of this same class from the type stored in
                // the file.
                Assert.Equal(type, SaveLoadFile.GetMeterFromFile(path).GetType().Name);
                // SaveXmlDoc takes the serial before the ID, but the pair comes back as (ID,
                // serial).
                Assert.Equal(("ИД-3", "SN-7"), ((string, string))SaveLoadFile.GetIdAndSerialFromFile(path));
                var read = SaveLoadFile.ReadXmlDoc(tags, path);
                Assert.Equal(values, read.values);
                Assert.Equal(eus, read.eus);
                // For TSPT961 the oper flags do not survive, so every flag reads back false.
                Assert.Equal(opersKept ? opers : new bool[tags.Length], read.opers);
            }
            finally
            {
                // The temp file has a unique name and is deleted even when an assertion fails.
                File.Delete(path);
            }
        }

        [Fact]
        public void Logika6IndexedTagsAreReadBackFromTheirGroup()
        {
            Meter m = Meter.FromTypeString("TSPT961");
            DataTagDef6[] defs = m.Tags.All.Cast<DataTagDef6>().ToArray();
            // leaves as tags, each structure as a container naming its group
            Tag[] tags = defs.Where(d => d.NodeType == Tag6NodeType._leaf).Select(d => (Tag)new DataTag(d, d.ChannelDef.Start))
                .Concat(defs.Where(d => d.NodeType != Tag6NodeType._leaf).Select(s => (Tag)new DataTag6Container(s, s.ChannelDef.Start,
                    defs.Where(d => d.Ordinal == s.Ordinal && d.Index != null).ToArray()))).ToArray();
            // The same strings serve as values and as units, and only the values of non-container
            // tags are compared.
            string[] values = tags.Select((x, i) => "v" + i).ToArray();
            string path = Path.Combine(Path.GetTempPath(), "taglist-" + Guid.NewGuid().ToString("N") + ".xml");
            try
            {
                File.WriteAllText(path, SaveLoadFile.SaveXmlDoc(m, tags, values, new bool[tags.Length], values, "", "", "", ""));
                var read = SaveLoadFile.ReadXmlDoc(tags, path);
                Assert.Equal(values.Where((v, i) => !(tags[i] is DataTag6Container)), read.values.Where((v, i) => !(tags[i] is DataTag6Container)));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void FileThatIsNoTagListIsRefused()
        {
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllText(path, "not xml");
                // Plain text is not a tag list: both readers must throw with the same message.
                Assert.Equal("Ошибка при обработке файла!", Assert.ThrowsAny<Exception>(() => SaveLoadFile.GetMeterFromFile(path)).Message);
                Assert.Equal("Ошибка при обработке файла!", Assert.ThrowsAny<Exception>(() => SaveLoadFile.GetIdAndSerialFromFile(path)).Message);
            }
            finally
            {
                File.Delete(path);
            }
        }

        // ---- helpers

        static void Connect(AppSession app)
        {
            app.Run("menu Подключиться", "tap buttonFast");
            Assert.Contains("[ChanneledTagsFragment]", WaitFor(app, "[ChanneledTagsFragment]"));
        }

        /// <summary>Polls the screen (at most 10 s) until it shows the text.</summary>
        static string WaitFor(AppSession app, string text)
        {
            string screen = app.Run("screen");
            // Waits up to 50 × 200 ms. The last screen is returned even if the text never
            // appeared, so the caller's assertion reports the failure.
            for (int i = 0; i < 50 && !screen.Contains(text); i++) screen = app.Run("wait 200");
            return screen;
        }

        /// <summary>The QR text as printed: ROT+1 over letters and digits of "body + base64(RSA-SHA1 signature of body)", signed with a fresh key.</summary>
        static string SignedHere(string body)
        {
            using (RSA rsa = RSA.Create(1024))
            {
                byte[] sig = rsa.SignData(Encoding.ASCII.GetBytes(body), HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1);
                return Rot(body + Convert.ToBase64String(sig), 1);
            }
        }

        static string Rot(string text, int n)
        {
            // Shifts Latin lower-case and upper-case letters within 26 and digits within 10,
            // wrapping around, and leaves other characters alone. With n = 1, "z9" becomes "a0"
            // and "410|" becomes "521|".
            return new string(text.Select(c =>
                c >= 'a' && c <= 'z' ? (char)('a' + (c - 'a' + n) % 26) :
                c >= 'A' && c <= 'Z' ? (char)('A' + (c - 'A' + n) % 26) :
                c >= '0' && c <= '9' ? (char)('0' + (c - '0' + n) % 10) : c).ToArray());
        }

        /// <summary>.rdf: bytes XOR 0x69 form a gzip stream whose content, XOR 66, is the UTF-8 XML text.</summary>
        static string ReadRdf(string path)
        {
            byte[] gz = File.ReadAllBytes(path).Select(b => (byte)(b ^ 0x69)).ToArray();
            // After the outer unmask, the bytes must start with the gzip magic number.
            Assert.Equal(new byte[] { 0x1F, 0x8B }, gz.Take(2).ToArray());
            using (var unzip = new GZipStream(new MemoryStream(gz), CompressionMode.Decompress))
            using (var text = new MemoryStream())
            {
                unzip.CopyTo(text);
                // XOR 66 is applied to the decompressed bytes before they are decoded as UTF-8.
                return Encoding.UTF8.GetString(text.ToArray().Select(b => (byte)(b ^ 66)).ToArray());
            }
        }
    }
}
