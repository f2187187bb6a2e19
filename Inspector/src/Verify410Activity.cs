/*
 * Checks an LGK410 flowmeter's calibration data against a signed QR code, and exports the meter's
 * passport parameters to a masked, compressed file. The device panel reads five tags over the M4
 * bus into devCoeffs. The QR panel parses and RSA-verifies a scanned code into qrCoeffs and
 * qrAuthentic. After either panel updates, CompareResults redraws a shared pass/fail header from
 * whatever data both sides hold. Export reads 29 tags in batches of 16, builds an XML document and
 * writes it through a gzip layer and an XOR layer into Downloads. It then reports the file with a
 * notification carrying send and open-folder actions, or with a dialog when notification channels
 * were not created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Support.V7.App;
using Android.Graphics;
using Android.Locations;
using Android.Provider;

using Android.Support.V7.Widget;
using Android.Support.V7.Content.Res;
using Android.Support.V4.Content;

using Java.IO;


using Logika.Utils;
using Logika.Meters;

using System.Threading.Tasks;
using System.IO.Compression;
using System.IO;
using Android.Net;
using ZXing.Mobile;
using System.Xml;
using System.Text;
using System.Xml.Serialization;
using System.Security.Cryptography;
using ZXing;


namespace Inspector
{
    /// <summary>
    /// Activity with two panels, one for the device and one for the QR code, plus an export button;
    /// the screen orientation is locked.
    /// </summary>
    [Activity(Label = "Verify410Activity", ParentActivity = typeof(MainActivity), ScreenOrientation = ScreenOrientation.Locked)]
    public class Verify410Activity : AppCompatActivity
    {
        /// <summary>
        /// RSA public keys in .NET XML form (modulus and exponent), one per licensee. The licensee
        /// id in QR field 1 indexes this array directly, so the 20 entries allow ids 0 to 19.
        /// Reordering or removing entries changes which key verifies an existing code.
        /// </summary>
        string[] lic_pks = new string[] {
            @"<RSAKeyValue><Modulus>vBRttngHBHlZXADXy6hRxcEnhQM6UXM2u9kw+X7abrPy/QcrYoftc1TqlLQqp5vlSb35sFk7tlwfZIkXpu8wHgmO7ZhmiSAdCO5iFJeyvYpvoycWiYnurEpNLVxQnrCAjJKVQjBIweylr+9azU2IsD7c10ZkMnPA+anRubXF0mc=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",

            @"<RSAKeyValue><Modulus>jL6V0oUprdgnDFXSS9o0Cl58jTwYxBwwofbB0v9IvZE6nbt8l/ksxbDO98RQTNw+owyJHmkVaV33CLYWji2ztkvcKdgiDfpm5l7SJ/FaN//Zi+oopjlxkQ5yjSulkXeSL9VDuF1iMIDuyts1G+Fgh6PCRcF/wP3iJPRGRH907rs=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",

            @"<RSAKeyValue><Modulus>qe4uOg/CpXDhGsS870B7EulJ8DOGvgr4BQja+KyNNa6ufmOwzwVmIJN3RjBItnhl9k+1HX7A8DbuPOlJh73Nuh6m9uV/o7tR7utFzeMmuBNCjMEqS98gCwy03EDElnASCLVMvvKXr5gRAie8lkWcd9V71KIEJ8yx1AeSw07u/KM=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",

            @"<RSAKeyValue><Modulus>yKHziQB5cYTblpW1A1rK2+iQFMJ7C7Hiri6i5dFts2wknF1ylrVl5WhwgBMAgqI7Wb6+2ws9s6IfN3l2aWiznWPumOjLDx/u8/Zd3RmD+gKEsI5wLozHjl5fa5dRnU47svYssUOF17t68EEupmdd3Wg/2RzZqy9yYYVQjbVakyk=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",

            @"<RSAKeyValue><Modulus>nCWK4jzNq35ooD5aZ91BzXHgllOls3/qmVtmzptjV/lrX1wZckNdxeZ1MjZSzZosxhUwIo9CbasgbiafGvqndgIrG3FC99qM2/SPyP3/rgNg2IMXxfSJ7wmAiGKYvzz0hb6liPgDesiqk3HY5LwbhTajZMin7Us+zkfFrDprUbE=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",

            @"<RSAKeyValue><Modulus>wp88AaozS+9XG7Ze8GncTsWDC92mWuYxHpJx/ENroHSffeRMRxWMLEwar0hk7Mnds7+jiHz2NuV17lVsPn0LlXaT0DDCBkkVV7SXOfYgVqcVHnXIWRgmzIks+Z2DUjn7PcvhdyCqzkm0YU51g4RA28isd5Ng20jZ+gITXeJYta0=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",

            @"<RSAKeyValue><Modulus>sbsmgMNICIVgTWHHcim4eIFVlLQIOJp3CP61oLxscLuav/zZhOKc2bRCdNfuuRcdGbqQjJg++tSnC1Sn/+o0vFDixalzoI3dqAh78c6b+zNVcbODpjyl5QXozkhh3RbcD/tc/Jys2t7COloh1ScrkH+8vN1ynSdpUeur+y6d7E0=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",

            @"<RSAKeyValue><Modulus>3RhEnzCmImC+WuoxPXpW7WVEoPqj5U9Q5vb6Lij/7roTh+WYeW24yhbXq9lC5CoVyzaCAZ1fT9arqQim1xx+xS9NWfrDVZV76rs9i9vUDOfJZ8oCi2DTkMciJWCMLjaUu/aEkJloVSIgMSRb4rL4fdP40tAeW7eas0UytHuISSs=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",

            @"<RSAKeyValue><Modulus>y95Aj2y+BU58D7GJjwZJxNmI1N97RIkVcaUp2dxr3ZuKDr6ZgPLdAZ3ohjcvj2Gdwa6ZDrdE6G649uyOtCa/Y1i7eqanucPdYDGzOesKaFWQCWh++I5jk+KlTh8xN6AkxqfU5udj3JUbB+ZParPDLvhdPKvsc7PdGBJsaB6lQUk=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",

            @"<RSAKeyValue><Modulus>uG/nncHwmbyiKRJ1Q6A7aerwNs+6VJbG2X8kBgA0XNeZHPZWmH5WuXQLPWIPLXumjoMJJ8eTjL9a7LzaxpCsIdV5Zwbk+RRiBaezM7fTdPXXtatLP0Xw7IGMGop3EKw9uk5qx2ip6t7pf4VmVAy0msFZ8Xtlv4WSJRnUzJaTPn8=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",

            @"<RSAKeyValue><Modulus>0Jd+XIDfB8dvrRSh3jdPXXNA4gxL/yUn71i3IMGaRJLk2O0au0Bke5uySt541aHvl3Pqo7PsE2vpduiLn/AaLmJsb0QCky/pTJBLCdtJODFDLU9tganMyW4MaspKVMRoFKoMKzFPCtlYbsy86ytABiYqIthX4H6WMdXPXjPwThE=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",

            @"<RSAKeyValue><Modulus>470ps7lRcOkt6JEswyUt5Kt+xFdDfFm062yroClUBZCZ9BIgTLR6OvatRSMorYQHbvIe6ODy/mEcmnKTx0nkZED4jteusLhs1NI/EW986fHrmBg1RRZpl3LRd/hIMT7CgVmrwoWYFFfzAyZaJop7GgZz2kUCMeC9fHYPTc8soDE=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",

            @"<RSAKeyValue><Modulus>vT6Ig4a9EO75FWR2SyNdK2jrJsv2eL1LIDcPAHFJJffveaeVe+5aMpVNDzA2WtJ9kW11Ih6YnTWwMH0N/tWEmJnd+Dtin70ZCTwiVPKZb1pUMy3eQ8nW5bv8PCWzbs78IGuli/fxWRInnDndIb+kdwbMMeK7IQaQY2v9fUI6VV0=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",

            @"<RSAKeyValue><Modulus>ozX+80USf7/7Rh+BlPoRh2UHnXD9uiC+MgPCn3Q4darugmUEqn8ErdpEIAduZY1nTlrhUBTOXHH2E5rwe4YUn7W4hOzr4Wvg8wtaznVWiLek3lqe0QLE9YmBSfBCifDc/sQgkS1rMx7KQRTH0I5yIwf7ViEAapvWetekuRJ8b0E=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",

            @"<RSAKeyValue><Modulus>whFgf6cR44XK0OK7g9G1FRQ88pHJrzkXydYuaI1V9Mr0msOSEQDzeD3c8uk3q2UbYuLkXwBsKY5Qc+syQ686OrBJv76XlFQSVTjjeosq5fWpZOHpfN67VenCSGFeY4xSAqyzX8VVGFdwOqbPFujlfCOI2v/QKMv9MNj0IiyeevM=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",

            @"<RSAKeyValue><Modulus>xoKuTBtVwwGIi6ybu3RH9/TjNZoEpxn5fkBeJrf6XvkALSucs+ABZje0QO9+Npw7R2DkUUH28mLWRTq5IT6KwFTX9XkHO+PnlTz4s//h2ab8LTkZgqRbiBFpdSAUbRPwDWit9lHlCayFMmxqzly3h5zSjH68SafFAo/R7NanxHc=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",

            @"<RSAKeyValue><Modulus>p5FGtNveyvNXxOZ5uaqj0vMlLv0ycnByani9WKPsDlyFb5PHYXVj/uYduFIZmj51zTvenqqDho7SIfP5odRzQcIzwR7+MRqGcvWg6ZX9O2/PPwPQ8A0IfSsqyqwMk+3qWo+D0CdG9stBOAdHjp5vNOH3krMiFuZfCGR4jRtvo7U=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",

            @"<RSAKeyValue><Modulus>u7r+FELsHr67kuX0W3tUcgLBwOs+Odw8dQOZ/vNHNVCHakzsc4EwsGykZD/gXHDrIGMe+gxh3yShEDTgd+1DqJA+jJL37+Uin/CEj2/RG8xf2IdMupPSfTfmGz9vXGD4mRgz3XeciF1/cG1jvaxzRExkAp/R7GQoOaTtnkD51lM=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",

            @"<RSAKeyValue><Modulus>rS1prq2vimPhmyFCXH+XqAsLXMSbYJOJWPIgLG+Ha7vaVw8Xnxr8/WKUHY4SOHRKuFUh1kIYOPT5RF/PAAsp82cGsBZRlONm2XXTmxZwkW4HsFaNSIhApGQI31wAFj1+CxCB8oKOKo7cbFIzu/HoQfB0S17aegf9on1fif7O4TU=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",

            @"<RSAKeyValue><Modulus>vQdjHTju11SwiWsApF9bRSPPZHCb/NaHd/yK7Gbiq14BZOGfsF6FjYN9a8b8WUU3PSMpGUHOcXWllloGfXVu3ZDn8qaZB4M6g227VYqw+UNELIvwmVdXEM7Q5unNh4lkLHarbK3RqWiK6uqJ+cNF+jiBMfL1AgbKrYJJP4kjNRs=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>"

        };

        /// <summary>
        /// Text panels showing the QR decoding result and the device readout, each filled from
        /// genText.
        /// </summary>
        private TextView qrReport;
        private TextView devReport;

        /// <summary>
        /// Coefficients parsed from the last QR scan. They stay null until a scan returns a result,
        /// and compareCoeffs treats null as missing data.
        /// </summary>
        private CoeffData qrCoeffs;
        /// <summary>
        /// Outcome of the RSA check in DecodeQR. When it is false, compareCoeffs reports a forged
        /// code before comparing any values.
        /// </summary>
        private bool qrAuthentic;
        /// <summary>
        /// Coefficients read from the connected meter by Read410. BtnRead410_Click resets this to
        /// null before each read.
        /// </summary>
        private CoeffData devCoeffs;

        /// <summary>
        /// DecodeQR also stores this value as zs2 when the code has only 8 fields.
        /// </summary>
        private const string NO_ZS2 = "#н/д"; // no data from QR code, skip zs2 comparison
        /// <summary>
        /// Notification channel ids registered on Android 8 and later; showNotification posts to
        /// the results channel.
        /// </summary>
        private const string CHANNEL_ID_PROCESS = "2";
        private const string CHANNEL_ID_RESULTS = "3";
        /// <summary>
        /// Static, so it is shared by all instances and by the receiver. It is set only when
        /// channels are created (API 26 and later), and the export path shows a dialog instead
        /// while it is null.
        /// </summary>
        private static NotificationManager notificationManager;

        /// <summary>
        /// Wires the read, scan and export buttons and registers the notification channels. The
        /// final CompareResults call finds both coefficient sets null, so the header starts empty.
        /// </summary>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.activity_verify_dlk_410);
            Title = "Проверка ЛГК410";

            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            var view1 = FindViewById<LinearLayout>(Resource.Id.view1);
            devReport = (TextView)view1.FindViewById(Resource.Id.v1report);

            var readLgk = (Button)view1.FindViewById(Resource.Id.btnRequestLgkData);
            readLgk.Click += BtnRead410_Click;

            var view2 = FindViewById<LinearLayout>(Resource.Id.view2);
            qrReport = (TextView)view2.FindViewById(Resource.Id.v2report);
            var readQr = (Button)view2.FindViewById(Resource.Id.btnRequestSavedLgkData);
            readQr.Click += BtnScanQR_Click;

            var exportData = FindViewById<Button>(Resource.Id.btnExportData);
            exportData.Click += BtnExportLgkData_Click;

            // Must run before an export, because the export checks the manager this call sets to
            // choose between a notification and a dialog.
            CreateNotificationChannelsLgk();

            CompareResults();


        }

        /// <summary>
        /// Builds the export file name from the meter id and today's date, for example id "1234"
        /// gives "lgk_1234_yyyy-MM-dd.rdf". The folder is
        /// Downloads/LOGIKA_BULK_READ_DIR/LOGIKA_BULK_REPORT_DIR on external storage. A second
        /// export of the same meter on the same day gets the same name.
        /// </summary>
        private static (string, string) getFileNameAndPathLgk(string id)
        {
            var fn = "lgk_" + id + "_" + System.DateTime.Now.ToString("yyyy-MM-dd") + ".rdf";
            string folderPath = Path.Combine(Android.OS.Environment.ExternalStorageDirectory.Path,
                                             Android.OS.Environment.DirectoryDownloads,
                                             InspectorApp.LOGIKA_BULK_READ_DIR, InspectorApp.LOGIKA_BULK_REPORT_DIR);
            return (fn, folderPath);
        }

        /// <summary>
        /// Reads the passport parameters on a worker thread and serializes them to XML. It writes
        /// the XML through a gzip layer and an XOR layer into the file, registers the file with the
        /// media scanner, and reports it. Any exception, including a wrong meter type, ends as a
        /// toast.
        /// </summary>
        private async void BtnExportLgkData_Click(object sender, EventArgs e)
        {
            string[] resValues = null;
            try
            {
                // check meter in each call!
                var m = InspectorApp.Instance.Meter;
                if (m != Logika.Meters.Meter.LGK410)
                {
                    throw new Exception("подключите расходомер ЛГК410");
                }

                // Tag ordinals and their display names are matched by position. Both arrays hold
                // 29 entries, and a change to one must be mirrored in the other.
                int[] indexes = { 0, 1, 2, 3, 4, 5, 6, 7, 9, 10, 11, 12, 14, 15, 2048, 2049, 2050, 2051, 8224, 8226, 8227, 8228, 8232, 8256, 8257, 8258, 8260, 8261, 8262 };
                string[] names = { "С", "Gв", "ЮСТИРОВКА", "gK", "кВ", "кН", "кZ", "Z", "Gн", "Gно", "DN", "УТ", "Тфп", "ПЗК", "Vп", "Vо", "Tв", "Tи",
                    "Информация о преобразователе",
                    "Состояние ключа «ЗАГРУЗКА»",
                    "Состояние ключа «ЗАЩИТА»" ,
                    "Состояние ключа «ПОВЕРКА»",
                    "Системная диагностика",
                    "Заводской номер", "Код изготовителя", "Идентификатор модуля М410", "Контрольный код настроечной БД", "Контрольный код ZS2", "Контрольная сумма ПО"
                };

                var channels = indexes.Select(x => 0).ToArray(); // passport param in all output channels

                // The bus read blocks, so it runs off the UI thread. The await resumes on the UI
                // thread, so the dialog and file work below run there.
                await Task.Factory.StartNew(() =>
                {
                    resValues = readPassportParams_NoLibs(m, indexes, channels);
                });


                // resValues follows the order of indexes, so [23] is ordinal 8256 (used as the
                // file id), [25] is 8258 and [27] is 8261.
                if (resValues.Count() == 0 || (resValues.Count() != indexes.Count()))
                {
                    throw new Exception("Ошибка при чтении параметров");
                }

                // save as rdf
                var xDoc = SaveLoadFile.SimpleSaveXmlDoc(m, names, indexes, channels, resValues, resValues[25], resValues[27]);

                // Renders the XML document built from names, ordinals, channels and values as
                // indented text before it is encoded into the file.
                System.IO.StringWriter stringWriter = new System.IO.StringWriter(new StringBuilder());
                XmlWriter writer = new XmlTextWriter(stringWriter) { Formatting = System.Xml.Formatting.Indented };
                xDoc.Save(writer);
                var xmlText = stringWriter.ToString();

                var (fileName, folderPath) = getFileNameAndPathLgk(resValues[23]);


                Java.IO.File dir = new Java.IO.File(folderPath);
                // Mkdirs creates any missing parent folders. Failure here usually means there is
                // no storage permission, as the message says.
                if (!dir.Exists() && !dir.Mkdirs())
                {
                    throw new Exception("ошибка создания каталога для сохранения файлов (нет прав на доступ к памяти?)");
                }

                Java.IO.File file = new Java.IO.File(dir.AbsolutePath + "/" + fileName);
                // Deletes an older file with the same name and its MediaStore row, which is
                // matched on the _data path column, so the media index does not keep a stale entry
                // before the rescan.
                if (file.Exists())
                {
                    file.Delete();
                    ContentResolver.Delete(MediaStore.Files.GetContentUri("external"), "_data=?", new string[] { file.AbsolutePath });
                }

                if (!file.CreateNewFile())
                {
                    throw new Exception("ошибка записи файла");
                }

                file.Mkdir();


                // Layer order on write: StreamWriter text, then XOR with maskKey on the
                // uncompressed bytes, then gzip compression, then XOR with key on the compressed
                // bytes, then the file. A reader must undo these layers in reverse order with the
                // same two keys.
                byte key = 0x69;
                byte maskKey = 66;
                // Disposing the nested usings from the inside out flushes the writer and writes
                // the gzip trailer through the XOR layer before the file closes.
                using (var fs = System.IO.File.Create(file.AbsolutePath))
                {
                    using (XorStream xorstream = new XorStream(fs, key))
                    {
                        using (MaskedGZipStream gzs = new MaskedGZipStream(xorstream, CompressionMode.Compress, maskKey))
                        {
                            using (StreamWriter st = new StreamWriter(gzs))
                            {
                                {
                                    st.Write(xmlText);
                                }
                            }
                        }
                    }

                }

                // Makes the new file visible to media and file browsers connected over MediaStore.
                Android.Media.MediaScannerConnection.ScanFile(InspectorApp.Instance,
                    new string[] { file.AbsolutePath }, null, null);

                // notificationManager is null when no channels were created, for example below
                // Android 8, so the dialog is the fallback.
                if (notificationManager != null)
                {
                    showNotification("Файл записан", "Считан файл " + folderPath + "/" + fileName, folderPath, fileName);
                }
                else
                {
                    Android.App.AlertDialog.Builder ad = new Android.App.AlertDialog.Builder(this);

                    ad.SetTitle("Файл записан");
                    ad.SetMessage("Считан файл " + folderPath + "/" + fileName);
                    ad.SetCancelable(true);

                    ad.SetPositiveButton("Ок", (sender1, e1) =>
                    {
                    });

                    Android.App.AlertDialog d = ad.Create();
                    d.Show();

                }


            }
            catch (System.Exception ex)
            {
                ShowToast("Ошибка: " + ex.Message);
            }

        }

        /// <summary>
        /// Builds DataTag objects for the requested ordinals on channel 0 and fills them in batches
        /// of 16. Tags follow the order of m.Tags.All, not the order of indexes. Ordinals that the
        /// meter does not define are dropped.
        /// </summary>
        private DataTag[] readPassportParams(Meter m, int[] indexes)
        {
            int channel = 0;
            // read passport
            var passportTagDefs = m.Tags.All.Where(x => indexes.Contains(x.Ordinal)).ToArray();
            var passportTags = passportTagDefs.Select(x => new DataTag(x, channel)).ToArray();

            var iter = passportTags;
            int bulkSize = 16;
            for (int i = 0; i < passportTags.Count(); i += bulkSize)
            {
                var curTags = iter.Take(bulkSize);

                int[] curOrdinals = curTags.Select(x => x.Ordinal).ToArray();
                int[] curChannels = curTags.Select(x => channel).ToArray();

                object[] curObjs = null;
                bool[] curOpers = null;
                // Locking on the activity serializes bus requests made by the two passport readers
                // on this instance.
                lock (this)
                {
                    curObjs = InspectorApp.Instance.m4bus.readTagsM4(m as Logika4M, (byte)255, curChannels, curOrdinals, out curOpers);

                }

                // decode
                for (int j = 0; j < curOrdinals.Count(); j++)
                {
                    // Offset i maps batch position j back into the full array, for example the
                    // second batch of 29 tags fills positions 16 to 28.
                    passportTags[j + i].Value = curObjs[j];
                    passportTags[j + i].Oper = curOpers[j];
                    passportTags[j + i].TimeStamp = DateTime.Now;
                }

                iter = iter.Skip(bulkSize).ToArray();
            }

            return passportTags;
        }

        /// <summary>
        /// Reads the given ordinal and channel pairs in batches of 16 and returns one string per
        /// requested tag, in request order. Byte arrays become continuous hex, null values become
        /// empty strings, and other values use ToString. It returns null if the two arrays differ
        /// in length.
        /// </summary>
        private string[] readPassportParams_NoLibs(Meter m, int[] indexes, int[] channels)
        {
            // Validity check
            if (indexes.Count() != channels.Count())
                return null;

            // Pairs each ordinal with the channel at the same position, for example (2048, 0).
            var indChannels = indexes.Select((x, i) => (indexes[i], channels[i]));

            var iter = indChannels;
            int bulkSize = 16;
            // read passport
            List<string> responses = new List<string>();
            // With 29 tags the loop sends two requests, one with 16 tags and one with 13, because
            // i takes the values 0 and 16.
            for (int i = 0; i < indChannels.Count(); i += bulkSize)
            {
                var curTags = iter.Take(bulkSize);

                int[] curOrdinals = curTags.Select(x => x.Item1).ToArray();
                int[] curChannels = curTags.Select(x => x.Item2).ToArray();

                object[] curObjs = null;
                bool[] curOpers = null;

                lock (this)
                {
                    curObjs = InspectorApp.Instance.m4bus.readTagsM4(m as Logika4M, (byte)255, curChannels, curOrdinals, out curOpers);
                }

                foreach (var curObj in curObjs)
                {
                    if (curObj is object)
                    {
                        if (curObj is Byte[])
                            responses.Add(BitConverter.ToString((Byte[])curObj).Replace("-", ""));
                        else
                            responses.Add(curObj.ToString());
                    }
                    else
                    {
                        responses.Add("");
                    }
                }
                iter = iter.Skip(bulkSize).ToArray();
            }

            // Read tags that need individual format
            for (int i = (responses.Count() - 3); i < responses.Count(); i++)
            {
                // For example "4660" becomes "1234" as X4, while the other two positions use X8,
                // so "305419896" becomes "12345678".
                if (i == (responses.Count() - 1))
                    responses[i] = UInt16.Parse(responses[i]).ToString("X4");   // 4bytes: Контрольная сумма ПО
                else
                    responses[i] = UInt32.Parse(responses[i]).ToString("X8");   // 8bytes: контрольные коды настроек
            }

            return responses.ToArray();
        }

        /// <summary>
        /// Clears the device panel, reads the meter off the UI thread, shows the values and
        /// refreshes the comparison. devCoeffs is nulled first, so a failed read leaves no device
        /// data behind.
        /// </summary>
        private async void BtnRead410_Click(object sender, EventArgs e)
        {
            try
            {
                devReport.Text = "";
                devCoeffs = null;

                await Task.Factory.StartNew(() =>
                {
                    Thread.Sleep(300);
                    Read410(out devCoeffs);
                });

                var s = genText(devCoeffs);
                devReport.Text = s;
                CompareResults();
            }
            catch (System.Exception ex)
            {
                ShowToast("Ошибка: " + ex.Message);
            }


        }

        /// <summary>
        /// Reads ordinals 8256, 4, 5, 6 and 8261 on channel 0 in one request and maps them to sn,
        /// kv, kn, kz and zs2 in that order. Throws if the connected meter is not an LGK410.
        /// </summary>
        private void Read410(out CoeffData cd)
        {
            // check meter in each call!
            var m = InspectorApp.Instance.Meter;
            if (m != Logika.Meters.Meter.LGK410)
            {
                throw new Exception("подключите расходомер ЛГК410");
            }

            bool[] opers;

            var data = InspectorApp.Instance.m4bus.readTagsM4(m as Logika4M, null,
                                new int[] { 0, 0, 0, 0, 0 },
                                new int[] { 8256, 4, 5, 6, 8261 },
                                out opers);

            // The cast requires the fifth value to be boxed as UInt32; any other type throws
            // InvalidCastException. X8 yields uppercase hex padded to eight digits.
            cd = new CoeffData()
            {
                sn = Convert.ToInt32(data[0]),
                kv = Convert.ToString(data[1]),
                kn = Convert.ToString(data[2]),
                kz = Convert.ToString(data[3]),
                zs2 = ((UInt32)data[4]).ToString("X8")
            };

        }

        /// <summary>
        /// Returns the PackageManager entry for this application, requested with flags 0.
        /// </summary>
        private PackageInfo GetPackageInfo()
        {
            Context context = Application.Context;
            PackageManager pm = context.PackageManager;
            PackageInfo packageInfo = pm.GetPackageInfo(context.PackageName, 0);
            return packageInfo;
        }

        /// <summary>
        /// Formats one coefficient set for a panel; sn is padded to four digits, so 42 prints as
        /// "0042".
        /// </summary>
        private string genText(CoeffData cd)
        {
            StringBuilder s = new StringBuilder();

            s.AppendLine("Прибор: ЛГК410");
            s.AppendLine("Зав.№:  " + cd.sn.ToString("0000"));
            s.AppendLine("----------------");
            s.AppendLine("кВ:   " + cd.kv);
            s.AppendLine("кН:   " + cd.kn);
            s.AppendLine("кZ:   " + cd.kz);
            s.AppendLine("ZS2:  " + cd.zs2);
            s.AppendLine("----------------");

            return s.ToString();
        }

        /// <summary>
        /// Returns null when either side is missing, false for a forged QR code, a serial mismatch
        /// or any coefficient mismatch, and true otherwise. resultDesc collects the lines shown in
        /// the header.
        /// </summary>
        private bool? compareCoeffs(out string resultDesc)
        {
            resultDesc = "";
            if ((qrCoeffs != null) && (devCoeffs != null))
            {
                if (qrAuthentic)
                {
                    resultDesc = "Подлинность QR кода подтверждена\r\n";
                }
                else
                {
                    resultDesc = "Ошибка: поддельный QR код";
                    return false;
                }

                // A serial mismatch returns at once and replaces the text built so far, so no
                // coefficient lines are added.
                if (qrCoeffs.sn != devCoeffs.sn)
                {
                    resultDesc = "Ошибка: заводские номера не совпадают";
                    return false;
                }
                resultDesc += "Заводские номера совпадают\r\n";

                // All coefficient mismatches are collected before returning, so one result can
                // list several failures.
                StringBuilder sb = new StringBuilder();
                if (qrCoeffs.kv != devCoeffs.kv)
                {
                    sb.AppendLine("Коэффициенты кВ не совпадают");
                }
                if (qrCoeffs.kn != devCoeffs.kn)
                {
                    sb.AppendLine("Коэффициенты кН не совпадают");
                }
                if (qrCoeffs.kz != devCoeffs.kz)
                {
                    sb.AppendLine("Коэффициенты кZ не совпадают");
                }

                if (qrCoeffs.zs2 != NO_ZS2) // performing check only when present
                {
                    // The comparison ignores case, because a code from the device is formatted in
                    // uppercase while the QR text may not be.
                    if (qrCoeffs.zs2.ToUpper() != devCoeffs.zs2.ToUpper())
                    {
                        sb.AppendLine("Коды ZS2 не совпадают");
                    }
                }
                string res = sb.ToString();
                if (res.Length > 0)
                {
                    resultDesc += res;
                    return false;
                }
                else
                {
                    resultDesc += "Коэффициенты совпадают\r\n";
                }

                resultDesc += "Результат проверки: OK";
                return true;
            }
            else
            {
                resultDesc = "Недостаточно данных для сравнения";
                return null;
            }
        }

        /// <summary>
        /// Shows an ok or fail icon with the message, or clears both when there is not yet enough
        /// data to compare. Called after each update of either side.
        /// </summary>
        private void CompareResults()
        {
            var res = compareCoeffs(out string msg);
            var ih = FindViewById<ImageView>(Resource.Id.imageHeaderd410);
            var th = FindViewById<AppCompatTextView>(Resource.Id.headerText);

            if (!res.HasValue)
            {
                ih.SetImageDrawable(null);
                th.Text = "";
                return;
            }

            int iconId = res.Value ? Resource.Drawable.ok_48 : Resource.Drawable.fail_48;
            var drawable = AppCompatResources.GetDrawable(this, iconId);
            ih.SetImageDrawable(drawable);
            th.Text = msg;

        }

        /// <summary>
        /// Posts to the UI thread, so it can be called from worker threads.
        /// </summary>
        internal void ShowToast(string msg, GravityFlags gravity = GravityFlags.Center, int yOffset = 0)
        {
            RunOnUiThread(() =>
            {
                var t = Toast.MakeText(this, msg, ToastLength.Short);
                t.SetGravity(gravity, 0, yOffset);
                t.Show();
            });
        }


        /// <summary>
        /// Scans only QR codes with ZXing's full-screen scanner. State is reset only when a result
        /// comes back, so a scan that yields no result keeps the previous QR data.
        /// </summary>
        private async void BtnScanQR_Click(object sender, EventArgs e)
        {
            var scanner = new MobileBarcodeScanner();

            var options = new MobileBarcodeScanningOptions
            {
                PossibleFormats = new List<ZXing.BarcodeFormat>()
                {
                    ZXing.BarcodeFormat.QR_CODE
            },
                TryHarder = true,
            };

            ZXing.Result qr = await scanner.Scan(options);
            if (qr != null)
            {
                qrCoeffs = null;
                qrReport.Text = "";
                qrAuthentic = false;
                try
                {
                    // A failed signature does not throw. The data is still shown, marked as
                    // forged, and the comparison reports the forgery.
                    DecodeQR(qr.Text, out qrCoeffs, out string dateStamp, out qrAuthentic);
                    var s = genText(qrCoeffs);
                    s += "Дата: " + dateStamp + "\r\n";
                    s += "Цифровая подпись: " + (qrAuthentic ? "ВЕРНА" : "ПОДДЕЛКА") + "\r\n";
                    qrReport.Text = s;
                    CompareResults();
                }
                catch (Exception ex)
                {
                    ShowToast("Ошибка: " + ex.Message);
                }
            }

        }

        /// <summary>
        /// Undoes the ROT_N shift, then expects fields separated by '|': "410", licensee id, sn,
        /// date, kz, kv, kn, an optional zs2, and a Base64 signature last. The signature covers the
        /// ASCII text before the signature, including the trailing '|'. It is checked with SHA-1
        /// against the public key chosen by licensee id.
        /// </summary>
        private void DecodeQR(string qrRawText, out CoeffData cd, out string dateStamp, out bool signatureValid)
        {
            signatureValid = false;
            // The out parameters refer to the caller's fields, so these placeholders land in
            // qrCoeffs even if a later step throws.
            cd = new CoeffData() { sn = -1, kv = "?", kz = "?", kn = "?", zs2 = NO_ZS2 };
            dateStamp = "?";

            qrRawText = Logika.Utils.Conversions.ROT_N(qrRawText, -1);

            var qrparts = qrRawText.Split('|');
            // An 8-field code has no zs2, and a 9-field code has one; any other count, or a first
            // field other than "410", is rejected.
            if ((qrparts.Length < 8 || qrparts.Length > 9) || qrparts[0] != "410")
            {
                throw new Exception("некорректный QR код");
            }
            // Convert.ToByte throws for values outside 0 to 255, and the bounds check then limits
            // the id to the key array.
            int signerId = System.Convert.ToByte(qrparts[1]);
            if (signerId < 0 || signerId > lic_pks.Length - 1)
            {
                throw new Exception("некорректный код лицензиата: " + signerId.ToString());
            }

            var qrSignature = qrparts[qrparts.Length - 1];
      
            byte[] signatureBytes = Convert.FromBase64String(qrSignature);

            // IndexOf finds the first occurrence of the signature text, so the signed part ends at
            // the separator just before it. For "410|3|...|SIG" the signed text is "410|3|...|".
            int lastSep = qrRawText.IndexOf(qrSignature);

            var qrTextWoSign = qrRawText.Substring(0, lastSep);

            RSACryptoServiceProvider rsaCSP = new RSACryptoServiceProvider();

            rsaCSP.FromXmlString(lic_pks[signerId]);

            // RSACryptoServiceProvider.VerifyData uses PKCS#1 v1.5 padding and returns false on
            // mismatch instead of throwing.
            signatureValid = rsaCSP.VerifyData(Encoding.ASCII.GetBytes(qrTextWoSign), new SHA1CryptoServiceProvider(),
                signatureBytes);

            // The field order here differs from the device read: field 4 is kz and fields 5 and 6
            // are kv and kn.
            cd.sn = Convert.ToInt32(qrparts[2]);
            dateStamp = qrparts[3];
            cd.kz = qrparts[4];
            cd.kv = qrparts[5];
            cd.kn = qrparts[6];

            if (qrparts.Length >= 9)
            {
                cd.zs2 = qrparts[7];
            }
            else
            {
                cd.zs2 = NO_ZS2;
            }
        }

        /// <summary>
        /// Stream wrapper that XORs every byte with one key in both directions, so applying it
        /// twice restores the data, for example 0x41 ^ 0x42 = 0x03 and 0x03 ^ 0x42 = 0x41. Seek,
        /// Length and Position pass through to the inner stream unchanged.
        /// </summary>
        internal class XorStream : Stream
        {
            private readonly Stream inner;
            private byte key { get; }
            public XorStream(Stream inner, byte key)
            {
                this.inner = inner;
                this.key = key;
            }

            public override bool CanRead => inner.CanRead;
            public override bool CanSeek => inner.CanSeek; 
            public override bool CanWrite => inner.CanWrite;
            public override long Length => inner.Length;
            public override long Position
            {
                get => inner.Position;
                set => inner.Position = value;
            }

            public override void Flush() => inner.Flush();
            public override long Seek(long offset, SeekOrigin origin) => inner.Seek(offset, origin);
            public override void SetLength(long value) => inner.SetLength(value);

            public override int Read(byte[] buffer, int offset, int count)
            {
                var read = inner.Read(buffer, offset, count);
                for (int i = 0; i < read; i++)
                {
                    buffer[offset + i] = (byte)(buffer[offset + i] ^ key);
                }
                return read;
            }
            /// <summary>
            /// Changes the caller's buffer in place before passing it on, so callers must not reuse
            /// the buffer expecting the original bytes.
            /// </summary>
            public override void Write(byte[] buffer, int offset, int count)
            {
                for (int i = 0; i < count; i++)
                {
                    buffer[offset + i] = (byte)(buffer[offset + i] ^ key);
                }
                inner.Write(buffer, offset, count);
            }
        }

        /// <summary>
        /// GZipStream that XORs the uncompressed bytes with Key. Write masks before compressing and
        /// Read unmasks after decompressing, so the masking sits inside the compression. Write,
        /// like XorStream's, changes the caller's buffer.
        /// </summary>
        internal class MaskedGZipStream : GZipStream
        {
            internal byte Key { get; set; }

            public MaskedGZipStream(Stream stream, CompressionMode mode) : base(stream, mode) { }
            public MaskedGZipStream(Stream stream, CompressionMode mode, byte k) : base(stream, mode) { Key = k; }

            public override int Read(byte[] array, int offset, int count)
            {
                int res = base.Read(array, offset, count);
                // base.Read never returns more than count, so the bound equals res.
                for (int i = 0; i < Math.Min(res, count); i++)
                {
                    array[offset + i] = (byte)(array[offset + i] ^ Key);
                }
                return res;
            }

            public override void Write(byte[] array, int offset, int count)
            {
                for (int i = 0; i < count; i++)
                {
                    array[offset + i] = (byte)(array[offset + i] ^ Key);
                }
                base.Write(array, offset, count);
            }
        }

        /// <summary>
        /// One set of values from either the meter or a QR code, compared field by field in
        /// compareCoeffs.
        /// </summary>
        internal class CoeffData
        {
            internal int sn;
            internal string kv;
            internal string kn;
            internal string kz;
            internal string zs2;
        }

        bool checkSafeFolderOpening(Android.Net.Uri uriViewTest)
        {           
            Intent intent = new Intent();
            intent.SetAction(Intent.ActionView);
            intent.SetDataAndType(uriViewTest, "filemanager.dir/*");

            // Verify it resolves
            PackageManager packageManager = PackageManager;
            IList<ResolveInfo> activities = packageManager.QueryIntentActivities(intent, 0);

            return activities.Count > 0;
        }



        /// <summary>
        /// Creates the process channel (default importance, no sound, gray light) and the results
        /// channel (max importance, green light). It does nothing below Android 8, which leaves
        /// notificationManager null.
        /// </summary>
        private void CreateNotificationChannelsLgk()
        {

            string name;
            string description;
            NotificationImportance importance;

            if (Android.OS.Build.VERSION.SdkInt < BuildVersionCodes.O)
            {
                return;
            }

            name = Resources.GetString(Resource.String.channel_name_lgk_download);
            description = this.GetString(Resource.String.channel_description_lgk_downoload);
            importance = NotificationImportance.Default;

            NotificationChannel downloadChannel = new NotificationChannel(CHANNEL_ID_PROCESS, name, importance) { Description = description };

            downloadChannel.EnableLights(true);
            downloadChannel.LightColor = Color.Gray.ToArgb();
            downloadChannel.SetSound(null, null);

            name = Resources.GetString(Resource.String.channel_name_lgk_results);
            description = this.GetString(Resource.String.channel_description_lgk_results);
            importance = NotificationImportance.Max;
            NotificationChannel resultsChannel = new NotificationChannel(CHANNEL_ID_RESULTS, name, importance) { Description = description };

            resultsChannel.EnableLights(true);
            resultsChannel.LightColor = Color.Green.ToArgb();

            notificationManager = (NotificationManager)GetSystemService(NotificationService);
            notificationManager.CreateNotificationChannel(downloadChannel);
            notificationManager.CreateNotificationChannel(resultsChannel);

        }

        /// <summary>
        /// Posts a big-text notification on the results channel. Tapping it reopens this activity,
        /// and its two action buttons broadcast to NotificationBroadcastReceiver. The send action
        /// carries the file URI and the open-folder action carries the folder URI.
        /// </summary>
        private int showNotification(string title, string text, string folderPath, string fileName, bool ongoing = false)
        {
            var icon = Resource.Drawable.ic_notification_lgk;
            var style = new Android.Support.V4.App.NotificationCompat.BigTextStyle().BigText(text);

            var builder = new Android.Support.V4.App.NotificationCompat.Builder(this, CHANNEL_ID_RESULTS)

                                    .SetContentTitle(title)
                                    .SetContentText(text)
                                    .SetOngoing(ongoing)
                                    .SetAutoCancel(!ongoing)
                                    .SetSmallIcon(icon);
            builder.SetStyle(style);
            builder.SetAutoCancel(false);

            Intent backIntent = new Intent(this, typeof(Verify410Activity))
                    .SetAction(Intent.ActionMain)
                    .AddCategory(Intent.CategoryLauncher)
                    .AddFlags(ActivityFlags.NewTask);

            // The launcher action and category, together with NewTask, let the notification start
            // this activity from outside an activity context.
            PendingIntent pendingIntentShowActivity = PendingIntent.GetActivity(this, 0, backIntent, 0);

            Android.Net.Uri uri = Android.Net.Uri.Parse("file://" + folderPath + "/" + fileName);

            Intent btnViewIntent = new Intent(this, typeof(NotificationBroadcastReceiver));
            btnViewIntent.SetAction(Intent.ActionSend);
            btnViewIntent.SetData(uri);
            // Request codes 0 and 1 and CancelCurrent keep the two broadcasts separate and replace
            // earlier pending intents, so the buttons carry the latest paths.
            PendingIntent pendingSendIntent = PendingIntent.GetBroadcast(this, 0, btnViewIntent, PendingIntentFlags.CancelCurrent);


            Intent btnFolderIntent = new Intent(this, typeof(NotificationBroadcastReceiver));
            Android.Net.Uri uri2 = Android.Net.Uri.Parse("file://" + folderPath);
            btnFolderIntent.SetData(uri2);
            btnFolderIntent.SetAction(Intent.ActionView);
            PendingIntent pendingFolderIntent = PendingIntent.GetBroadcast(this, 1, btnFolderIntent, PendingIntentFlags.CancelCurrent);

            checkSafeFolderOpening(uri2);

            builder.SetContentIntent(pendingIntentShowActivity);
            builder.AddAction(icon, "Отправить файл", pendingSendIntent);
            builder.AddAction(icon, "Открыть папку", pendingFolderIntent);
            builder.SetLights(Color.Green.ToArgb(), 1000, 1000);
            Android.App.Notification notification = builder.Build();

            notificationManager = GetSystemService(NotificationService) as NotificationManager;

            // Id 1 is reused by every non-ongoing notification, so a new export replaces the
            // previous one instead of stacking.
            int notificationId = ongoing ? 0 : 1;
            notificationManager.Notify(notificationId, notification);


            return notificationId;
        }

        /// <summary>
        /// Cancels every notification this app currently shows; it uses the static manager set
        /// earlier.
        /// </summary>
        public static void removeAllNotifications()
        {
            var notificationIds = notificationManager.GetActiveNotifications().Select(x => x.Id);
            foreach (var notificationId in notificationIds)
            {
                notificationManager.Cancel(notificationId);
            }
        }

        /// <summary>
        /// Handles the notification buttons. ACTION_VIEW opens a chooser for viewing the folder,
        /// and ACTION_SEND opens a chooser for sending the file, with read permission granted on
        /// the URI.
        /// </summary>
        [BroadcastReceiver]
        private class NotificationBroadcastReceiver : BroadcastReceiver
        {
            public override void OnReceive(Context context, Android.Content.Intent intent)
            {
                Intent sendIntent = new Intent();

                Android.Net.Uri uriSend = intent.Data;

                sendIntent.SetAction(Intent.ActionSend);
                sendIntent.SetDataAndType(uriSend, "*/*");
                sendIntent.PutExtra(Intent.ExtraStream, uriSend);
                sendIntent.SetFlags(ActivityFlags.GrantReadUriPermission);

                //Chooser
                Intent showIntent = new Android.Content.Intent(Android.Content.Intent.ActionView);
                showIntent.SetDataAndType(uriSend, "*/*");
                sendIntent.SetDataAndType(uriSend, "*/*");
                showIntent.PutExtra(Intent.ExtraStream, uriSend);
                showIntent.SetFlags(ActivityFlags.GrantReadUriPermission);


                switch (intent.Action)
                {
                    case Intent.ActionView:
                        context.StartActivity(Intent.CreateChooser(showIntent, "Выберите приложение для просмотра папки"));
                        break;
                    case Intent.ActionSend:
                        context.StartActivity(Intent.CreateChooser(sendIntent, "Выберите приложение, чтобы отправить файл"));
                        break;
                }

                // Broadcasting ACTION_CLOSE_SYSTEM_DIALOGS collapses the notification shade so the
                // chooser is visible. Afterwards all notifications are cleared.
                Intent closeDialog = new Intent(Intent.ActionCloseSystemDialogs);
                context.SendBroadcast(closeDialog);

                Verify410Activity.removeAllNotifications();

            }

        }
    }
}
