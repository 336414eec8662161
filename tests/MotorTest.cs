/*
 * Runs the update engine against the local HTTP server and checks the result both on disk and in
 * the engine's counters. The cases are a normal update, a full CRC repair, the updater replacing
 * itself, a rejected updater download, an unreachable server, and malformed lists and configs.
 * Each case builds an Ortam, places served and local files with chosen write times, runs Calistir
 * and inspects the Motor it returns.
 */
using System;
using System.IO;
using Xunit;

namespace Caltenor.Tests
{
    public class MotorTest
    {
        /// <summary>
        /// Writes a file into the game folder with a chosen UTC write time. It creates no
        /// directories.
        /// </summary>
        static string Yerel(Ortam o, string yol, string icerik, DateTime tarih)
        {
            string f = Path.Combine(o.Kok, yol);
            File.WriteAllText(f, icerik);
            File.SetLastWriteTimeUtc(f, tarih);
            return f;
        }

        [Fact]
        public void GuncellemeEksikVeDegisenleriIndirir()
        {
            using (var o = new Ortam())
            {
                o.Sun("pack/v1/yeni.txt", "yepyeni");
                o.Sun("pack/v1/pack/alt.txt", "sunucudaki hali");
                o.Sun("pack/v1/Kılavuz_şğİ.txt", "türkçe");
                o.Sun("pack/v1/ayni.txt", "sunucu!");
                o.Sun("pack/v1/oyun.cfg", "sunucu ayari");
                o.Sun("pack/v1/Caltenor.exe", "baska guncelleyici");
                // Yerel does not create folders, so pack must exist before pack/alt.txt is
                // written.
                Directory.CreateDirectory(Path.Combine(o.Kok, "pack"));
                Yerel(o, "pack/alt.txt", "eski", Ortam.Tarih);
                Yerel(o, "ayni.txt", "yerel!!", Ortam.Tarih);      // boyut ve zaman tutuyor: yeniden inmez
                // oyun.cfg is in Ayar.Koru, and Caltenor.exe is the path the Motor is given as its
                // own executable. Both must keep their local content even though the server has
                // other versions.
                Yerel(o, "oyun.cfg", "oyuncunun ayari", DateTime.UtcNow);
                Yerel(o, "Caltenor.exe", "ben", DateTime.UtcNow);

                var m = o.Calistir(false);

                Assert.Equal(Asama.Hazir, m.Durum);
                Assert.Equal("Oyun hazır.", m.Yazi);
                // Downloaded files must match the served bytes and take the server's write time.
                // This includes a nested path and a name with Turkish letters, which must survive
                // the list and the URL.
                foreach (string ad in new[] { "yeni.txt", "pack/alt.txt", "Kılavuz_şğİ.txt" })
                {
                    Assert.Equal(File.ReadAllText(Path.Combine(o.Klasor, "pack/v1", ad)), File.ReadAllText(Path.Combine(o.Kok, ad)));
                    Assert.Equal(Ortam.Tarih, File.GetLastWriteTimeUtc(Path.Combine(o.Kok, ad)));
                }
                Assert.Equal("yerel!!", File.ReadAllText(Path.Combine(o.Kok, "ayni.txt")));
                Assert.Equal("oyuncunun ayari", File.ReadAllText(Path.Combine(o.Kok, "oyun.cfg")));
                Assert.Equal("ben", File.ReadAllText(Path.Combine(o.Kok, "Caltenor.exe")));
                // Six files are served but five are counted, so one of the six is not part of the
                // totals. Every counted file must finish.
                Assert.Equal(5, m.ToplamDosya);
                Assert.Equal(5, m.BitenDosya);
                Assert.Equal(m.ToplamBayt, m.BitenBayt);
                // Only three files come down: "yepyeni" is 7 bytes, "sunucudaki hali" 15, and
                // "türkçe" 8, because ü and ç each take two bytes in UTF-8.
                Assert.Equal(7 + 15 + 8, m.InenBayt);
                // No *.odin2tmp download files may be left behind.
                Assert.Empty(Directory.GetFiles(o.Kok, "*.odin2tmp", SearchOption.AllDirectories));
            }
        }

        [Fact]
        public void OnarCrcIleBozuguBulurTarihiDuzeltir()
        {
            using (var o = new Ortam())
            {
                o.Sun("pack/v1/a.txt", "asil icerik");
                o.Sun("pack/v1/b.txt", "dogru dosya");
                // Same size (11 bytes) and same time as the served file, so only the CRC check of
                // a full repair can tell the two apart.
                string a = Yerel(o, "a.txt", "bozuk icerk", Ortam.Tarih);
                // Right content but a write time three days off; repair is expected to reset the
                // time without a download.
                string b = Yerel(o, "b.txt", "dogru dosya", Ortam.Tarih.AddDays(3));

                var m = o.Calistir(true);

                Assert.Equal(Asama.Hazir, m.Durum);
                Assert.Equal("asil icerik", File.ReadAllText(a));
                Assert.Equal(Ortam.Tarih, File.GetLastWriteTimeUtc(b));
                // 11 bytes means only a.txt was fetched.
                Assert.Equal(11, m.InenBayt);
            }
        }

        [Fact]
        public void YeniGuncelleyiciIndirilipAcilir()
        {
            using (var o = new Ortam())
            {
                o.Sun("pack/v1/a.txt", "a");
                // The served updater is the oyun.exe program, which records its arguments, so
                // relaunching the replaced executable leaves a trace.
                File.Copy(Path.Combine(Ortam.Cikti, "oyun.exe"), Path.Combine(o.Klasor, "pack/Caltenor.exe"));
                // new_patcher_crc32 carries the served file's real CRC as eight upper-case hex
                // digits, so the download is accepted.
                o.Config("new_patcher_crc32=\"" + Crc32.Dosya(Path.Combine(o.Klasor, "pack/Caltenor.exe")).ToString("X8") + "\"");
                string exe = Yerel(o, "Caltenor.exe", "eski surum", Ortam.Tarih);
                string iz = Path.Combine(Environment.CurrentDirectory, "oyun_calisti.txt");
                // A trace left by an earlier run would satisfy the wait below, so it is removed
                // first.
                File.Delete(iz);

                var m = o.Calistir(false);

                Assert.Equal(Asama.YenidenBasliyor, m.Durum);
                Assert.Equal(File.ReadAllBytes(Path.Combine(o.Klasor, "pack/Caltenor.exe")), File.ReadAllBytes(exe));
                // The previous executable is kept beside the new one, with .eski appended to its
                // name.
                Assert.Equal("eski surum", File.ReadAllText(exe + ".eski"));
                // The trace is expected in this process's working directory, with --guncellendi
                // among the arguments.
                Ortam.Bekle(() => File.Exists(iz) && File.ReadAllText(iz).Contains("--guncellendi"));
                File.Delete(iz);
            }
        }

        [Fact]
        public void TutmayanGuncelleyiciAtilirEskiSilinir()
        {
            using (var o = new Ortam())
            {
                o.Sun("pack/v1/a.txt", "a");
                o.Sun("pack/Caltenor.exe", "bozuk indirme");
                // 0x12345678 does not match "bozuk indirme", so the downloaded updater must be
                // dropped and the update still ends in Hazir.
                o.Config("new_patcher_crc32=\"0x12345678\"");
                string exe = Yerel(o, "Caltenor.exe", "bu surum", Ortam.Tarih);
                // A .eski left from an earlier replacement is expected to be deleted as well.
                Yerel(o, "Caltenor.exe.eski", "onceki", Ortam.Tarih);

                var m = o.Calistir(false);

                Assert.Equal(Asama.Hazir, m.Durum);
                Assert.Equal("bu surum", File.ReadAllText(exe));
                Assert.False(File.Exists(exe + ".yeni"));
                Assert.False(File.Exists(exe + ".eski"));
            }
        }

        [Fact]
        public void SunucuYoksaHata()
        {
            using (var o = new Ortam())
            {
                // BosPort returns a port whose listener has already been stopped, so the
                // connection is refused.
                Ayar.Pack = "http://127.0.0.1:" + Ortam.BosPort() + "/pack/";
                var m = o.Calistir(false);
                Assert.Equal(Asama.Hata, m.Durum);
                Assert.StartsWith("Sunucuya ulaşılamadı.", m.Yazi);
            }
        }

        /// <summary>
        /// Every crclist line needs five space-separated fields and a relative path that uses
        /// forward slashes and stays inside the folder. The rejected cases are a parent step, an
        /// absolute path, a backslash, a drive-relative path and a three-field line. A # comment
        /// with a blank line counts as an empty list, and a config cut off mid-attribute cannot be
        /// read at all.
        /// </summary>
        [Theory]
        [InlineData("1 1 1 1 ../disari.txt", "Güncelleme listesi bozuk")]
        [InlineData("1 1 1 1 /etc/passwd", "Güncelleme listesi bozuk")]
        [InlineData("1 1 1 1 alt\\dosya.txt", "Güncelleme listesi bozuk")]
        [InlineData("1 1 1 1 c:dosya.txt", "Güncelleme listesi bozuk")]
        [InlineData("1 1 dosya.txt", "Güncelleme listesi bozuk")]
        [InlineData("# yorum\n\n", "Güncelleme listesi boş")]
        [InlineData(null, "Güncelleme bilgisi okunamadı")]
        public void BozukListeVeConfigHataVerir(string crclist, string mesaj)
        {
            using (var o = new Ortam())
            {
                // Sun overwrites the valid config written by the constructor, so the null case
                // serves truncated XML instead.
                if (crclist != null) o.Sun("pack/v1/crclist", crclist);
                else o.Sun("pack/metin2torrent.config.xml", "<config run_path=");
                var m = o.Calistir(false);
                Assert.Equal(Asama.Hata, m.Durum);
                Assert.StartsWith(mesaj, m.Yazi);
            }
        }
    }
}
