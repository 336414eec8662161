using Xunit;

namespace Caltenor.Tests
{
    public class AyarTest
    {
        [Fact]
        public void GomuluAyarOkunur()
        {
            // Yukle runs first because Ortam overwrites the static Ayar.Pack with a test address.
            Ayar.Yukle();
            Assert.Equal("Caltenor", Ayar.Ad);
            Assert.Equal("http://127.0.0.1:8765/pack/", Ayar.Pack);
            Assert.Equal("http://127.0.0.1:8765/", Ayar.Site);
            Assert.Equal("http://127.0.0.1:8765/discord", Ayar.Discord);
            Assert.Contains("oyun.cfg", Ayar.Koru);
        }
    }
}
