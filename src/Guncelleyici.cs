/*
 * Keeps a game folder in step with a file list on an update server. Motor runs on its own thread.
 * It checks that the folder is writable, fetches an XML configuration and waits out maintenance,
 * and may swap in a newer copy of its own executable and restart. It then reads the file list,
 * checks each local file by size and time or by checksum, and downloads what is missing with four
 * worker threads into temporary files that are moved into place. Progress sits in volatile fields,
 * Interlocked counters and one Yuva per worker for a user interface to poll. Durdur sets a stop
 * event and aborts open requests, so every wait ends with Iptal.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Xml;
using System.Drawing;
using System.Windows.Forms;

namespace Caltenor
{
    /// <summary>
    /// One entry of the server file list: a relative path with '/' separators, plus the byte size,
    /// checksum and last-write time that a correct copy has.
    /// </summary>
    internal sealed class Girdi
    {
        public string Ad;
        public long Boyut;
        public uint Crc;
        public DateTime Tarih; // UTC
    }

    // Bir bakıcının (indirme dizisinin) anlık durumu. İş parçacıkları iş bitince null bırakır.
    internal sealed class Yuva
    {
        /// <summary>
        /// Null while the worker is idle. DosyaIndir writes it last, after Boyut and Inen, so a
        /// reader that sees a name also sees that file's size.
        /// </summary>
        public volatile string Ad;
        public long Boyut;
        /// <summary>
        /// Bytes received in the current attempt. It is reset to zero on each retry and only
        /// changed through Interlocked.
        /// </summary>
        public long Inen;
    }

    // Seçkin: kullanıcıya direkt gösterilen hata
    internal sealed class OyuncuHatasi : Exception { public OyuncuHatasi(string mesaj) : base(mesaj) { } }
    // Kullanıcı durdurdu
    internal sealed class Iptal : Exception { }
    // İndirilen dosya tutmadı, tekrar dene
    internal sealed class VeriHatasi : Exception { public VeriHatasi(string mesaj) : base(mesaj) { } }

    /// <summary>
    /// Values read from the server's XML configuration by ConfigAl. PatcherCrc stays 0 when the
    /// attribute is missing or is not hex, and 0 turns off self-update.
    /// </summary>
    internal sealed class Yapilandirma
    {
        public string ListeTaban;   // .../v.../ (crclist bunun içinde)
        public string OyunDosyasi;
        public uint PatcherCrc;
        public bool Bakim;
        public string BakimMesaj;
        public string BakimBitis;
    }

    internal sealed class Motor
    {
        /// <summary>
        /// Number of download threads. It also sizes Yuvalar and, plus one, the aktif request
        /// table.
        /// </summary>
        const int EsZamanli = 4;
        const int DenemeSayisi = 5;
        /// <summary>
        /// Buffer size used by each download thread and by the self-update copy.
        /// </summary>
        const int TamponBoyut = 256 * 1024;
        /// <summary>
        /// Serves both as the 30-second wait between maintenance polls and as the HTTP timeout and
        /// read/write timeout.
        /// </summary>
        const int BakimBekleme = 30000;
        const string GeciciUzanti = ".odin2tmp";

        readonly string kok;
        readonly string exe;
        readonly bool guncellendi;
        /// <summary>
        /// Set by Durdur. IptalMi and Bekle turn it into an Iptal exception, which is how every
        /// loop and wait in the engine stops.
        /// </summary>
        readonly ManualResetEvent durEvent = new ManualResetEvent(false);
        /// <summary>
        /// Holds the last request started by each slot so Durdur can abort it. Entries are
        /// overwritten on the next request, not cleared.
        /// </summary>
        readonly HttpWebRequest[] aktif = new HttpWebRequest[EsZamanli + 1]; // index: bakıcı no (0-3) ya da motor (4)
        Thread is_;
        /// <summary>
        /// When true, Kontrol checksums every file whose size matches instead of trusting a
        /// matching time.
        /// </summary>
        bool tamKontrol;

        // arayüzün okuduğu durum
        public volatile string Yazi = "";
        public volatile string BakimMesaj = "";
        public volatile string BakimBitis = "";
        public volatile string OyunDosyasi = "metin2client.exe";
        public readonly Yuva[] Yuvalar = new Yuva[EsZamanli];

        long toplamBayt;   // dosyaların toplamı
        long bitenBayt;    // indirildi + zaten doğrulanmıştı
        long inenBayt;     // sadece bu oturumda sunucudan gelen
        int toplamDosya;
        int bitenDosya;

        public long ToplamBayt { get { return Interlocked.Read(ref toplamBayt); } }
        public long BitenBayt { get { return Interlocked.Read(ref bitenBayt); } }
        public long InenBayt { get { return Interlocked.Read(ref inenBayt); } }
        public int ToplamDosya { get { return Thread.VolatileRead(ref toplamDosya); } }
        public int BitenDosya { get { return Thread.VolatileRead(ref bitenDosya); } }
        /// <summary>
        /// Phase written by the engine thread and read by the user interface.
        /// </summary>
        public volatile Asama Durum;

        public Motor(string kok, string exe, bool guncellendi)
        {
            this.kok = kok;
            this.exe = exe;
            this.guncellendi = guncellendi;
            // One Yuva per download thread, created once and reused across runs.
            for (int i = 0; i < EsZamanli; i++) Yuvalar[i] = new Yuva();
        }

        public void Baslat(bool tam)
        {
            // A call made while the engine thread is still running is ignored. tamKontrol is only
            // written when a new thread is about to start.
            if (is_ != null && is_.IsAlive) return;
            tamKontrol = tam;
            Durum = Asama.Baglaniyor; Yazi = "Sunucuya bağlanılıyor...";
            is_ = new Thread(Calis) { IsBackground = true, Name = "motor" };
            is_.Start();
        }

        public void Durdur()
        {
            // The event is set before aborting. A request registered after this loop then still
            // sees the stop in Istek's IptalMi check.
            durEvent.Set();
            lock (aktif)
                for (int i = 0; i < aktif.Length; i++)
                    if (aktif[i] != null) aktif[i].Abort(); // GetResponse/Read içindeki engeli kırar
        }

        /// <summary>
        /// Runs the whole update once on the engine thread. Each step stops the run by throwing,
        /// and the catch blocks turn the exception into a final Durum and Yazi. Iptal leaves Durum
        /// untouched, and a successful self-update returns early without reaching Hazir.
        /// </summary>
        void Calis()
        {
            try
            {
                EskiyiTemizle();
                YazmaDene(); // yazamadığımız yerde indirmenin anlamı yok

                var y = ConfigBekle();
                OyunDosyasi = y.OyunDosyasi;
                if (KendiniGuncelle(y)) return; // Yeni sürüm açıldı, bu kopya bitti

                var liste = ListeAl(y);
                var eksik = Kontrol(liste);
                // Disk space is checked only when something must be downloaded.
                if (eksik.Count > 0)
                {
                    DiskKontrol(eksik);
                    Indir(y, eksik);
                }
                Gunluk.Yaz("hazir, " + liste.Count + " dosya");
                Yazi = "Oyun hazır.";
                Durum = Asama.Hazir;
            }
            catch (Iptal) { /* kullanıcı zaten gördü */ }
            catch (OyuncuHatasi e)
            {
                Gunluk.Yaz("hata: " + e.Message); Yazi = e.Message; Durum = Asama.Hata;
            }
            catch (Exception e)
            {
                Gunluk.Yaz("beklenmeyen hata: " + e); Yazi = "Beklenmeyen bir hata oldu: " + e.Message; Durum = Asama.Hata;
            }
        }

        void IptalMi()
        {
            // Checks the stop event without blocking.
            if (durEvent.WaitOne(0)) throw new Iptal();
        }

        void Bekle(int ms)
        {
            // Sleeps for ms milliseconds, but wakes at once with Iptal if Durdur is called
            // meanwhile.
            if (durEvent.WaitOne(ms)) throw new Iptal();
        }

        void EskiyiTemizle()
        {
            // Removes the previous executable left behind by KendiniGuncelle. The old process may
            // still hold it, so it tries up to 30 times, 100 ms apart (about 3 seconds), then
            // gives up silently.
            string eski = exe + ".eski";
            for (int i = 0; i < 30 && File.Exists(eski); i++)
            {
                try { File.Delete(eski); } catch (Exception) { Bekle(100); }
            }
        }

        // Yazamadığımız yere dosya indirmek faydasız.
        void YazmaDene()
        {
            // Writes and deletes an empty probe file in the game folder. Any failure becomes an
            // OyuncuHatasi, so its message reaches the user.
            string s = Path.Combine(kok, ".caltenor_yazma_denemesi");
            try
            {
                File.WriteAllBytes(s, new byte[0]);
                File.Delete(s);
            }
            catch (Exception e)
            {
                Gunluk.Yaz("klasor yazma hatasi: " + e.Message);
                throw new OyuncuHatasi("Bu klasöre yazılamıyor. Oyunu Program Files dışında bir klasöre kur.");
            }
        }

        // ---------- ağ ----------

        HttpWebRequest Istek(string url, int yuva)
        {
            // Every request goes through here. It gets no automatic decompression and no caching,
            // and it is registered in aktif under the given slot before the stop check. A
            // concurrent Durdur therefore either finds the request to abort or is caught by
            // IptalMi.
            var r = (HttpWebRequest)WebRequest.Create(url);
            r.UserAgent = Ayar.Ad + "Guncelleyici/" + Ayar.Surum;
            r.Timeout = BakimBekleme;
            r.ReadWriteTimeout = BakimBekleme;
            r.KeepAlive = true;
            r.AutomaticDecompression = DecompressionMethods.None; // .lz zaten sıkıştırılmış
            r.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            lock (aktif) aktif[yuva] = r;
            IptalMi();
            return r;
        }

        string MetinAl(string url)
        {
            // Makes up to three attempts, with a 2-second wait after each failure. Only
            // WebException and IOException are retried; other exceptions pass straight through.
            // son keeps the last error for the final message.
            Exception son = null;
            for (int deneme = 0; deneme < 3; deneme++)
            {
                IptalMi();
                try
                {
                    using (var yanit = Istek(url, EsZamanli).GetResponse())
                    using (var okuyucu = new StreamReader(yanit.GetResponseStream(), Encoding.UTF8))
                        return okuyucu.ReadToEnd();
                }
                catch (WebException e) { IptalMi(); son = e; Gunluk.Yaz("okunamadi " + url + ": " + e.Message); Bekle(2000); }
                catch (IOException e) { IptalMi(); son = e; Gunluk.Yaz("okunamadi " + url + ": " + e.Message); Bekle(2000); }
            }
            throw new OyuncuHatasi("Sunucuya ulaşılamadı. İnternet bağlantını kontrol et. (" + son.Message + ")");
        }

        Yapilandirma ConfigAl()
        {
            // Reads the configuration from the Ayar.Pack base. XmlResolver is null, so the parser
            // does not fetch external resources.
            string xml = MetinAl(Ayar.Pack + "metin2torrent.config.xml");
            var belge = new XmlDocument { XmlResolver = null };
            var y = new Yapilandirma();
            try
            {
                belge.LoadXml(xml);
                var kok = belge.DocumentElement;
                // A missing foreground_patch element leads to an exception here, which the catch
                // below reports as an unreadable configuration.
                var onPlan = (XmlElement)kok.GetElementsByTagName("foreground_patch")[0];
                // The list base joins the URL and version attributes. For example, a URL of "p/"
                // and a version of "v12" give "p/v12/".
                y.ListeTaban = onPlan.GetAttribute("crcpatch_url") + onPlan.GetAttribute("crcversion") + "/";
                // Dosyanın yolu başka klasörden gelebilir (run_path). Kökte onu bul.
                y.OyunDosyasi = Path.GetFileName(kok.GetAttribute("run_path"));
                y.Bakim = kok.GetAttribute("maintenance") == "1";
                y.BakimMesaj = kok.GetAttribute("maintenance_msg");
                y.BakimBitis = kok.GetAttribute("maintenance_end");
                string crc = kok.GetAttribute("new_patcher_crc32");
                // Accepts the value with or without a 0x prefix: "0x1A2B3C4D" and "1A2B3C4D" both
                // parse to 0x1A2B3C4D. A failed parse leaves 0.
                if (crc.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) crc = crc.Substring(2);
                uint.TryParse(crc, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out y.PatcherCrc);
            }
            catch (Exception e)
            {
                if (e is Iptal) throw;
                Gunluk.Yaz("yapilandirma okunamadi: " + e.Message);
                throw new OyuncuHatasi("Güncelleme bilgisi okunamadı, biraz sonra tekrar dene.");
            }
            return y;
        }

        // Sunucu bakımdaysa bitene kadar bekler.
        Yapilandirma ConfigBekle()
        {
            // Fetches the configuration again every 30 seconds while the maintenance flag is "1",
            // publishing its message and end text each time. Otherwise only a stop or a fetch
            // error leaves the loop.
            for (;;)
            {
                var y = ConfigAl();
                if (!y.Bakim) return y;
                BakimMesaj = y.BakimMesaj;
                BakimBitis = y.BakimBitis;
                Durum = Asama.Bakim;
                Bekle(BakimBekleme);
            }
        }

        // Sunucu daha yeni bir güncelleyici kullanıyorsa indirip kendimizi açarız; true = yeni sürüm başladı.
        bool KendiniGuncelle(Yapilandirma y)
        {
            // Skipped when the server gives no checksum or when this process was started with
            // --guncellendi. The second case keeps a freshly swapped copy from updating itself
            // again.
            if (y.PatcherCrc == 0 || guncellendi) return false;
            if (Crc32.Dosya(exe, null) == y.PatcherCrc) return false; // zaten yeni

            Gunluk.Yaz("yeni guncelleyici var");
            Durum = Asama.Baglaniyor; Yazi = "Güncelleyici yenileniyor...";
            string yeni = exe + ".yeni";
            string eski = exe + ".eski";
            try
            {
                // Downloads the new executable next to the current one as .yeni, and compares its
                // checksum with the configured one before anything is replaced.
                using (var yanit = Istek(Ayar.Pack + "Caltenor.exe", EsZamanli).GetResponse())
                using (var ag = yanit.GetResponseStream())
                using (var dosya = new FileStream(yeni, FileMode.Create, FileAccess.Write))
                    ag.CopyTo(dosya, TamponBoyut);
                if (Crc32.Dosya(yeni, null) != y.PatcherCrc)
                {
                    Gunluk.Yaz("indirilen guncelleyici tutmuyor, eskisiyle devam");
                    File.Delete(yeni);
                    return false;
                }

                // exe kilitli, silemeyiz ama adını değiştirebiliriz
                File.Move(exe, eski);
                // If the new file cannot take the executable's name, the old one is renamed back.
                // The error then falls to the catch below, which keeps the current version
                // running.
                try { File.Move(yeni, exe); }
                catch (Exception) { File.Move(eski, exe); throw; }

                // Starts the new copy with --guncellendi. In Main this makes it skip the install
                // prompt and wait up to 8 seconds for this process to release the folder's mutex.
                // Its EskiyiTemizle later deletes the .eski file.
                Process.Start(exe, "--guncellendi");
                Durum = Asama.YenidenBasliyor;
                return true;
            }
            catch (Exception e)
            {
                // Any failure other than a stop is only logged and returns false, so the update
                // carries on with the current executable.
                if (e is Iptal || durEvent.WaitOne(0)) throw new Iptal();
                Gunluk.Yaz("guncelleyici yenilenemedi: " + e.Message);
                return false;
            }
        }

        // ---------- liste ----------

        // Listeden gelen yol diske gideceği için sıkı denetlenir: bozuk ya da ele geçirilmiş
        // bir liste oyun klasörünün dışına yazdırabilirdi.
        static bool GuvenliAd(string ad)
        {
            // For example, "data/x.bin" passes, while "/x", "c:x", "a\b", "a//b" and "a/../b" are
            // all rejected.
            if (ad.Length == 0 || ad.Length > 200) return false;
            if (ad.IndexOf(':') >= 0 || ad.IndexOf('\\') >= 0 || ad[0] == '/') return false; // ADS/mutlak
            if (ad.IndexOfAny(Path.GetInvalidPathChars()) >= 0) return false;
            foreach (string parca in ad.Split('/'))
                if (parca.Length == 0 || parca == "." || parca == "..") return false;
            return true;
        }

        List<Girdi> ListeAl(Yapilandirma y)
        {
            // The list is plain text with one file per line. Blank lines and lines starting with
            // '#' are skipped.
            string metin = MetinAl(y.ListeTaban + "crclist");
            var liste = new List<Girdi>();
            string oyun = Path.GetFileName(exe);
            foreach (string satirHam in metin.Split('\n'))
            {
                string satir = satirHam.TrimEnd('\r');
                if (satir.Length == 0 || satir[0] == '#') continue;
                // CRC Boyut ZamanYuksek ZamanDusuk Dosya
                string[] p = satir.Split(new[] { ' ' }, 5);
                // The split is capped at five parts so the name, the last field, may contain
                // spaces. Any malformed or rejected line fails the whole list rather than being
                // skipped.
                if (p.Length != 5 || !GuvenliAd(p[4]))
                {
                    Gunluk.Yaz("bozuk liste satiri: " + satir);
                    throw new OyuncuHatasi("Güncelleme listesi bozuk, biraz sonra tekrar dene.");
                }
                if (string.Equals(p[4], oyun, StringComparison.OrdinalIgnoreCase)) continue; // kendimizi indirmiyoruz

                var g = new Girdi
                {
                    Ad = p[4],
                    Boyut = long.Parse(p[1], CultureInfo.InvariantCulture),
                    Crc = uint.Parse(p[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                };
                // The two decimal fields are the high and low halves of a Windows file time; for
                // example, 1 and 0 give 4294967296 ticks of 100 ns. Non-numeric fields throw
                // FormatException, which Calis reports as an unexpected error.
                long dosyaZamani = ((long)uint.Parse(p[2], CultureInfo.InvariantCulture) << 32)
                          | uint.Parse(p[3], CultureInfo.InvariantCulture);
                g.Tarih = DateTime.FromFileTimeUtc(dosyaZamani);
                liste.Add(g);
            }
            // A list that holds only the updater itself, or only comments, is treated as an error.
            if (liste.Count == 0) throw new OyuncuHatasi("Güncelleme listesi boş, biraz sonra tekrar dene.");
            return liste;
        }

        string Yol(Girdi g)
        {
            // List paths use '/', which is converted to the local separator under the game folder.
            // GuvenliAd has already kept them inside it.
            return Path.Combine(kok, g.Ad.Replace('/', Path.DirectorySeparatorChar));
        }

        // ---------- kontrol ----------

        List<Girdi> Kontrol(List<Girdi> liste)
        {
            // Resets all progress counters before checking, so a repeat run starts from zero.
            Durum = Asama.Kontrol;
            long toplam = 0;
            foreach (var g in liste) toplam += g.Boyut;
            Interlocked.Exchange(ref toplamBayt, toplam);
            Interlocked.Exchange(ref bitenBayt, 0);
            Interlocked.Exchange(ref inenBayt, 0);
            Thread.VolatileWrite(ref toplamDosya, liste.Count);
            Thread.VolatileWrite(ref bitenDosya, 0);

            var eksik = new List<Girdi>();
            for (int i = 0; i < liste.Count; i++)
            {
                IptalMi();
                var g = liste[i];
                Yazi = "Dosyalar kontrol ediliyor... " + (i + 1) + "/" + liste.Count;
                string yol = Yol(g);
                var info = new FileInfo(yol);
                // Existing files named in Ayar.Koru count as good without any size or checksum
                // check.
                bool tamam = info.Exists && Ayar.Koru.Contains(g.Ad);
                if (!tamam && info.Exists && info.Length == g.Boyut)
                {
                    // Seconds between the local last-write time and the list time, both in UTC.
                    double fark = Math.Abs((info.LastWriteTimeUtc - g.Tarih).TotalSeconds);
                    // Quick mode accepts a matching size plus a time within 2 seconds. In full
                    // mode, or when the time differs, the checksum decides. A size mismatch always
                    // means a download.
                    if (!tamKontrol && fark <= 2.0)
                    {
                        tamam = true; // hızlı kontrol: boyut+zaman tuttu
                    }
                    else if (Crc32.Dosya(yol, durEvent) == g.Crc)
                    {
                        tamam = true;
                        // A good file with the wrong time is given the list time, so the next
                        // quick check accepts it without hashing.
                        if (fark > 2.0) TarihDuzelt(yol, g.Tarih);
                    }
                }
                IptalMi();
                if (tamam)
                {
                    // Counted as done bytes, so BitenBayt against ToplamBayt includes files that
                    // need no download.
                    Interlocked.Add(ref bitenBayt, g.Boyut);
                    Interlocked.Increment(ref bitenDosya);
                }
                else eksik.Add(g);
            }
            Gunluk.Yaz("kontrol bitti: " + liste.Count + " dosyadan " + eksik.Count + " tanesi inecek");
            return eksik;
        }

        static void TarihDuzelt(string yol, DateTime tarih)
        {
            // A failure to fix the time is only logged; the file still counts as good.
            try { File.SetLastWriteTimeUtc(yol, tarih); }
            catch (Exception e) { Gunluk.Yaz("tarih duzeltilemedi " + yol + ": " + e.Message); }
        }

        void DiskKontrol(List<Girdi> eksik)
        {
            // Geçici dosyalar için 64 MB pay.
            long gerekir = 64L * 1024 * 1024;
            // For example, missing files of 100 MB and 50 MB need 64 + 100 + 50 = 214 MB free on
            // the game folder's drive.
            foreach (var g in eksik) gerekir += g.Boyut;
            long bos;
            // Reads the free space of the drive holding the game folder.
            try { bos = new DriveInfo(Path.GetPathRoot(kok)).AvailableFreeSpace; }
            catch (Exception) { return; } // ölçemedik, denemek dururken yasak koyma
            if (bos < gerekir)
                throw new OyuncuHatasi("Diskte yer yok. " + Bicim.Boyut(gerekir) + " gerekiyor, " + Bicim.Boyut(bos) + " boş.");
        }

        // ---------- indirme ----------

        void Indir(Yapilandirma y, List<Girdi> eksik)
        {
            // Büyükler baştan gider, sonda tek bir büyük dosya kalıp beklenmesin.
            eksik.Sort((a, b) => b.Boyut.CompareTo(a.Boyut));

            // Four threads share the sorted list through sira. Each Interlocked.Increment hands
            // out the next index, starting at 0 because sira starts at -1, so no file is taken
            // twice. A worker stops when the indices run out or once any worker has stored an
            // error.
            Durum = Asama.Indirme; Yazi = "İndiriliyor...";
            int sira = -1;
            Exception hata = null;
            var bakicilar = new Thread[EsZamanli];
            for (int i = 0; i < EsZamanli; i++)
            {
                int no = i;
                bakicilar[i] = new Thread(() =>
                {
                    var yuva = Yuvalar[no];
                    try
                    {
                        for (;;)
                        {
                            int j = Interlocked.Increment(ref sira);
                            // Checked after taking an index, so after a failure the remaining
                            // files are left undone. Only the first error is stored, because
                            // CompareExchange replaces only null.
                            if (j >= eksik.Count || Volatile.Read(ref hata) != null) break;
                            DosyaIndir(y, eksik[j], yuva, no);
                        }
                    }
                    catch (Exception e) { Interlocked.CompareExchange(ref hata, e, null); }
                    // Marks the slot idle whether the worker finished or failed.
                    yuva.Ad = null;
                }) { IsBackground = true, Name = "indirme" + i };
                bakicilar[i].Start();
            }
            // Waits for all workers, then rethrows the stored error on the engine thread as a new
            // exception of the same kind, so Calis handles it as usual.
            foreach (var t in bakicilar) t.Join();
            if (hata is Iptal) throw new Iptal();
            if (hata is OyuncuHatasi) throw new OyuncuHatasi(hata.Message);
            if (hata != null) throw new Exception(hata.Message, hata);
        }

        static string Adres(Yapilandirma y, string ad)
        {
            // Each path segment is escaped on its own so the '/' separators survive. For example,
            // "data/a b.txt" becomes ListeTaban + "data/a%20b.txt.lz".
            var s = new StringBuilder(y.ListeTaban);
            string[] parcalar = ad.Split('/');
            for (int i = 0; i < parcalar.Length; i++)
            {
                if (i > 0) s.Append('/');
                s.Append(Uri.EscapeDataString(parcalar[i]));
            }
            return s.Append(".lz").ToString();
        }

        void DosyaIndir(Yapilandirma y, Girdi g, Yuva yuva, int yuvaNo)
        {
            // Downloads one list entry into a temporary file beside its target, checking length
            // and checksum as data arrives. The file is moved into place only when both match.
            string yol = Yol(g);
            string gecici = yol + GeciciUzanti;
            string adres = Adres(y, g.Ad);

            yuva.Boyut = g.Boyut;
            Interlocked.Exchange(ref yuva.Inen, 0L);
            yuva.Ad = g.Ad;
            byte[] tampon = new byte[TamponBoyut];

            // Creates any subfolders the target needs, since a new file's directory may not exist
            // yet.
            Directory.CreateDirectory(Path.GetDirectoryName(yol));
            // Timed from the first attempt, so the logged time includes retries and their waits.
            var kronometre = Stopwatch.StartNew();
            for (int deneme = 1; ; deneme++) // hatadan sonra baştan
            {
                IptalMi();
                long inen = 0;
                Interlocked.Exchange(ref yuva.Inen, 0L);
                try
                {
                    // Running checksum state, updated per chunk and inverted at the end before it
                    // is compared with the list value.
                    uint crc = 0xFFFFFFFF;
                    using (var yanit = Istek(adres, yuvaNo).GetResponse())
                    using (var ag = yanit.GetResponseStream())
                    using (var dosya = new FileStream(gecici, FileMode.Create, FileAccess.Write, FileShare.None, 1, FileOptions.SequentialScan))
                    {
                        int n;
                        // Reading stops at end of stream. Data beyond the list size aborts the
                        // attempt at once instead of being written.
                        while ((n = ag.Read(tampon, 0, tampon.Length)) > 0)
                        {
                            IptalMi();
                            if (inen + n > g.Boyut) throw new VeriHatasi("beklenenden uzun");
                            crc = Crc32.Guncelle(crc, tampon, n);
                            dosya.Write(tampon, 0, n);
                            inen += n;
                            // The three counters advance together. On failure, the session and
                            // total counters are rolled back by this attempt's bytes.
                            Interlocked.Add(ref inenBayt, n);
                            Interlocked.Add(ref bitenBayt, n);
                            Interlocked.Add(ref yuva.Inen, n);
                        }
                    }
                    // A short body is a data error and is retried like a network error.
                    if (inen != g.Boyut) throw new VeriHatasi("eksik indi: " + inen + "/" + g.Boyut);
                    if (~crc != g.Crc) throw new VeriHatasi("crc tutmuyor");
                    // The list time is set before the move, so the installed file passes the next
                    // quick check.
                    File.SetLastWriteTimeUtc(gecici, g.Tarih);
                    Yerlestir(gecici, yol, g.Ad);
                    Interlocked.Increment(ref bitenDosya);
                    Gunluk.Yaz("indi " + g.Ad + " " + g.Boyut + " bayt, " + kronometre.ElapsedMilliseconds + " ms, deneme " + deneme);
                    return;
                }
                catch (Exception e)
                {
                    // A stop ends the download without a retry, whether it arrives as Iptal or as
                    // the request error caused by Durdur's abort.
                    if (e is Iptal || durEvent.WaitOne(0))
                        throw new Iptal();
                    Interlocked.Add(ref inenBayt, -inen);
                    Interlocked.Add(ref bitenBayt, -inen);
                    if (e is OyuncuHatasi) throw; // Yerlestir'den gelen: zaten seçkin mesaj
                    Gunluk.Yaz("indirilemedi " + g.Ad + " deneme " + deneme + ": " + e.Message);
                    if (e is UnauthorizedAccessException)
                        throw new OyuncuHatasi(g.Ad + " yazılamıyor. Oyunu Program Files dışında bir klasöre kur.");
                    // The low 16 bits of the exception's HRESULT hold the Windows error code.
                    // Codes 112 and 39 are treated as a full disk and are not retried.
                    int kod = Marshal.GetHRForException(e) & 0xFFFF;
                    if (e is IOException && (kod == 112 || kod == 39))
                        throw new OyuncuHatasi("Diskte yer kalmadı. Yer açıp Tekrar Dene'ye bas.");
                    // Five attempts in all, with waits of 2, 4, 6 and 8 seconds between them.
                    if (deneme >= DenemeSayisi)
                        throw new OyuncuHatasi(g.Ad + " indirilemedi. İnternet bağlantını kontrol edip Tekrar Dene'ye bas.");
                    Bekle(2000 * deneme);
                }
            }
        }

        // Hedef kullanımdaysa bir süre tekrar dener.
        void Yerlestir(string gecici, string hedef, string ad)
        {
            // Before each attempt it clears attributes such as read-only, then tries a replacing,
            // write-through move. It makes up to 12 attempts, 500 ms apart (about 6 seconds),
            // before reporting the file as in use.
            int son = 0;
            for (int t = 0; t < 12; t++)
            {
                if (File.Exists(hedef)) File.SetAttributes(hedef, FileAttributes.Normal);
                if (MoveFileEx(gecici, hedef, 1 | 8)) return; // MOVEFILE_REPLACE_EXISTING | WRITE_THROUGH
                // The last Windows error is kept only for the log line.
                son = Marshal.GetLastWin32Error();
                Bekle(500);
            }
            Gunluk.Yaz("yerlestirilemedi " + ad + " kod " + son);
            throw new OyuncuHatasi(ad + " kullanımda. Oyun açıksa kapat, sonra Tekrar Dene'ye bas.");
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool MoveFileEx(string eski, string yeni, uint bayrak);
    }

    // Dört durum resmi olan düğme.
    internal sealed class Dugme
    {
        public Rectangle Alan;
        public string Yazi;
        public Bitmap Normal, Uzerinde, Basili, Kapali;
        public Action Tik;
        public bool Etkin = true;
    }
}
