/*
 * Starts the built program under mono in an almost empty game folder. It checks that the served
 * files are downloaded and completion is logged, and that a second copy started in the same folder
 * exits while the first keeps running.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Caltenor.Tests
{
    public class ProgramTest
    {
        static Process Ac(string klasor, string pack)
        {
            return Process.Start(new ProcessStartInfo("mono", "Caltenor.exe --pack " + pack) { WorkingDirectory = klasor, UseShellExecute = false });
        }

        [Fact]
        public void BosKlasordeAcilipGunceller_IkinciKopyaHemenCikar()
        {
            using (var o = new Ortam())
            {
                o.Sun("pack/v1/pack/harita.txt", "harita");
                o.Sun("pack/v1/surum.txt", "1");
                // Only the executable, its config and the .so file are copied; all other files
                // must come from the server.
                foreach (string f in new[] { "Caltenor.exe", "Caltenor.exe.config", "Caltenor_kernel32.so" })
                    File.Copy(Path.Combine(Ortam.Cikti, f), Path.Combine(o.Kok, f));
                string gunluk = Path.Combine(o.Kok, "Caltenor_guncelleme.log");
                using (var ilk = Ac(o.Kok, o.Pack))
                {
                    // The first instance does not exit on its own, so it is killed however the
                    // assertions end.
                    try
                    {
                        // Completion is recognised by the log containing "hazir, 2 dosya",
                        // matching the two served files.
                        Ortam.Bekle(() => File.Exists(gunluk) && File.ReadAllText(gunluk).Contains("hazir, 2 dosya"));
                        Assert.Equal("harita", File.ReadAllText(Path.Combine(o.Kok, "pack/harita.txt")));
                        Assert.Equal("1", File.ReadAllText(Path.Combine(o.Kok, "surum.txt")));
                        // A second instance in the same folder must quit within 15 seconds without
                        // stopping the first.
                        using (var ikinci = Ac(o.Kok, o.Pack))
                            Assert.True(ikinci.WaitForExit(15000));
                        Assert.False(ilk.HasExited);
                    }
                    finally { ilk.Kill(); }
                }
            }
        }
    }
}
