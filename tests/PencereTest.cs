/*
 * Drives the real window through Pencere. It checks that maintenance text reaches the status
 * lines, that news is drawn, scrolls with the wheel and falls back when the server is gone, that
 * starting the game launches it and closes the window, and that an error offers a retry which
 * later enables the other buttons.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Caltenor.Tests
{
    public class PencereTest
    {
        /// <summary>
        /// satir holds the window's status text lines.
        /// </summary>
        static string[] Satirlar(Pencere p) { return (string[])p.Alan("satir"); }

        [Fact]
        public void BakimdaPencereBakimiSoyler()
        {
            using (var o = new Ortam())
            {
                // Maintenance attributes in the config root must stop the engine in Bakim, with
                // the message and end time kept as plain text.
                o.Config("maintenance=\"1\" maintenance_msg=\"Yeni harita.\" maintenance_end=\"14.12.2026 18:00\"");
                using (var p = new Pencere(o))
                {
                    Ortam.Bekle(() => p.Motor.Durum == Asama.Bakim);
                    Assert.Equal("Yeni harita.", p.Motor.BakimMesaj);
                    Assert.Equal("14.12.2026 18:00", p.Motor.BakimBitis);
                    // The lines follow the engine's state, so they are polled rather than read
                    // once.
                    Ortam.Bekle(() => Satirlar(p)[0] == "Sunucu bakımda. Yeni harita." && Satirlar(p)[1] == "Bitiş: 14.12.2026 18:00");
                }
            }
        }

        [Fact]
        public void HaberlerCizilirTekerlekleKayar()
        {
            using (var o = new Ortam())
            {
                // A heading, a subheading, a dimmed line and 40 list items make the drawn news
                // taller than 232 pixels.
                o.Sun("pack/haberler.txt", "# Başlık\n## Alt başlık\n> soluk\n" + string.Join("\n", Enumerable.Range(1, 40).Select(i => "- madde " + i)));
                using (var p = new Pencere(o))
                {
                    Ortam.Bekle(() => p.Alan("haber") != null);
                    Assert.True(((Bitmap)p.Alan("haber")).Height > 232);
                    // One wheel notch down (-120) over the news moves the offset to 40; one notch
                    // up brings it back to 0.
                    p.Cagir("OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 600, 250, -120));
                    Assert.Equal(40, p.Alan("haberKayma"));
                    p.Cagir("OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 600, 250, 120));
                    Assert.Equal(0, p.Alan("haberKayma"));

                    Ayar.Pack = "http://127.0.0.1:" + Ortam.BosPort() + "/pack/";
                    // With Pack on a port that no one listens on, HaberAl must fall back to a
                    // fixed heading and notice. Doing the call inside Invoke makes the field read
                    // happen after HaberAl has run.
                    Assert.Equal("# Caltenor\n> Haberler şu an alınamadı.", p.Form.Invoke(new Func<object>(() => { p.Cagir("HaberAl"); return p.Alan("haberMetni"); })));
                }
            }
        }

        [Fact]
        public void OyunuBaslatOyunuAcarPencereyiKapatir()
        {
            using (var o = new Ortam())
            {
                // Serving oyun.exe in the update set gives the start button something to launch.
                o.OyunSun("oyun.exe");
                using (var p = new Pencere(o))
                {
                    Ortam.Bekle(() => p.Motor.Durum == Asama.Hazir && p.Dugme("basla").Etkin);
                    Assert.False(p.Dugme("ayarlar").Etkin);   // config.exe yok
                    p.Tikla("basla");
                    string iz = Path.Combine(o.Kok, "oyun_calisti.txt");
                    Ortam.Bekle(() => File.Exists(iz));
                    // The game must run with the game folder as its working directory and with no
                    // arguments.
                    Assert.Equal("calisti " + o.Kok + " \n", File.ReadAllText(iz));
                    // After launching, the window closes itself.
                    Ortam.Bekle(() => p.Form.IsDisposed);
                }
            }
        }

        [Fact]
        public void HatadaTekrarDeneSonraDugmelerAcilir()
        {
            using (var o = new Ortam())
            {
                // A truncated config makes the first update fail.
                o.Sun("pack/metin2torrent.config.xml", "<config");
                using (var p = new Pencere(o))
                {
                    Ortam.Bekle(() => p.Dugme("basla").Yazi == "Tekrar Dene");
                    Assert.Equal(Asama.Hata, p.Motor.Durum);
                    Assert.True(p.Dugme("basla").Etkin);
                    Assert.False(p.Dugme("onar").Etkin);
                    Assert.False(p.Dugme("ayarlar").Etkin);

                    // With a valid config and config.exe now served, the retry must update,
                    // restore the start label and enable settings.
                    o.Config("");
                    o.OyunSun("config.exe");
                    p.Tikla("basla");
                    Ortam.Bekle(() => p.Dugme("basla").Yazi == "Oyunu Başlat" && p.Dugme("ayarlar").Etkin);
                    Assert.Equal(Asama.Hazir, p.Motor.Durum);
                    Assert.True(p.Dugme("onar").Etkin);

                    p.Tikla("ayarlar");
                    // config.exe is a copy of oyun.exe, so opening settings leaves the same trace
                    // file in the game folder.
                    Ortam.Bekle(() => File.Exists(Path.Combine(o.Kok, "oyun_calisti.txt")));
                }
            }
        }
    }
}
