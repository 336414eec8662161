/*
 * Starts the updater. Main reads command-line switches and sets process-wide HTTP settings. Unless
 * it was started by a self-update, it may first install a copy of the executable into a default
 * folder with a desktop shortcut and hand over to it. It then takes a named mutex tied to the
 * folder, so only one instance runs per folder, opens the log there, and runs the window with a
 * Motor for that folder until it closes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

namespace Caltenor
{
    internal static class Program
    {
        /// <summary>
        /// Target folder offered when the program runs from a folder that does not look like an
        /// install.
        /// </summary>
        const string VarsayilanKlasor = @"C:\Caltenor";

        internal static bool BurayaKurOnaylandi;

        // Kurulu değilken (indirilen zip'in olduğu klasörde) çalışırsak C:\Caltenor'ye kur.
        static bool KurulumYeriniSor(string exe, string kok)
        {
            // Returns true when this process should exit: the user cancelled, the program was
            // copied and started elsewhere, or preparing the folder failed. Returns false to carry
            // on in the current folder.
            try
            {
                if (Directory.Exists(Path.Combine(kok, "pack")))
                    return false; // Pack klasörü var, kurulu kopyadayız

                // Klasörde başka bir şey var mı (baksan tek başına mı)
                string ben = Path.GetFileName(exe);
                // Counts entries whose names start with neither the executable's name nor the
                // "Caltenor_" prefix. The .eski, .yeni and log files therefore do not count.
                int yabanci = 0;
                foreach (string e in Directory.GetFileSystemEntries(kok))
                {
                    string ad = Path.GetFileName(e);
                    if (!ad.StartsWith(ben, StringComparison.OrdinalIgnoreCase)
                        && !ad.StartsWith("Caltenor_", StringComparison.OrdinalIgnoreCase)) yabanci++;
                }
                if (yabanci == 0)
                    return false; // Tek başına buyur

                // The path is compared after GetFullPath and trimming a trailing backslash, so the
                // default folder is recognised in either form.
                if (string.Equals(Path.GetFullPath(kok).TrimEnd('\\'), VarsayilanKlasor,
                                  StringComparison.OrdinalIgnoreCase))
                    return false; // Zaten C:\Caltenor

                var mesaj = "Oyun şu klasöre kurulacak:\n\n" + VarsayilanKlasor +
                            "\n\nMasaüstüne \"" + Ayar.Ad + "\" kısayolu da konacak. Oyunu " +
                            "bundan sonra o kısayoldan açarsın.\n\n" +
                            "Evet: " + VarsayilanKlasor + " klasörüne kur (önerilen)\n" +
                            "Hayır: şu anki klasöre kur (" + kok + ")";
                var cevap = MessageBox.Show(mesaj, Ayar.Ad + " Kurulum",
                    MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button1);
                if (cevap == DialogResult.Cancel) return true; // Vazgeçti, kapat
                if (cevap == DialogResult.No) { BurayaKurOnaylandi = true; return false; } // Buraya altında da sorulmasın

                string hedefKlasor;
                string hedefExe;
                // Hedef klasör kilitli/izinsizse kullanıcı klasörüne dön
                try
                {
                    // If the default folder cannot be created or the copy fails, the copy goes to
                    // a folder in the user's profile instead. An IOException on copy is tolerated
                    // when the target file already exists.
                    Directory.CreateDirectory(VarsayilanKlasor);
                    hedefKlasor = VarsayilanKlasor;
                    hedefExe = Path.Combine(VarsayilanKlasor, "Caltenor.exe");
                    try { File.Copy(exe, hedefExe, true); }
                    catch (IOException) { if (!File.Exists(hedefExe)) throw; }
                }
                catch (Exception e2)
                {
                    hedefKlasor = Path.Combine(Environment.GetFolderPath(
                        Environment.SpecialFolder.UserProfile), "Caltenor");
                    Directory.CreateDirectory(hedefKlasor);
                    hedefExe = Path.Combine(hedefKlasor, "Caltenor.exe");
                    File.Copy(exe, hedefExe, true);
                    Gunluk.Yaz(VarsayilanKlasor + " olmadi (" + e2.Message + "), " + hedefKlasor + " kullanildi");
                }

                // Shortcut failures are swallowed inside KisayolYap, so they never stop the
                // handover.
                KisayolYap(hedefExe, hedefKlasor);

                // Asıl oyuncuyu oradan başlat, buradaki iş bitti
                var psi = new ProcessStartInfo(hedefExe)
                { WorkingDirectory = hedefKlasor, UseShellExecute = true };
                // The new copy starts in its own folder without --guncellendi, so it runs these
                // checks itself. In a fresh folder it normally finds no other entries and stays.
                Process.Start(psi);
                return true;
            }
            catch (Exception e)
            {
                MessageBox.Show("Kurulum klasörü hazırlanamadı: " + e.Message +
                    "\n\nBoş bir klasör açıp " + Ayar.Ad + ".exe dosyasını oraya taşıyıp tekrar dene.",
                    Ayar.Ad, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return true;
            }
        }

        // Masaüstüne .lnk yazar. COM'u elle, yansıma ile konuş.
        static void KisayolYap(string hedefExe, string calismaKlasoru)
        {
            // Talks to the WScript.Shell COM object through late binding. If that ProgID is not
            // registered, it returns without a shortcut. The icon is index 0 of the target
            // executable.
            try
            {
                string masa = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                string yol = Path.Combine(masa, Ayar.Ad + ".lnk");
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                if (t == null) return;
                object sh = Activator.CreateInstance(t);
                object k = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, sh, new object[] { yol });
                Type kt = k.GetType();
                kt.InvokeMember("TargetPath", BindingFlags.SetProperty, null, k, new object[] { hedefExe });
                kt.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, k, new object[] { calismaKlasoru });
                kt.InvokeMember("IconLocation", BindingFlags.SetProperty, null, k, new object[] { hedefExe + ",0" });
                kt.InvokeMember("Description", BindingFlags.SetProperty, null, k, new object[] { Ayar.Ad });
                kt.InvokeMember("Save", BindingFlags.InvokeMethod, null, k, null);
            }
            catch (Exception) { /* kısayol şart değil, açılışı durdurmasın */ }
        }

        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Hata olursa kapatmadan yukarı fırlat; yakalayan yaz, sessizce ölme
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                Gunluk.Yaz("yakalanmayan hata: " + e.ExceptionObject);

            Ayar.Yukle();
            bool guncellendi = false;
            // --guncellendi marks a start by a self-update. --pack takes the next argument as the
            // server base, normalised to exactly one trailing slash, so "x/y//" becomes "x/y/".
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--guncellendi") guncellendi = true;
                else if (args[i] == "--pack" && i + 1 < args.Length)
                    Ayar.Pack = args[++i].TrimEnd('/') + "/";
            }

            // Process-wide settings for every later request: TLS 1.2, a per-host limit of 16
            // connections (room for the four download threads and the engine's own request), and
            // no Expect: 100-continue handshake.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.DefaultConnectionLimit = 16;
            ServicePointManager.Expect100Continue = false;

            string exe = Application.ExecutablePath;
            string kok = Path.GetDirectoryName(exe);

            // After a self-update the install prompt is skipped, because the new copy was started
            // in place of the old one.
            if (!guncellendi && KurulumYeriniSor(exe, kok)) return;

            // Adının üstüne indirenin klasörü de giriyor: ayrı klasörlerde ayrı oyunlar açılsın.
            string mAdi = "Odin2Guncelleyici_" + Crc32.Metin(kok.ToLowerInvariant()).ToString("x8");
            using (var mutex = new Mutex(false, mAdi))
            {
                bool alindi;
                // A normal start gives up at once if another instance holds the mutex. After a
                // self-update it waits up to 8 seconds for the old process to exit. An abandoned
                // mutex is still acquired by this thread, so it counts as taken.
                try { alindi = mutex.WaitOne(guncellendi ? 8000 : 0); }
                catch (AbandonedMutexException) { alindi = true; }
                if (!alindi) return;
                try
                {
                    Gunluk.Ac(Path.Combine(kok, "Caltenor_guncelleme.log"));
                    Gunluk.Yaz("baslangic surum " + Ayar.Surum + " klasor " + kok);
                    // Runs the message loop until the window closes. The log is then closed and
                    // the mutex released, in that order.
                    Application.Run(new AnaPencere(new Motor(kok, exe, guncellendi), kok));
                }
                finally { Gunluk.Kapat(); mutex.ReleaseMutex(); }
            }
        }
    }
}
