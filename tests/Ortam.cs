/*
 * Builds the surroundings for the engine and window tests. Each Ortam creates two fresh temp
 * folders, starts YamaSunucusu on one of them, reloads Ayar and points its pack address at that
 * server, then writes a default config; Dispose closes the server and deletes both folders.
 * Pencere runs AnaPencere on its own STA thread and reaches its private members by reflection
 * through Form.Invoke.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Caltenor.Sunucu;
using Xunit;

namespace Caltenor.Tests
{
    // Her test için: sunulan klasör, boş oyun klasörü ve boş bir portta yama sunucusu stand-in'i.
    sealed class Ortam : IDisposable
    {
        /// <summary>
        /// The test output directory, which the built oyun.exe and Caltenor.exe are copied from.
        /// </summary>
        public static readonly string Cikti = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Fixed UTC write time given to every served file.
        /// </summary>
        public static readonly DateTime Tarih = new DateTime(2020, 5, 6, 7, 8, 9, DateTimeKind.Utc);
        public readonly string Klasor = YeniKlasor(), Kok = YeniKlasor();
        public readonly string Pack;
        readonly HttpListener dinleyici;

        public Ortam()
        {
            int port = BosPort();
            dinleyici = YamaSunucusu.Baslat(Klasor, port);
            // Ayar is static and shared by all tests. Yukle runs first so that values changed by
            // an earlier test are reloaded, and only then is Pack overridden with this server's
            // address.
            Ayar.Yukle();
            Pack = Ayar.Pack = "http://127.0.0.1:" + port + "/pack/";
            // Every test starts with a readable config; tests that need other attributes call
            // Config again, which overwrites it.
            Config("");
        }

        static string YeniKlasor()
        {
            string k = Path.Combine(Path.GetTempPath(), "caltenor_test_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(k);
            return k;
        }

        public static int BosPort()
        {
            // Port 0 lets the system pick a free loopback port. The listener is stopped at once
            // and only the number is returned.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Config(string ek)
        {
            // ek lands among the root element's attributes, so Config("maintenance=\"1\"") adds
            // that attribute. crcversion v1 together with Pack is why the tests serve files under
            // pack/v1/.
            Sun("pack/metin2torrent.config.xml", "<config run_path=\"bin/oyun.exe\" " + ek + "><foreground_patch crcpatch_url=\"" + Pack + "\" crcversion=\"v1\" /></config>");
        }

        // sunucudaki dosya, yazma zamanı Tarih
        public void Sun(string yol, string icerik)
        {
            string f = Path.Combine(Klasor, yol);
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            File.WriteAllText(f, icerik);
            File.SetLastWriteTimeUtc(f, Tarih);
        }

        public void OyunSun(string ad)
        {
            Directory.CreateDirectory(Path.Combine(Klasor, "pack/v1"));
            // Puts a real, launchable program into the update set under the given name.
            File.Copy(Path.Combine(Cikti, "oyun.exe"), Path.Combine(Klasor, "pack/v1", ad));
        }

        public Motor YeniMotor() { return new Motor(Kok, Path.Combine(Kok, "Caltenor.exe"), false); }

        public Motor Calistir(bool tam)
        {
            var m = YeniMotor();
            m.Baslat(tam);
            // Baslat returns before the work is done, so this polls until the engine reaches one
            // of the four end states.
            Bekle(() => m.Durum == Asama.Hazir || m.Durum == Asama.Hata || m.Durum == Asama.Bakim || m.Durum == Asama.YenidenBasliyor);
            return m;
        }

        public static void Bekle(Func<bool> kosul)
        {
            var sure = System.Diagnostics.Stopwatch.StartNew();
            while (!kosul())
            {
                // Fails the test after 20 seconds instead of hanging.
                Assert.True(sure.ElapsedMilliseconds < 20000, "beklenen durum gelmedi");
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            dinleyici.Close();
            // IOException during deletion is ignored, so a file still held open does not fail a
            // test whose assertions passed.
            foreach (string k in new[] { Klasor, Kok })
                try { Directory.Delete(k, true); } catch (IOException) { }
        }
    }

    // AnaPencere kendi UI iş parçacığında, program gibi Application.Run ile
    sealed class Pencere : IDisposable
    {
        public readonly Motor Motor;
        public readonly Form Form;

        public Pencere(Ortam o)
        {
            Motor = o.YeniMotor();
            Form f = null;
            var acildi = new ManualResetEvent(false);
            var t = new Thread(() =>
            {
                // The form is created, shown and run on this thread, which Windows Forms needs to
                // be STA. Application.Run blocks the thread until the form closes.
                f = new AnaPencere(Motor, o.Kok);
                f.Shown += delegate { acildi.Set(); };
                Application.Run(f);
            }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            // The form is handed out only after Shown fires, within 20 seconds.
            Assert.True(acildi.WaitOne(20000));
            Form = f;
        }

        public object Alan(string ad)
        {
            // Reads a private AnaPencere field on the UI thread. A wrong name makes GetField
            // return null, and GetValue then throws.
            return Form.Invoke(new Func<object>(() => typeof(AnaPencere).GetField(ad, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form)));
        }

        public Dugme Dugme(string ad) { return (Dugme)Alan(ad); }

        public void Cagir(string yontem, params object[] args)
        {
            // NonPublic also finds protected overrides such as OnMouseDown and OnMouseWheel, so
            // input can be simulated directly.
            Form.Invoke(new Action(() => typeof(AnaPencere).GetMethod(yontem, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Form, args)));
        }

        // fare düğmenin üstünde basılıp bırakılır
        public void Tikla(string ad)
        {
            var d = Dugme(ad);
            // One left click five pixels inside the button's top-left corner, passed to both down
            // and up, so the press and the release fall on the same button.
            var e = new MouseEventArgs(MouseButtons.Left, 1, d.Alan.X + 5, d.Alan.Y + 5, 0);
            Cagir("OnMouseDown", e);
            Cagir("OnMouseUp", e);
        }

        public void Dispose()
        {
            // The form may already have closed itself, for example after launching the game, so
            // Close is only sent while it still exists.
            if (!Form.IsDisposed) Form.Invoke(new Action(Form.Close));
        }
    }
}
