/*
 * Pins Crc32.Metin to known CRC-32 values and fixes where Bicim.Boyut and Bicim.Sure switch units.
 */
using Xunit;

namespace Caltenor.Tests
{
    public class KuralTest
    {
        /// <summary>
        /// The empty string gives 0, and "123456789" gives CBF43926, the standard CRC-32 check
        /// value, so a wrong seed, polynomial or final inversion fails here.
        /// </summary>
        [Theory]
        [InlineData("", 0x00000000u)]
        [InlineData("a", 0xE8B7BE43u)]
        [InlineData("12345678", 0x9AE0DAAFu)]
        [InlineData("123456789", 0xCBF43926u)]
        [InlineData("The quick brown fox jumps over the lazy dog", 0x414FA339u)]
        public void Crc32BilinenDegerler(string metin, uint crc)
        {
            Assert.Equal(crc, Crc32.Metin(metin));
        }

        [Fact]
        public void BicimSinirlari()
        {
            // KB values are rounded and show no decimal, so 1023 bytes reads as 1 KB; from 1 MB
            // one decimal with a comma appears, and from 1 GB two.
            Assert.Equal("1 KB", Bicim.Boyut(1023));
            Assert.Equal("1024 KB", Bicim.Boyut(1024.0 * 1024 - 1));
            Assert.Equal("1,0 MB", Bicim.Boyut(1024.0 * 1024));
            Assert.Equal("1,00 GB", Bicim.Boyut(1024.0 * 1024 * 1024));
            // 59.9 s shows as 59 sn, yet 0 s shows as 1 sn.
            Assert.Equal("1 sn", Bicim.Sure(0));
            Assert.Equal("59 sn", Bicim.Sure(59.9));
            Assert.Equal("1 dk 0 sn", Bicim.Sure(60));
            Assert.Equal("59 dk 59 sn", Bicim.Sure(3599));
            Assert.Equal("1 sa 0 dk", Bicim.Sure(3600));
        }
    }
}
