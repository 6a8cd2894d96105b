using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using communication;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    //经串口对 DMX512 设备替身（stubs/dmx512，由 tests/run.sh 启动）测试
    public class SerialTests : IDisposable
    {
        private Comport port = new Comport();
        private string log = Environment.GetEnvironmentVariable("DMX512_LOG");
        private long logStart;
        private string Errflag = "";

        public SerialTests()
        {
            // The log length at the start marks where this test's device output begins.
            logStart = new FileInfo(log).Length;
            port.Setcom(Environment.GetEnvironmentVariable("DMX512_PORT"), 1, 8, 1);
            port.Open_port();
        }

        public void Dispose()
        {
            port.Close_port();
        }

        //替身自本测试开始后打印的行
        private List<string> DeviceLines(string last)
        {
            // This polls every 50 ms until the line in last appears or about two seconds have
            // passed, then returns whatever lines exist. On a timeout the caller's assert fails
            // and shows those lines.
            for (int wait = 0; ; wait += 50)
            {
                using (StreamReader reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    reader.BaseStream.Seek(logStart, SeekOrigin.Begin);
                    // The log is opened with FileShare.ReadWrite because the device keeps writing
                    // to it. Empty lines are dropped.
                    List<string> lines = reader.ReadToEnd().Split('\n').Where(l => l != "").ToList();
                    if (lines.Contains(last) || wait > 2000)
                    {
                        return lines;
                    }
                }
                Thread.Sleep(50);
            }
        }

        [Fact]
        public void OpenAndClose()
        {
            Assert.True(port.PortStateIsOpen());
            port.Close_port();
            Assert.False(port.PortStateIsOpen());
        }

        [Fact]
        public void TwoStopBitsAreSet()
        {
            port.Close_port();
            port.Setcom(Environment.GetEnvironmentVariable("DMX512_PORT"), 1, 8, 2);
            port.Open_port();
            // stty -a prints "cstopb" for two stop bits and "-cstopb" for one. The leading space
            // tells them apart.
            Assert.Contains(" cstopb", Processes.Run("stty", "-F " + Environment.GetEnvironmentVariable("DMX512_PORT") + " -a", "/"));
        }

        [Fact]
        public void EepromWriteThenRead()
        {
            // The data holds 0x0D, 0x3A and 0x00, the bytes that also mark frames, to show they
            // pass through as data. The return value equals the first data byte here.
            Assert.Equal(0xA1, port.WriteDMX512EEPROM(0x40, new byte[] { 0xA1, 0x0D, 0x3A, 0x00 }, ref Errflag));
            Assert.Equal("Ok", Errflag);
            Assert.Equal(new byte[] { 0xA1, 0x0D, 0x3A, 0x00 }, port.ReadDMX512(0x99, 0x40, 4, ref Errflag));
            Assert.Equal("Ok", Errflag);
        }

        [Fact]
        public void ReadPastTheEndIsAnError()
        {
            // 0xFE plus four bytes runs past the device's 256-byte memory. The device answers with
            // an error frame, so the result is null and Errflag is "ERR".
            Assert.Null(port.ReadDMX512(0x99, 0xFE, 4, ref Errflag));
            Assert.Equal("ERR", Errflag);
        }

        [Fact]
        public void WriteAddrAndWriteAreAcknowledged()
        {
            // Each expected array is the reply's command byte (the request code plus one) followed
            // by the request's echoed bytes.
            Assert.Equal(new byte[] { 0x96, 0x01, 0x02, 0x00 }, port.WriteDMX512Addr(0x95, 0x01, 0x02, ref Errflag));
            Assert.Equal("Ok", Errflag);
            Assert.Equal(new byte[] { 0x94, 0x05, 0x02, 0x07, 0x08 }, port.WriteDMX512(0x93, 0x05, new byte[] { 0x07, 0x08 }, ref Errflag));
            Assert.Equal("Ok", Errflag);
        }

        [Fact]
        public void DimmingSetsTheChannelLevel()
        {
            int frames = 0;
            port.FrameCountAdd += delegate { frames++; };
            port.SendDMX512Dimming(6, 0x80); //addr 从0数起：通道7
            Assert.Contains("DMX512 channel 7 = 128", DeviceLines("DMX512 channel 7 = 128"));
            // A single SendDMX512Dimming call raises FrameCountAdd twice.
            Assert.Equal(2, frames);
        }

        [Fact]
        public void FixedFramesAreSentAsIs()
        {
            port.ReadDriverFrame();
            port.EndFarme();
            port.ResetFrame();
            port.EndCommandFarme();
            port.EndLineFarme();
            port.ErrEndLineFarme();
            port.EndOffLineFarme();
            string[] expected =
            {
                "RX 00", "RX 3A 99 0C 01 04 AA 0D 0A", "RX 3A 21 00 01 02 24 0D 0A", "RX 3A 39 00 01 00 3A 0D 0A",
                "RX 3A F0 00 01 02 F3 0D 0A", "RX 3A F0 00 01 01 F2 0D 0A", "RX 3A F0 00 01 03 F4 0D 0A", "RX 3A F0 00 01 00 F1 0D 0A"
            };
            // Only the RX lines are compared, in the order sent: seven calls put eight frames on
            // the wire. Each checksum is the low byte of the sum of the bytes after 3A, for
            // example 99+0C+01+04 = AA.
            Assert.Equal(expected, DeviceLines(expected[expected.Length - 1]).Where(l => l.StartsWith("RX")).ToArray());
        }

        [Fact]
        public void DriverWriteThenRead()
        {
            Assert.Equal(0x0A, port.WritetoDriver("97", 0x30, "0A1B2C3D4E5F60718293", ref Errflag));
            // On success the driver calls leave Errflag empty, whereas the EEPROM calls set it to
            // "Ok".
            Assert.Equal("", Errflag);
            Assert.Equal("0a1b2c3d4e5f60718293", port.ReadfromDriver("99", 0x30, "0A", ref Errflag));
            Assert.Equal("", Errflag);
        }

        [Fact]
        public void DriverReadWithoutAnswerIsOverTime()
        {
            Comport silent = new Comport();
            silent.Setcom(Environment.GetEnvironmentVariable("DMX512_SILENT_PORT"), 1, 8, 1);
            // Open_port is never called on this port. When no reply comes, the result is "" and
            // Errflag is "Over time!".
            Assert.Equal("", silent.ReadfromDriver("99", 0x30, "0A", ref Errflag));
            Assert.Equal("Over time!", Errflag);
            silent.Close_port();
        }
    }
}
