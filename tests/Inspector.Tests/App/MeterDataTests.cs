/*
 * Checks reading and writing meter data through the app against in-process meters loaded from
 * profiles: current values per channel and their refresh, writing settings and the meter's
 * refusals, the exchange lights, month, day and hour archives with loading of older records, the
 * service archives, tag display formatting, and how Logika6 tag reads are split into requests.
 * Tests connect with the fast-connect button and poll the screen with Until, since values arrive
 * in the background. Screen text is parsed by small regex helpers; ActiveTimers samples the global
 * Timer count to see that replaced screens stop refreshing. Expected archive dates are worked out
 * from the local clock shifted by the meter's clock offset.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using Logika.Comms.Connections;
using Logika.Meters;
using Xunit;

namespace Inspector.Tests.App
{
    /// <summary>Current values, writing settings, traffic lights, interval archives, service archives, and their rules.</summary>
    public class MeterDataTests
    {
        /// <summary>
        /// Russian culture, used for month names (nominative in "yyyy MMMM", genitive in Genitive)
        /// and as the phone's current culture.
        /// </summary>
        static readonly CultureInfo ru = CultureInfo.GetCultureInfo("ru");

        // Polls the screen with "wait 200" until it satisfies the condition (at most tries times).
        static string Until(AppSession app, Func<string, bool> done, int tries = 25)
        {
            // Checks the screen first so a condition that already holds costs no wait; after tries
            // waits the last screen is returned whether or not done held.
            string s = app.Run("screen");
            for (int i = 0; i < tries && !done(s); i++) s = app.Run("wait 200");
            return s;
        }

        static string Connect(AppSession app)
        {
            // Waits for the values fragment with no · left on screen; the tests treat · as a value
            // not yet read.
            app.Run("menu Подключиться", "tap buttonFast");
            return Until(app, s => s.Contains("[ChanneledTagsFragment]") && !s.Contains("·"));
        }

        static double Value(string screen, string name)
        {
            // Finds a row "n: name | description | value" and parses the value with invariant
            // culture, e.g. "0: t1 | ... | 68.12 | °C" gives 68.12; a missing row gives an empty
            // group and double.Parse throws.
            return double.Parse(Regex.Match(screen, @"\d: " + name + @" \| [^|]+ \| (-?[\d.]+)").Groups[1].Value, CultureInfo.InvariantCulture);
        }

        static string Row(string screen, string label)
        {
            // First throws when no row starts with the label.
            return screen.Split('\n').Select(x => x.Trim()).First(x => x.StartsWith(label + ": "));
        }

        static int Groups(string screen)
        {
            // Takes the total after "of", e.g. "rows 0-11 of 13" gives 13.
            return int.Parse(Regex.Match(screen, @"MyExpandableListView: rows \d+-\d+ of (\d+)").Groups[1].Value);
        }

        // Timers waiting to fire, the fewest seen over 200 ms (a timer firing at that moment is not counted).
        static long ActiveTimers()
        {
            // Timer.ActiveCount is process-wide, so callers only compare two samples rather than
            // trusting the absolute count.
            long fewest = long.MaxValue;
            for (int i = 0; i < 10; i++)
            {
                fewest = Math.Min(fewest, Timer.ActiveCount);
                Thread.Sleep(20);
            }
            return fewest;
        }

        /// <summary>
        /// Day plus genitive month name, e.g. the 5th of March gives "5 марта".
        /// </summary>
        static string Genitive(DateTime t) => t.Day + " " + ru.DateTimeFormat.MonthGenitiveNames[t.Month - 1];

        [Fact]
        public void CurrentValuesOfEachChannelAreRefreshedEverySecond()
        {
            using (var app = new AppSession("spt943rev3", "ftdi"))
            {
                string s = Connect(app);
                // The common tab ОБЩ comes first; channels ТВ1 and ТВ2 follow and are reached as
                // pages 1 and 2.
                Assert.Contains("chtabs: [ОБЩ] | ТВ1 | ТВ2", s);
                // No active НС is shown as -.
                Assert.Contains("0: НС | действующие нештатные ситуации | -", s);
                app.Run("page 1");
                s = Until(app, x => !x.Contains("·"));
                double t1 = Value(s, "t1");
                Assert.InRange(t1, 67.6, 69.0);
                // display formats 0.00 and 0.000, units chosen by ЕИ/P and ЕИ/Q
                Assert.Matches(@"0: t1 \| [^|]+ \| \d+\.\d\d \| °C", s);
                Assert.Matches(@"2: P1 \| [^|]+ \| \d+\.\d{3} \| МПа", s);
                Assert.Contains("3: V1 | объем по подающему трубопроводу | 90211.4 | м³", s);
                Assert.Contains("4: W | тепловая энергия | 4410.7 | ГДж", s);
                // Waits up to 15 rounds for t1 to change, which shows the refresh keeps running.
                s = Until(app, x => Value(x, "t1") != t1, 15);
                Assert.NotEqual(t1, Value(s, "t1"));
                app.Run("page 2");
                Assert.InRange(Value(Until(app, x => !x.Contains("·")), "t1"), 54.6, 55.8);
                app.Run("menu Настройки");
                Assert.Contains("0: ИД | идентификатор прибора | 943-ЦТП-4", Until(app, x => x.Contains("943-ЦТП-4")));

                // a replaced screen's refresh timer stops
                long timers = ActiveTimers();
                for (int i = 0; i < 4; i++)
                {
                    app.Run("menu Текущие значения", "menu Настройки");
                }
                // Leaked timers from the four replaced screens would show as growth; a drift of
                // two either way is tolerated.
                Assert.InRange(ActiveTimers() - timers, -2, 2);
            }
        }

        // Opens EditTagDialog for row(s) of a settings page ("3 3.1": expand group 3, then its child 1).
        static string OpenSetting(AppSession app, int page, string rows)
        {
            // Connects first, so callers need only a fresh session.
            Connect(app);
            app.Run("menu Настройки", "page " + page);
            string s = Until(app, x => x.Contains("[ChanneledTagsFragment]") && !x.Contains("·"));
            // Each space-separated token is a row to tap: "3 3.1" taps group 3 to expand it, then
            // child 3.1, whose tap opens the editor.
            foreach (string r in rows.Split(' ')) s = app.Run("item tagsView " + r);
            Assert.Contains("OkCloseBtn: [Записать]", s);
            return s;
        }

        /// <summary>
        /// One case each for spt941, spt943rev3 and spt961, plugged as ftdi or cdc USB, with the
        /// page and rows to open, the value to type and the row expected after the write.
        /// </summary>
        [Theory]
        [InlineData("spt941", "ftdi", 0, "1", "5", "1: СР | расчетные сутки | 5")]
        [InlineData("spt943rev3", "ftdi", 1, "0", "3", "0: СП | схема потребления | 3")]
        [InlineData("spt961", "cdc", 0, "3 3.1", "60", "3.1: 034н01 | Уст_01 : уставка по температуре, элемент 1 | 60 | °C")]
        public void SettingIsWrittenToLogika4L4MAnd6(string profile, string usb, int page, string rows, string value, string written)
        {
            using (var app = new AppSession(profile, usb))
            {
                OpenSetting(app, page, rows);
                // A successful write shows no dialog.
                Assert.DoesNotContain("-- dialog", app.Run("type EditTagText " + value, "tap OkCloseBtn"));
                // The new value only appears after a later refresh, hence the wait.
                Assert.Contains(written, Until(app, x => x.Contains(written)));
            }
        }

        /// <summary>
        /// Each case is a setting the profile refuses to change, by write protection or an invalid
        /// value, with part of the error text the dialog must show.
        /// </summary>
        [Theory]
        [InlineData("spt941", "ftdi", 0, "5", "3", "Exception: запись запрещена: включена защита от изменения настроек")]
        [InlineData("spt943rev3", "ftdi", 0, "2", "25", "недопустимое значение параметра")]
        [InlineData("spt961", "cdc", 1, "0", "200", "защита от записи")]
        [InlineData("spt961", "cdc", 0, "1", "30", "недопустимое значение")]
        public void MetersRefusalIsShownAndNothingChanges(string profile, string usb, int page, string rows, string value, string message)
        {
            using (var app = new AppSession(profile, usb))
            {
                // The row's text before the write, compared after cancelling.
                string before = Row(OpenSetting(app, page, rows), rows);
                string s = app.Run("type EditTagText " + value, "tap OkCloseBtn");
                // The dialog shows the message on the next line, indented two spaces, with a
                // single OK button.
                Assert.Contains("-- dialog: Ошибка\n  " + message + "\n  buttons: [OK]", s);
                // the editor stays open for another try; the meter's value is unchanged
                Assert.Contains("OkCloseBtn: [Записать]", app.Run("dialog OK"));
                // "wait 1200" lets at least one refresh pass, so a value the meter had taken would
                // show in the row.
                s = app.Run("tap CloseCancelBtn", "wait 1200");
                Assert.DoesNotContain("-- dialog", s);
                Assert.Equal(before, Row(s, rows));
            }
        }

        [Fact]
        public void LightsAreGreenWhileExchangingAndGrayWhenIdle()
        {
            using (var app = new AppSession("spt941", "ftdi"))
            {
                Connect(app);
                // the values are read every second; each exchange lights both for 150 ms
                bool tx = false, rx = false;
                // Dumps every 15 ms, up to 200 times, because a light is green only briefly; each
                // flag latches once seen.
                for (int i = 0; i < 200 && !(tx && rx); i++)
                {
                    string d = app.Phone.Dump();
                    tx |= d.Contains("txLight: TX {green}");
                    rx |= d.Contains("rxLight: RX {green}");
                    Thread.Sleep(15);
                }
                Assert.True(tx && rx, "lights never went green");
                // Once exchanges pause, both lights return to gray.
                string s = Until(app, x => x.Contains("TX {gray}") && x.Contains("RX {gray}"));
                Assert.Contains("txLight: TX {gray}", s);
                Assert.Contains("rxLight: RX {gray}", s);
            }
        }

        [Fact]
        public void MonthArchiveShowsNewestLoadsOlderAndDrillsDownToDaysAndHours()
        {
            using (var app = new AppSession("spt941", "ftdi"))
            {
                Connect(app);
                DateTime now = DateTime.Now.AddSeconds(-75);             // the meter's clock
                // Month records close on the 1st at 00:00 here, so the newest closed month ends on
                // the 1st of the current month.
                var newest = new DateTime(now.Year, now.Month, 1);       // СР = 1, ЧР = 0
                app.Run("menu Архив: месячный архив");
                string s = Until(app, x => x.Contains("MyExpandableListView: rows"));
                // a record is named after the month it closes; the current month follows without data
                Assert.Contains(": " + newest.AddMonths(-1).ToString("yyyy MMMM", ru) + " | " + newest.ToString("dd.MM.yyyy") + " 00:00 | СП=2 Tи=", s);
                Assert.Contains(": " + newest.ToString("yyyy MMMM", ru) + " | […]", s);
                int groups = Groups(s);

                var first = newest.AddMonths(-1);
                // The last group is the current month without data, so the one before it is the
                // newest closed month; btnRowMore opens its days.
                app.Run("tap btnRowMore " + (groups - 2));
                s = Until(app, x => x.Contains("== С [") && x.Contains("MyExpandableListView"));
                // The day list spans from the first of that month to the first of the next, one
                // row per day; row 0 is named after its day, closes at 00:00 the next day and
                // shows 24.00 for Tи.
                Assert.Contains("== С [" + first.ToString("dd.MM.yy") + " 00:00 - " + newest.ToString("dd.MM.yy") + " 00:00]", s);
                Assert.Contains("of " + DateTime.DaysInMonth(first.Year, first.Month), s);
                Assert.Contains("0 [+]: " + Genitive(first) + " | " + first.AddDays(1).ToString("dd.MM.yyyy") + " 00:00 | СП=2 Tи=24.00", s);

                // Opening row 0 gives its 24 hours, the first named 00ч and closing at 01:00.
                app.Run("tap btnRowMore 0");
                s = Until(app, x => x.Contains("== Ч [") && x.Contains("MyExpandableListView"));
                Assert.Contains("== Ч [" + first.ToString("dd.MM.yy") + " - " + first.AddDays(1).ToString("dd.MM.yy") + "]", s);
                Assert.Contains("of 24", s);
                Assert.Contains("0 [+]: " + Genitive(first) + " 00ч | " + first.ToString("dd.MM.yyyy") + " 01:00 | СП=2 Tи=1.00", s);
                Assert.StartsWith("! no view", app.Run("tap btnRowMore 0"));   // hours go no deeper

                // Back climbs from hours to days to months, shown by the С and М titles.
                Assert.Contains("== С [", app.Run("back"));
                Assert.Contains("== М [", app.Run("back"));
                // over-scroll at the top loads older records until the archive (36 months) is exhausted
                for (int i = 0; i < 4 && !app.Phone.Toasts.Contains("больше данных нет"); i++)
                {
                    // The group count before the scroll, so Until can tell a load from no change;
                    // the loop tries at most four scrolls.
                    int before = Groups(app.Run("screen"));
                    app.Run("scroll MyExpandableListView up");
                    Until(app, x => Groups(x) > before || app.Phone.Toasts.Contains("больше данных нет"), 15);
                }
                // Counting the newest, 36 records reach back to one closing 35 months earlier,
                // named after the month before its closing date.
                var oldest = newest.AddMonths(-35);
                Assert.Contains("0 [+]: " + oldest.AddMonths(-1).ToString("yyyy MMMM", ru) + " | " + oldest.ToString("dd.MM.yyyy") + " 00:00", app.Run("screen"));
            }
        }

        [Fact]
        public void ArchiveRowSummaryShowsTheTagsTheRecordHas()
        {
            // ЛГК410 records have no СП
            using (var app = new AppSession("lgk410", "ftdi"))
            {
                Connect(app);
                app.Run("menu Архив: месячный архив");
                // The regex needs Tи right after "| ", so no СП= may stand before it.
                Assert.Matches(@"\| Tи=[\d.]+ НС=", Until(app, x => x.Contains("MyExpandableListView: rows")));
            }
        }

        /// <summary>
        /// clock is the meter's offset from the local clock in seconds and hoursAgo how long before
        /// the meter's now the newest event lies; change is the expected row of the parameter
        /// change archive.
        /// </summary>
        [Theory]
        [InlineData("spt941", "ftdi", -75, 29, "НС08- | температура t1 вне диапазона", "НС03+ | параметр tх вне диапазона", "СР: 25 -> 1")]
        [InlineData("spt961", "cdc", -30, 20, "НС04+ | обрыв датчика давления т2", "НС12+ | расход т1 вне диапазона", "024: 0 -> 9")]
        public void ServiceArchivesShowEventsWithNsDescriptions(string profile, string usb, int clock, double hoursAgo, string newest, string other, string change)
        {
            using (var app = new AppSession(profile, usb))
            {
                Connect(app);
                app.Run("menu Архив: архив нештатных ситуаций");
                // Waits for the newest event; the other one must be on the same screen.
                string s = Until(app, x => x.Contains(newest));
                Assert.Contains(other, s);
                // event times are the meter's
                var t = DateTime.ParseExact(Regex.Match(s, @"(\S+ \S+) \| " + Regex.Escape(newest)).Groups[1].Value, "dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                // The time must match the meter's clock minus hoursAgo, allowing it to be 1 s
                // later or up to 30 s earlier than computed here.
                Assert.InRange((DateTime.Now.AddSeconds(clock).AddHours(-hoursAgo) - t).TotalSeconds, -1, 30);
                app.Run("menu Архив: архив изменений параметров");
                // Parameter changes are shown as "tag: old -> new".
                Assert.Contains(change, Until(app, x => x.Contains(change)));
            }
        }

        /// <summary>
        /// Byte arrays show reversed as hex (F1 A3 gives A3F1), a uint gives the same hex text as
        /// its byte form, an empty int array gives -, other arrays are comma-joined, and numbers
        /// follow the given format.
        /// </summary>
        [Theory]
        [InlineData("КСБД", new byte[] { 0xF1, 0xA3 }, null, "A3F1")]
        [InlineData("КСБД", new byte[] { 0xEF, 0xBE, 0xAD, 0xDE }, null, "DEADBEEF")]
        [InlineData("КСБД", 3735928559u, null, "DEADBEEF")]
        [InlineData("НС", new int[0], null, "-")]
        [InlineData("ДС", new int[] { 3, 8 }, null, "3,8")]
        [InlineData("t1", 71.4, "0.00", "71.40")]
        [InlineData("N", 7, "000", "007")]
        [InlineData("N", 255u, "X2", "FF")]
        public void TagValuesAreShownByTheirDisplayFormat(string name, object value, string format, string shown)
        {
            // Kept to restore in finally, since CurrentCulture stays set on the thread for later
            // code.
            CultureInfo culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = ru;   // the phone's: no decimal comma in formatted values
            try
            {
                Assert.Equal(shown, InspectorApp.getTagDisplayValue(name, value, format));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void Logika6TagsAreReadInPacksOfAtMost32AndContainersShowTheirElements()
        {
            using (var app = new AppSession("spt961", "cdc"))
            {
                Connect(app);
                // Expands groups 0 and 2 to show their container elements.
                app.Run("item tagsView 0", "item tagsView 2");
                string s = Until(app, x => x.Contains("06542") && x.Contains("A3F1"));
                Assert.Contains("0.0: 054н06 | КСБД : контрольная сумма БД | A3F1", s);
                Assert.Contains("2.0: 099н00 | Модель : модель прибора | СПТ961.2", s);
                Assert.Contains("2.1: 099н01 | ЗН : заводской номер | 06542", s);
                // leave the values screen so that only the refresh below talks to the meter
                app.Run("menu Архив: архив изменений параметров");
                Until(app, x => x.Contains("024: 0 -> 9"));

                // The expected list below: 36 plain leaves, the 34 elements of Уст, Модель, ЗН and
                // КСБД, then two plain leaves again.
                Meter m = InspectorApp.Instance.Meter;
                var known = new (string Prefix, int Ord, int Ch, string Value)[]
                {
                    ("т", 103, 1, "185220.4"), ("т", 103, 2, "183900.1"), ("т", 110, 1, "150"), ("т", 110, 2, "150"),
                    ("п", 200, 1, "52210.8"), ("п", 201, 1, "3"), ("0", 8, 0, "961-ТЭЦ-2"), ("0", 24, 0, "9"), ("0", 25, 0, "1")
                };
                var expected = new List<(DataTag Tag, string Value)>();
                void add(DataTagDef d, int ch, string v) => expected.Add((new DataTag(d, ch), v));
                // The plain, non-indexed leaf with this channel prefix and ordinal; First throws
                // if the meter has none.
                DataTagDef leaf(string prefix, int ord) => m.Tags.All.Cast<DataTagDef6>().First(d => d.ChannelDef.Prefix == prefix && d.Ordinal == ord && d.Index == null && d.NodeType == Tag6NodeType._leaf);
                // Four copies of the nine known leaves give 36 plain tags, which must go as 32
                // plus 4.
                foreach (var k in known.Concat(known).Concat(known).Concat(known)) add(leaf(k.Prefix, k.Ord), k.Ch, k.Value);
                var array = (DataTagDef6)m.Tags.All.First(d => d.Name == "Уст");
                string[] setpoints = { "95", "70", "-5" };
                for (int i = 0; i < 34; i++)
                {
                    // Elements 0 to 33 of Уст, built from the array's channel definition and kind;
                    // only the first three carry setpoints (95, 70, -5), the rest are expected to
                    // read as empty text.
                    add(new DataTagDef6(array.ChannelDef, Tag6NodeType._leaf, "Уст_" + i, null, array.Kind, true, 0, 34, "", typeof(double), "Double", i, null, "", ""), 0, i < 3 ? setpoints[i] : "");
                }
                add(m.Tags.All.First(d => d.Name == "Модель"), 0, "СПТ961.2");
                add(m.Tags.All.First(d => d.Name == "ЗН"), 0, "06542");
                add(m.Tags.All.First(d => d.Name == "КСБД"), 0, "A3F1");
                add(leaf("0", 24), 0, "9");
                add(leaf("п", 200), 1, "52210.8");

                var packs = new List<string[]>();
                // Records each transmitted READ request, keeping the tab-separated fields after
                // the first two, so one array per request lists its tag addresses.
                Logika.Comms.MonitorEventHandler spy = (c, e) =>
                {
                    if (e.evtType == Connection.MonitorEventType.Transmit && e.info.Contains("\tREAD\t")) packs.Add(e.info.Split('\t').Skip(2).ToArray());
                };
                Logika.Comms.Monitor.Instance.MonitorEvent += spy;
                try
                {
                    InspectorApp.Instance.RefreshTags(expected.Select(x => x.Tag).ToArray(), false);
                }
                finally
                {
                    Logika.Comms.Monitor.Instance.MonitorEvent -= spy;
                }
                // plain tags by 32, then runs of one indexed tag (by 32), each run in its own request
                Assert.Equal(new[] { 32, 4, 32, 2, 2, 1, 2 }, packs.Select(p => p.Length));
                // First entries of the fourth, fifth and sixth requests: the second run of Уст,
                // then the runs of the containers shown on screen as 099н00 and 054н06.
                Assert.Equal(new[] { "0:34:32", "0:99:0", "0:54:6" }, new[] { packs[3][0], packs[4][0], packs[5][0] });
                // Every tag's read value, as text, must equal the expected one, in order.
                Assert.Equal(expected.Select(x => x.Value), expected.Select(x => Convert.ToString(x.Tag.Value)));
            }
        }

        [Fact]
        public void ArchiveTimesFollowTheMetersClockAndItsSettlementDayAndHour()
        {
            // an SPT943rev3 (records carry only interval marks) 3 days behind, settling on the 25th at 09:00
            string dir = Path.Combine(Path.GetTempPath(), "inspector-profile-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            JsonNode p = JsonNode.Parse(File.ReadAllText(AppSession.Profile("spt943rev3")));
            // The meter's clock is put three days behind, given in seconds.
            p["clockOffset"] = -3 * 86400;
            // Tags 0:1 and 0:2 get 25 and 9; the asserts on rd and rh below show the app takes
            // them as settlement day and hour.
            p["tags"]["0:1"] = "25";
            p["tags"]["0:2"] = "9";
            File.WriteAllText(Path.Combine(dir, "late.json"), p.ToJsonString());
            try
            {
                // Path.Combine inside Profile returns this rooted path as given and only adds
                // .json.
                using (var app = new AppSession(Path.Combine(dir, "late"), "ftdi"))
                {
                    Connect(app);
                    // Within 5 s of the three-day offset.
                    Assert.InRange(InspectorApp.Instance.timeDiff.TotalSeconds, -3 * 86400 - 5, -3 * 86400 + 5);
                    Assert.Equal(25, InspectorApp.Instance.rd);
                    Assert.Equal(9, InspectorApp.Instance.rh);
                    DateTime now = DateTime.Now.AddDays(-3);

                    // days end at 09:00 and are named after the day they began; the current one is last
                    DateTime end = now.Date.AddHours(now.Hour >= 9 ? 33 : 9);
                    app.Run("menu Архив: суточный архив");
                    string s = Until(app, x => x.Contains("MyExpandableListView: rows"));
                    Assert.Contains(" - " + end.ToString("dd.MM.yy") + " 09:00]", s);
                    // Scrolling down brings the last rows into view.
                    s = app.Run("scroll MyExpandableListView down");
                    // The newest closed day ended a day before end and is named after the day it
                    // began.
                    DateTime last = end.AddDays(-1);
                    Assert.Contains(": " + Genitive(last.AddDays(-1)) + " | " + last.ToString("dd.MM.yyyy") + " 09:00 | СП=1 Tи=24.00", s);
                    Assert.Contains(": " + Genitive(last) + " | […]", s);

                    // months end on the 25th at 09:00 and are named after that month
                    DateTime month = new DateTime(now.Year, now.Month, 25, 9, 0, 0);
                    if (month > now) month = month.AddMonths(-1);
                    app.Run("menu Архив: месячный архив");
                    s = Until(app, x => x.Contains("== М [") && x.Contains("MyExpandableListView: rows"));
                    Assert.Contains(": " + month.ToString("yyyy MMMM", ru) + " | " + month.ToString("dd.MM.yyyy") + " 09:00 | СП=1 Tи=", s);
                    // The current month follows, named after the month it will close in, without
                    // data.
                    Assert.Contains(": " + month.AddMonths(1).ToString("yyyy MMMM", ru) + " | […]", s);
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
