using System;
using SetConnection.TalvaVel.BtAdapter;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SetConnection.Tests
{
    public class MacTests
    {
        [Fact]
        public void ParsesYearAndBigEndianSequence()
        {
            Mac mac = new Mac("00D0175A012C");
            Assert.Equal(0x5A, mac.Year);
            Assert.Equal(300u, mac.Sequence);
            Assert.Equal("00D0175A012C", mac.toString());
        }

        [Theory]
        [InlineData("00D0175A01")]
        [InlineData("00D0175A012C00")]
        [InlineData("00D0185A012C")]
        public void RejectsWrongLengthOrPrefix(string macStr)
        {
            Assert.Throws<InvalidMac>(() => new Mac(macStr));
        }

        [Fact]
        public void ConvertsBetweenMacAndSerialNumber()
        {
            SnMacConverter converter3656 = new SnMacConverter("BN", Cradle3656.MAC_YEAR_TABLE);
            SnMacConverter converter3610 = new SnMacConverter("BS", Cradle3610.MAC_YEAR_TABLE);
            Assert.Equal("BN3000042", converter3656.toSn(new Mac("00D0175D002A")));
            Assert.Equal("BS2065535", converter3610.toSn(new Mac("00D017A3FFFF")));
            Assert.Equal("00D017A3FFFF", converter3610.toMac("BS2065535").toString());
            Assert.Null(converter3656.toSn(new Mac("00D017A3FFFF")));
            Assert.Null(converter3656.toMac("BS2065535"));
        }
    }
}
