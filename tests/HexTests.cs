/*
 * Unit tests for Comport's hex and byte helpers, its error-code messages and its culture-dependent
 * date formats, plus TransCtr.Translate. None of them opens a port: the Comport is only
 * constructed. Each culture test saves the thread culture and restores it in finally, so a failed
 * assert cannot leave a changed culture for later tests.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using communication;
using CommonClass;
using Xunit;

namespace Tests
{
    public class HexTests
    {
        private Comport port = new Comport();

        [Fact]
        public void GetHexStringGivesUpperCasePairs()
        {
            // Each byte becomes two upper-case hex digits with no separator, and a List<byte> is
            // accepted as well as an array.
            Assert.Equal("000AFF3A", port.GetHexString(new byte[] { 0x00, 0x0A, 0xFF, 0x3A }));
            Assert.Equal("0D0A", port.GetHexString(new List<byte> { 0x0D, 0x0A }));
        }

        [Fact]
        public void GetIntegerBytesIsLowByteFirstAndPadded()
        {
            // 0x1234 in three bytes gives low byte 0x34, then 0x12, then 0x00 padding. 0x100 does
            // not fit in one byte, so the result is null.
            Assert.Equal(new byte[] { 0x34, 0x12, 0x00 }, port.GetIntegerBytes(0x1234, 3));
            Assert.Equal(new byte[] { 0x00 }, port.GetIntegerBytes(0, 1));
            Assert.Null(port.GetIntegerBytes(0x100, 1));
        }

        [Fact]
        public void GetHexStringBytesAcceptsSpacesAndLowerCase()
        {
            // Spaces and lower case are accepted. A pair with a non-hex digit such as "0G" gives
            // an empty array, not null.
            Assert.Equal(new byte[] { 0x3A, 0x0A, 0xFF }, Comport.GetHexStringBytes(" 3a 0A ff "));
            Assert.Empty(Comport.GetHexStringBytes("0G"));
        }

        [Fact]
        public void MessageErMapsEachCode()
        {
            string[] codes = { "Er1", "Er2", "Er3", "Er4", "Er5", "Er6", "Er7", "Er8" };
            string[] texts = { "Failed!", "No response!", "Password error!", "ID code error!", "Checkout error!", "Over time!", "not enough right,failed!", "Communication failed!" };
            for (int i = 0; i < codes.Length; i++)
            {
                // Each code is wrapped in spaces, so MessageEr must find it inside surrounding
                // text.
                Assert.Equal(texts[i], port.MessageEr(" " + codes[i] + " "));
            }
        }

        [Theory]
        [InlineData("en-US", "MM-dd", "MM-dd-yyyy", "MM-dd-yy HH:mm:ss")]
        [InlineData("zh-CN", "MM-dd", "yyyy-MM-dd", "yy-MM-dd HH:mm:ss")]
        public void GetDateFormatFollowsCultureOrder(string culture, string type0, string type1, string type3)
        {
            CultureInfo before = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo(culture);
            try
            {
                // Types 0 to 3 follow the culture's date order: en-US puts the month first and
                // zh-CN puts the year first. Type 2 is type 1 plus the time, and any other number
                // gives "".
                Assert.Equal(type0, port.GetDateFormat(0));
                Assert.Equal(type1, port.GetDateFormat(1));
                Assert.Equal(type1 + " HH:mm:ss", port.GetDateFormat(2));
                Assert.Equal(type3, port.GetDateFormat(3));
                Assert.Equal("", port.GetDateFormat(4));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = before;
            }
        }

        [Fact]
        public void TranslateReadsTheCultureFile()
        {
            string text = "Please check if COM port occupied by other application!";
            CultureInfo before = Thread.CurrentThread.CurrentUICulture;
            try
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("zh-CN");
                // The translation comes from lang/zh-CN.txt beside the test assembly. "Over time!"
                // has no entry there and comes back unchanged, as does any text under fr-FR.
                Assert.Equal("请检查串口是否被其他应用程序占用！", TransCtr.Translate(text));
                Assert.Equal("Over time!", TransCtr.Translate("Over time!"));
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("fr-FR");
                Assert.Equal(text, TransCtr.Translate(text));
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = before;
            }
        }
    }
}
