/*
 * Drives the app through a simulated phone session to connect over FTDI, PL2303 and CDC USB
 * devices and to report a missing or unplugged device. It also calls the FTDI port's baud divisor,
 * status stripping and read timeout directly. Each AppSession gets a meter profile and a cable
 * kind, and after the run the test reads the connection and meter from the app's single instance.
 */
using System.Diagnostics;
using Inspector.Comms.UsbSerial;
using Xunit;

namespace Inspector.Tests.App
{
    /// <summary>USB serial cables and Logika CDC devices.</summary>
    public class UsbTests
    {
        [Theory]
        [InlineData("ftdi")]
        [InlineData("pl2303")]
        public void CableConnectsToTheMeterFoundByAutodetection(string cable)
        {
            using (var app = new AppSession("spt943rev3", cable))
            {
                // The app must find the meter itself. After the fast-connect tap and a 1.5 s wait,
                // the channelled tags screen is open, and the connection's type shows which USB
                // driver was picked.
                string screen = app.Run("menu Подключиться", "tap buttonFast", "wait 1500");
                Assert.Contains("== СПТ943", screen);
                Assert.Contains("[ChanneledTagsFragment]", screen);
                Assert.Equal("UsbComConnection", InspectorApp.Instance.connection.GetType().Name);
            }
        }

        [Fact]
        public void CdcDeviceIsChosenByItsProductString()
        {
            using (var app = new AppSession("spt961", "cdc"))
            {
                string screen = app.Run("menu Подключиться", "tap buttonFast", "wait 1500");
                Assert.Contains("[ChanneledTagsFragment]", screen);
                Assert.Equal("CdcConnection", InspectorApp.Instance.connection.GetType().Name);
                Assert.Equal("TSPT961", InspectorApp.Instance.Meter.GetType().Name);
            }
        }

        [Fact]
        public void MissingDeviceAndUnpluggedCableAreReported()
        {
            using (var app = new AppSession("spt941", "ftdi"))
            {
                // Unplugging before the connect tap must show the no-supported-devices message.
                // After plugging back in, a connection is made, and a later unplug must both raise
                // a toast and clear the connection.
                Assert.Contains("Поддерживаемые USB устройства не обнаружены", app.Run("menu Подключиться", "unplug", "tap buttonFast", "wait 500"));
                app.Run("plug");
                app.Run("menu Подключиться", "tap buttonFast", "wait 1500");
                app.Run("unplug", "wait 500");
                Assert.Contains(app.Phone.Toasts, t => t.Contains("USB устройство отключено"));
                Assert.Null(InspectorApp.Instance.connection);
            }
        }

        [Theory]
        [InlineData(2400, 0x04E2)]
        [InlineData(9600, 0x4138)]
        [InlineData(115200, 0x001A)]
        [InlineData(3000000, 0)]
        [InlineData(2000000, 1)]
        public void FtdiBaudRateDivisor(int baud, int divisor)
        {
            // Pairs of baud rate and expected divisor; at the top end 3000000 gives 0 and 2000000
            // gives 1.
            Assert.Equal(divisor, FTDISerialPort.GetBaudDivisor(baud));
        }

        [Fact]
        public void FtdiStatusBytesAreDroppedFromEachPacket()
        {
            // The 130 bytes form two full 64-byte packets and a 2-byte tail, each starting with
            // the status bytes 0x01 0x60. Dropping 2 bytes per packet leaves 62 + 62 + 0 = 124, so
            // data[0] is raw[2], data[61] is raw[63], data[62] is raw[66] and data[123] is
            // raw[127].
            byte[] raw = new byte[64 + 64 + 2];
            for (int i = 0; i < raw.Length; i++) raw[i] = (byte)i;
            raw[0] = raw[64] = raw[128] = 0x01;
            raw[1] = raw[65] = raw[129] = 0x60;
            byte[] data = new byte[raw.Length];
            Assert.Equal(124, FTDISerialPort.StripStatus(raw, raw.Length, data));
            Assert.Equal(2, data[0]);
            Assert.Equal(63, data[61]);
            Assert.Equal(66, data[62]);
            Assert.Equal(127, data[123]);
        }

        [Fact]
        public void FtdiReadWithNoReplyTimesOut()
        {
            using (var app = new AppSession("spt941", "ftdi"))
            {
                var port = new FTDISerialPort(InspectorApp.Instance.UsbManager, UsbId.VENDOR_FTDI, UsbId.FTDI_FT232R, 0, 0);
                port.Open();
                var watch = Stopwatch.StartNew();
                // Nothing is sent, so a 300 ms read returns 0 bytes; the elapsed time is checked
                // against 250 ms, a little below the timeout.
                Assert.Equal(0, port.Read(new byte[64], 300));
                Assert.True(watch.ElapsedMilliseconds >= 250);
                port.Close();
            }
        }
    }
}
