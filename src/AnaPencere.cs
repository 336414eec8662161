/*
 * Draws a borderless, fixed-size window entirely from an embedded background image, with image
 * buttons, two progress bars, six status lines and a scrollable news panel. A 40 ms UI-thread
 * timer polls the motor's state and byte counters, rebuilds the text lines, eases the bar ratios
 * toward their targets, and invalidates a region only when its content changed. OnPaint then
 * redraws from those fields. News text is fetched on a background thread and handed over through a
 * volatile string, which the timer renders into a cached bitmap. Layout constants are 96-DPI
 * design units and go through F or Fiziksel before they touch device pixels.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace Caltenor
{
    /// <summary>Tek pencere: resmi arayuz. Metinler resmin uzerine cizilir, dugmelerin alanlari ve resimleri resmin pikselleriyle hizali.</summary>
    sealed class AnaPencere : Form
    {
        /// <summary>
        /// Client size in design units; every other position is on this grid and is multiplied by
        /// olcek when drawn.
        /// </summary>
        const int Gen = 839, Yuk = 571;
        /// <summary>
        /// News panel rectangle in design units. HaberCiz renders at width HaberG, and OnPaint and
        /// OnMouseWheel use the same rectangle for display and for the scroll limit.
        /// </summary>
        const int HaberX = 440, HaberY = 168, HaberG = 385, HaberYuk = 232;
        /// <summary>
        /// Left edge and full width of both bars. BarG also sets the resolution at which Tik
        /// decides whether a bar moved by a visible pixel.
        /// </summary>
        const int BarX = 178, BarG = 640;

        static readonly Color CAcik = Color.FromArgb(0xDB, 0xE6, 0xF5);
        static readonly Color CSoluk = Color.FromArgb(0x9F, 0xB7, 0xD9);
        static readonly Color CKoyu = Color.FromArgb(0x5F, 0x76, 0x96);
        static readonly Color CUyari = Color.FromArgb(0xFF, 0xCF, 0x6E);
        static readonly Color CHata = Color.FromArgb(0xFF, 0x7B, 0x72);
        static readonly Color CTamam = Color.FromArgb(0x7E, 0xE7, 0x87);
        static readonly Color CHaber = Color.FromArgb(0x0A, 0x10, 0x1C);
        static readonly Color CIz = Color.FromArgb(0x1A, 0x26, 0x3C);

        readonly Motor motor;
        /// <summary>
        /// Install folder: the pack check, config.exe and the game executable are all resolved
        /// against it.
        /// </summary>
        readonly string kok;
        /// <summary>
        /// DPI factor, fixed once in the constructor and used by F, DugmeBul and every
        /// ScaleTransform.
        /// </summary>
        readonly float olcek;

        /// <summary>
        /// Built once at startup in premultiplied format; arka is already the physical client size,
        /// so OnPaint copies it without scaling.
        /// </summary>
        readonly Bitmap arka, cubukDosya, cubukToplam;
        readonly List<Dugme> dugmeler = new List<Dugme>();
        readonly Dugme basla, onar, ayarlar;

        /// <summary>
        /// A Forms timer fires on the UI thread, so Tik can read and write the drawing fields
        /// without locking.
        /// </summary>
        readonly System.Windows.Forms.Timer saat = new System.Windows.Forms.Timer { Interval = 40 };   // akici cubuk icin
        readonly Stopwatch kronometre = Stopwatch.StartNew();
        readonly Font yazi = new Font("Segoe UI", 12f, FontStyle.Regular, GraphicsUnit.Pixel);
        readonly Font kalin = new Font("Segoe UI", 12f, FontStyle.Bold, GraphicsUnit.Pixel);
        readonly SolidBrush izFirca = new SolidBrush(CIz);
        /// <summary>
        /// The six lines last drawn. Tik compares them with freshly built ones to detect change,
        /// and OnPaint draws them by index.
        /// </summary>
        string[] satir = { "", "", "", "", "", "" };
        Color durumRenk = CAcik;

        /// <summary>
        /// Hovered and pressed buttons, compared by reference in OnPaint to pick each button's
        /// image.
        /// </summary>
        Dugme uzerinde, basili;
        /// <summary>
        /// Rendered news in physical pixels; haberKayma is its vertical scroll offset in the same
        /// pixels.
        /// </summary>
        Bitmap haber;
        int haberKayma;
        /// <summary>
        /// Written by the background thread and consumed by Tik, which sets it back to null after
        /// rendering.
        /// </summary>
        volatile string haberMetni;

        double dosyaOran, toplamOran;        // ekranda gorunen
        double dosyaHedef, toplamHedef;      // motorun soyledigi
        /// <summary>
        /// Smoothed download rate in bytes per second; sonZaman and sonInen are the time and byte
        /// count at the last rate sample.
        /// </summary>
        double hiz;
        double sonZaman;
        long sonInen;

        /// <summary>
        /// Sets up the window style, computes the scale, loads bitmaps and creates the buttons.
        /// Work that needs a visible window waits for OnShown.
        /// </summary>
        public AnaPencere(Motor motor, string kok)
        {
            this.motor = motor;
            this.kok = kok;

            Text = Ayar.Ad;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = CHaber;
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch (Exception) { } // ikon opsiyonel; yoksa varsayilana kalsin

            // resmi olceklenmeden basabilmek icin pencereyi ekranin DPI'ina gore acalim
            using (Graphics g = CreateGraphics()) olcek = g.DpiX / 96f;
            Rectangle isEkrani = Screen.PrimaryScreen.WorkingArea;
            if (Gen * olcek > isEkrani.Width || Yuk * olcek > isEkrani.Height) olcek = 1;  // sigmiyorsa ayarlardaki buyutmeye guvenelim
            // At 144 DPI olcek is 1.5, so F(839)=1258.5 and F(571)=856.5, which Math.Round takes
            // to the even 1258 by 856.
            ClientSize = new Size(F(Gen), F(Yuk));

            // Needs olcek to be final first, because ArkaHazirla sizes its canvas with F.
            arka = ArkaHazirla();
            cubukDosya = Gorsel("sub_progress");
            cubukToplam = Gorsel("total_progress");

            // Coordinates are design units. Each button's area takes its size from its up image
            // and is drawn under the paint scale transform.
            Ekle(767, 10, "minimize", "", delegate { WindowState = FormWindowState.Minimized; });
            // Places the button 42 units from the right edge. Close leads to OnFormClosed, which
            // stops the motor.
            Ekle(Gen - 42, 10, "quit", "", Close);

            Ekle(20, 527, "account", "Site", delegate { Ac(Ayar.Site); });
            ayarlar = Ekle(112, 527, "option", "Ayarlar", AyarlariAc);
            Ekle(204, 527, "option", "Discord", delegate { Ac(Ayar.Discord); });
            // Onar passes true to motor.Baslat, whereas the startup and retry paths pass false.
            onar = Ekle(580, 527, "start", "Onar", delegate { motor.Baslat(true); });
            basla = Ekle(702, 527, "start", "Oyunu Başlat", Baslat);

            // The timer is started only in OnShown, after the first-install check has passed.
            saat.Tick += delegate { Tik(); };
        }

        /// <summary>
        /// Design units to physical pixels, rounded; at olcek 1.25, F(21)=26.25 becomes 26.
        /// </summary>
        int F(float v) { return (int)Math.Round(v * olcek); }
        /// <summary>
        /// Converts a design rectangle for Invalidate. At 1.5 the news rectangle becomes left 659,
        /// top 251, right 1240 (825*1.5=1237.5, rounded to 1238, plus 2) and bottom 602.
        /// </summary>
        Rectangle Fiziksel(Rectangle r)
        {
            // birer tampon: olcekleme yuvarlamasi yuzunden kenarda kalan pikseller de guncellensin
            return Rectangle.FromLTRB(F(r.Left) - 1, F(r.Top) - 1, F(r.Right) + 2, F(r.Bottom) + 2);
        }

        /// <summary>
        /// Window and class style bits are read only when the handle is created, so changing them
        /// later has no effect.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.Style |= 0x000A0000;                    // minimize + sistem menusu. Boyutlandirma yok
                cp.ClassStyle |= 0x00020000;               // sinif golgesi: bordersiz pencereye standart golge
                return cp;
            }
        }

        /// <summary>
        /// Loads the embedded gorsel.&lt;ad&gt;.png and copies it into a 32bpp premultiplied
        /// bitmap. SourceCopy writes its alpha exactly rather than blending it over the empty
        /// canvas. The decoded original is disposed, and the caller owns the copy.
        /// </summary>
        static Bitmap Gorsel(string ad)
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("gorsel." + ad + ".png"))
            using (Bitmap ham = new Bitmap(s))
            {
                Bitmap kaynak = new Bitmap(ham.Width, ham.Height, PixelFormat.Format32bppPArgb);
                using (Graphics g = Graphics.FromImage(kaynak))
                {
                    g.CompositingMode = CompositingMode.SourceCopy;
                    g.DrawImage(ham, 0, 0, ham.Width, ham.Height);
                }
                return kaynak;
            }
        }

        /// <summary>
        /// Scales the background once, bicubic, to the physical client size, so every paint is a
        /// plain pixel copy. The unscaled source is disposed.
        /// </summary>
        Bitmap ArkaHazirla()
        {
            using (Bitmap kaynak = Gorsel("caltenor_arka"))
            {
                Bitmap tuval = new Bitmap(F(Gen), F(Yuk), PixelFormat.Format32bppPArgb);
                using (Graphics g = Graphics.FromImage(tuval))
                {
                    g.CompositingMode = CompositingMode.SourceCopy;
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    g.DrawImage(kaynak, 0, 0, tuval.Width, tuval.Height);
                }
                return tuval;
            }
        }

        /// <summary>
        /// Up and down images must be embedded; hover and disabled images fall back to Normal, so
        /// every button from here has four usable bitmaps. The order of addition is also the
        /// hit-test order in DugmeBul.
        /// </summary>
        Dugme Ekle(int x, int y, string gorsel, string metin, Action tik)
        {
            Dugme d = new Dugme();
            d.Yazi = metin;
            d.Tik = tik;
            d.Normal = Gorsel("btn_" + gorsel + "_up");
            d.Basili = Gorsel("btn_" + gorsel + "_dn");
            Assembly asm = Assembly.GetExecutingAssembly();
            // rollover/disabled gorseli gomulu ise onu kullanir, yoksa normal gorsel
            d.Uzerinde = asm.GetManifestResourceInfo("gorsel.btn_" + gorsel + "_on.png") != null
                ? Gorsel("btn_" + gorsel + "_on") : d.Normal;
            d.Kapali = asm.GetManifestResourceInfo("gorsel.btn_" + gorsel + "_ds.png") != null
                ? Gorsel("btn_" + gorsel + "_ds") : d.Normal;
            d.Alan = new Rectangle(x, y, d.Normal.Width, d.Normal.Height);
            dugmeler.Add(d);
            return d;
        }

        /// <summary>
        /// Runs once the window is visible, so the prompt can be owned by it. If the prompt is
        /// declined, the form closes before the news thread, the motor or the timer starts.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Closing here still runs OnFormClosed, which calls motor.Durdur even though the motor
            // was not started.
            if (!IlkKurulumOnayi()) { Close(); return; }
            Thread th = new Thread(HaberAl) { IsBackground = true };
            th.Start();
            motor.Baslat(false);
            saat.Start();
        }

        // Caltenor'yi rastgele yere koyduysa once sorsun: oyun buraya kurulacak, bas basa baska dosya varsa karismasin diye
        bool IlkKurulumOnayi()
        {
            if (Directory.Exists(Path.Combine(kok, "pack"))) return true;   // daha once bu klasore kurulmus: sormaya gerek yok
            if (Program.BurayaKurOnaylandi) return true;                        // daha once sordu

            // Files and folders both count.
            int baskaDosya = 0;
            string beniKendi = Path.GetFileName(Application.ExecutablePath);
            foreach (string y in Directory.GetFileSystemEntries(kok))
            {
                string ad = Path.GetFileName(y);
                // The updater itself and copies whose names start with it or with "Caltenor_" do
                // not count as other files.
                if (ad.StartsWith(beniKendi, StringComparison.OrdinalIgnoreCase)) continue;
                if (ad.StartsWith("Caltenor_", StringComparison.OrdinalIgnoreCase)) continue;   // bizden kopyalar
                baskaDosya++;
            }
            // A folder that is empty, or holds only the updater and its copies, needs no prompt.
            if (baskaDosya == 0) return true;

            // The default button is No, so pressing Enter declines.
            DialogResult r = MessageBox.Show(this,
                "Oyun şu klasöre kurulacak:\n\n" + kok + "\n\nBu klasörde başka dosyalar var. Oyun için boş bir klasör açıp " + beniKendi +
                " dosyasını oraya taşıman daha iyi olur.\n\nYine de buraya kurulsun mu?",
                Ayar.Ad, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2);
            // hayir denirse motor cagrilmiyor; bir sonraki acilista yine sorar
            return r == DialogResult.Yes;
        }

        // Sunucudan gelir; arka planda calisir, pencere beklemez. Alinamazsa sabit bir metin gosterilir
        void HaberAl()
        {
            // Runs on its own thread and only assigns haberMetni; Tik renders it on the UI thread.
            // Both the connect and read timeouts are 15 seconds.
            try
            {
                // When ayar.txt sets pack, Yukle guarantees a trailing slash, so the file name is
                // appended directly.
                HttpWebRequest istek = (HttpWebRequest)WebRequest.Create(Ayar.Pack + "haberler.txt");
                istek.Timeout = istek.ReadWriteTimeout = 15000;
                istek.UserAgent = Ayar.Ad + "Guncelleyici/" + Ayar.Surum;
                using (WebResponse yanit = istek.GetResponse())
                using (StreamReader sr = new StreamReader(yanit.GetResponseStream(), System.Text.Encoding.UTF8))
                    haberMetni = sr.ReadToEnd();
            }
            catch (Exception e)
            {
                Gunluk.Yaz("haberler alinamadi: " + e.Message);
                // The fallback uses the same markup as the server text: a heading line and a
                // quoted line.
                haberMetni = "# " + Ayar.Ad + "\n> Haberler şu an alınamadı.";
            }
        }

        /// <summary>
        /// Renders line-based markup into a tall scratch bitmap at physical scale, crops it to the
        /// height used, and replaces haber after disposing the old one. It must run on the UI
        /// thread, because OnPaint reads haber.
        /// </summary>
        void HaberCiz(string metin)
        {
            const int genislik = HaberG - 28;      // kaydirma cubugu icin pay
            using (Font bas = new Font("Segoe UI", 17, FontStyle.Bold, GraphicsUnit.Pixel))
            using (Font alt = new Font("Segoe UI", 13, FontStyle.Bold, GraphicsUnit.Pixel))
            using (Font govde = new Font("Segoe UI", 11, FontStyle.Regular, GraphicsUnit.Pixel))
            using (Bitmap tuval = new Bitmap(F(HaberG), 8192, PixelFormat.Format32bppPArgb))
            using (Graphics g = Graphics.FromImage(tuval))
            using (Pen ince = new Pen(Color.FromArgb(39, 56, 79)))
            {
                g.Clear(CHaber);
                g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                // cizimi ekran olcegine alip, satir konumlarini da olcege getiriyoruz: pikseller control olcegiyle hizali kalir
                g.ScaleTransform(olcek, olcek);

                // Top of the next line in design units, starting with a 10-unit margin.
                float dy = 10;
                foreach (string s in metin.Replace("\r", "").Split('\n'))
                {
                    string k = s.TrimEnd();
                    // Blank lines draw nothing and add 4 units of spacing.
                    if (k == "") { dy += 4; continue; }
                    // Stops before overrunning the 8192-pixel canvas; at olcek 2 this happens once
                    // dy passes 8192/2-80=4016.
                    if (dy > 8192 / olcek - 80) break;
                    // Plain lines use the 12 px field font, the light colour and a 14-unit indent.
                    // Prefixes "## ", "# ", "> " and "- " switch to subheading, heading, dim small
                    // text or a bullet with a dot and a 30-unit indent.
                    Font f = yazi; Color renk = CAcik; float girinti = 14;
                    if (k.StartsWith("## ")) { k = k.Substring(3); f = alt; renk = Color.FromArgb(0x8F, 0xC1, 0xFF); dy += 4; }
                    else if (k.StartsWith("# ")) { k = k.Substring(2); f = bas; renk = Color.White; }
                    else if (k.StartsWith("> ")) { k = k.Substring(2); f = govde; renk = CSoluk; }
                    else if (k.StartsWith("- ")) { using (SolidBrush u = new SolidBrush(CAcik)) g.FillEllipse(u, 18, dy + 7, 4, 4); k = k.Substring(2); girinti = 30; }

                    // The right edge stays at 14+genislik whatever the indent: 357 wide for plain
                    // text, 341 for bullets.
                    float yer = 14 + genislik - girinti;
                    // Measuring with a width limit returns the wrapped height, so dy advances past
                    // every wrapped row.
                    SizeF olc = g.MeasureString(k, f, (int)yer);
                    using (SolidBrush firca = new SolidBrush(renk))
                        g.DrawString(k, f, firca, new RectangleF(girinti, dy, yer, olc.Height + 2));
                    dy += olc.Height + 2;
                    // Subheadings get a thin rule under them plus 4 more units.
                    if (f == alt) { g.DrawLine(ince, 14, dy, 14 + genislik, dy); dy += 4; }
                }
                // tuvalin yalnizca dolu kismini al
                int icerik = F(Math.Max(dy + 8, HaberYuk));
                // The crop is never shorter than the panel, so OnPaint always has a full panel to
                // copy, and OnMouseWheel derives its limit from haber.Height.
                Bitmap kirpik = tuval.Clone(new Rectangle(0, 0, tuval.Width, icerik), PixelFormat.Format32bppPArgb);
                if (haber != null) haber.Dispose();
                haber = kirpik;
            }
            // New content starts at the top.
            haberKayma = 0;
        }

        // ------------------------------------------------------------ gosterim

        void Tik()
        {
            // Called every 40 ms. A YenidenBasliyor state closes the window, which also stops the
            // motor in OnFormClosed.
            if (motor.Durum == Asama.YenidenBasliyor) { Close(); return; }
            // Pending news is rendered once, cleared, and only the panel is repainted.
            if (haberMetni != null) { HaberCiz(haberMetni); haberMetni = null; this.Invalidate(Fiziksel(new Rectangle(HaberX, HaberY, HaberG, HaberYuk))); }

            string[] yazi = YaziHazirla();
            bool degisen = false;
            // String != compares content, so identical text rebuilt each tick does not count as a
            // change.
            for (int i = 0; i < yazi.Length; i++) if (yazi[i] != satir[i]) degisen = true;
            satir = yazi;

            // cubuk her zaman gorunenden hedefe dogru gider
            double oncekiDosya = dosyaOran, oncekiToplam = toplamOran;
            dosyaOran = Yaklas(dosyaOran, dosyaHedef);
            toplamOran = Yaklas(toplamOran, toplamHedef);
            // Repaints only when a bar crosses a whole unit of its 640 width: going from 0.5000 to
            // 0.5010 gives 320 both times, so nothing is invalidated.
            if ((int)(oncekiDosya * BarG) != (int)(dosyaOran * BarG) || (int)(oncekiToplam * BarG) != (int)(toplamOran * BarG)) degisen = true;

            // One rectangle covering both bars and the text rows in the bottom band.
            if (degisen) this.Invalidate(Fiziksel(new Rectangle(16, 418, 808, 100)));

            // Start is enabled when the motor is ready and on error. On error its label changes,
            // and Baslat restarts the motor instead of launching the game.
            DugmeDurumu(basla, motor.Durum == Asama.Hazir || motor.Durum == Asama.Hata, motor.Durum == Asama.Hata ? "Tekrar Dene" : "Oyunu Başlat");
            DugmeDurumu(onar, motor.Durum == Asama.Hazir, onar.Yazi);
            // config.exe is checked on every tick, so the button reacts if the file appears or
            // disappears.
            DugmeDurumu(ayarlar, motor.Durum == Asama.Hazir && File.Exists(Path.Combine(kok, "config.exe")), ayarlar.Yazi);
        }

        /// <summary>
        /// Each call closes 30% of the remaining gap: from 0 toward 1 it goes 0.3, 0.51, 0.657. A
        /// backward target, or a gap under 0.002, is taken at once.
        /// </summary>
        static double Yaklas(double simdi, double hedef)
        {
            if (hedef < simdi || hedef - simdi < 0.002) return hedef;   // geri sarma / dosya degisimi olunca aniden zipla
            return simdi + (hedef - simdi) * 0.3;                       // ustel yaklasim: hem akici hem de geride kalmaz
        }

        /// <summary>
        /// Invalidates only when the enabled flag or the label actually changes, so steady ticks
        /// cause no button repaint.
        /// </summary>
        void DugmeDurumu(Dugme d, bool etkin, string metin)
        {
            if (d.Etkin == etkin && d.Yazi == metin) return;
            d.Etkin = etkin; d.Yazi = metin;
            this.Invalidate(Fiziksel(d.Alan));
        }

        /// <summary>
        /// Builds the six lines and, as side effects, sets toplamHedef, dosyaHedef and durumRenk,
        /// which Tik and OnPaint then use.
        /// </summary>
        string[] YaziHazirla()
        {
            // indirirken anlik hiz ve kalan tahmini: son ~0,5 sn'deki alinan veriden
            double su = kronometre.Elapsed.TotalSeconds;
            long inen = motor.InenBayt;
            // The rate is updated at most every half second. The first sample is taken as is;
            // after that, a rate of 1,000,000 and a sample of 2,000,000 give 1,300,000.
            if (su - sonZaman >= 0.5)
            {
                // A falling byte count gives a zero sample rather than a negative one.
                double h = Math.Max(0, inen - sonInen) / (su - sonZaman);
                hiz = hiz <= 0 ? h : hiz * 0.7 + h * 0.3;
                sonZaman = su; sonInen = inen;
            }

            long toplam = motor.ToplamBayt, tamam = motor.BitenBayt;
            // A zero total gives 0 instead of dividing by zero, and the ratio is capped at 1.
            toplamHedef = toplam > 0 ? Math.Min(1, tamam / (double)toplam) : 0;

            // The first line defaults to the motor's own text; the Indirme and Bakim branches
            // replace it.
            string satir1 = motor.Yazi, satir2 = "", satir3 = "", satir5 = "";
            durumRenk = CAcik;
            string dosyaYazisi = "Dosya";

            Asama durum = motor.Durum;
            if (durum == Asama.Indirme)
            {
                // The file bar follows the named slot with the largest Boyut.
                Yuva enBuyuk = EnBuyuk();
                if (enBuyuk != null)
                {
                    satir1 = "İndiriliyor: " + Path.GetFileName(enBuyuk.Ad);
                    // Interlocked.Read keeps the 64-bit counter from tearing when it is read in a
                    // 32-bit process.
                    dosyaHedef = enBuyuk.Boyut > 0 ? Math.Min(1, Interlocked.Read(ref enBuyuk.Inen) / (double)enBuyuk.Boyut) : 0;
                    dosyaYazisi = "Dosya %" + (int)(dosyaHedef * 100);
                }
                satir2 = Bicim.Boyut(tamam) + " / " + Bicim.Boyut(toplam) + "   ·   " + motor.BitenDosya + "/" + motor.ToplamDosya + " dosya";
                satir3 = "Hız: " + Bicim.Boyut(hiz) + "/sn";
                // The remaining time is shown only above 1024 B/s, and is the remaining bytes
                // divided by the smoothed rate.
                if (hiz > 1024) satir5 = "Kalan süre: " + Bicim.Sure((toplam - tamam) / hiz);
            }
            else if (durum == Asama.Kontrol)
            {
                // Because Yaklas snaps backward, the file bar jumps straight to empty while
                // checking.
                dosyaHedef = 0;
            }
            else if (durum == Asama.Bakim)
            {
                satir1 = "Sunucu bakımda." + (motor.BakimMesaj.Length > 0 ? " " + motor.BakimMesaj : "");
                if (motor.BakimBitis.Length > 0) satir2 = "Bitiş: " + motor.BakimBitis;
                satir3 = "Bakım bitince güncelleme kendiliğinden başlar.";
                durumRenk = CUyari;
            }
            else if (durum == Asama.Hazir)
            {
                // A ready state fills both bars whatever the counters say.
                dosyaHedef = 1; toplamHedef = 1;
                durumRenk = CTamam;
            }
            else if (durum == Asama.Hata)
            {
                durumRenk = CHata;
            }

            // Index order is fixed: status, sizes, file label, total label, speed, remaining time.
            // OnPaint draws them by these indexes.
            return new[] { satir1, satir2, dosyaYazisi, "Toplam %" + (int)(toplamHedef * 100), satir3, satir5 };
        }

        /// <summary>
        /// Ignores slots with a null Ad. On equal sizes the first one stays, because the comparison
        /// is strict, and it returns null when no slot qualifies.
        /// </summary>
        Yuva EnBuyuk()
        {
            Yuva en = null;
            foreach (Yuva y in motor.Yuvalar)
                if (y.Ad != null && (en == null || y.Boyut > en.Boyut)) en = y;
            return en;
        }

        // ------------------------------------------------------------ cizim

        protected override void OnPaint(PaintEventArgs e)
        {
            // Background and news are drawn in physical pixels before the scale transform; text,
            // bars and buttons after it, in design units.
            Graphics g = e.Graphics;
            Rectangle kirli = e.ClipRectangle;

            // The background is opaque, so it is drawn over the dirty rectangle with no prior
            // clear (SourceCopy here leaves Mono's double buffer blank on a full repaint).
            g.DrawImage(arka, kirli, kirli.X, kirli.Y, kirli.Width, kirli.Height, GraphicsUnit.Pixel);

            // The news panel in physical pixels, matching the width the news bitmap was rendered
            // at.
            Rectangle haberAlanı = new Rectangle(F(HaberX), F(HaberY), F(HaberG), F(HaberYuk));
            if (haber != null && haberAlanı.IntersectsWith(kirli))
            {
                // Copies a panel-sized window out of haber, starting haberKayma rows down.
                g.DrawImage(haber, haberAlanı, new Rectangle(0, haberKayma, haberAlanı.Width, haberAlanı.Height), GraphicsUnit.Pixel);
                if (haber.Height > haberAlanı.Height)
                {
                    // The thumb is proportional to the visible fraction: a 232-pixel panel over
                    // 464 pixels of content gives a 116-pixel thumb at half the panel's offset
                    // ratio.
                    int cubukYuksekligi = haberAlanı.Height * haberAlanı.Height / haber.Height;
                    int cubukY = haberAlanı.Top + haberKayma * haberAlanı.Height / haber.Height;
                    using (SolidBrush c = new SolidBrush(Color.FromArgb(48, 70, 98))) g.FillRectangle(c, haberAlanı.Right - 4, cubukY, 3, cubukYuksekligi);
                }
            }

            // From here on, coordinates are design units.
            g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
            g.ScaleTransform(olcek, olcek);

            // sayilar saga yaslanir, boylece yuzdeler degistikce duz bir sag sinir kalir
            Yaz(g, satir[0], yazi, durumRenk, 20, 424, false);
            // For right-aligned text, x is the right edge.
            Yaz(g, satir[1], yazi, CSoluk, 819, 424, true);
            Yaz(g, satir[2], yazi, CAcik, 20, 447, false);
            Cubuk(g, cubukDosya, 449, dosyaOran);
            Yaz(g, satir[3], yazi, CAcik, 20, 473, false);
            Cubuk(g, cubukToplam, 475, toplamOran);
            Yaz(g, satir[4], yazi, CSoluk, 20, 500, false);
            Yaz(g, satir[5], yazi, CSoluk, BarX, 500, false);
            Yaz(g, "v" + Ayar.Surum, yazi, CKoyu, 819, 500, true);

            foreach (Dugme d in dugmeler)
            {
                // Disabled beats pressed, and pressed beats hover.
                Bitmap b = !d.Etkin ? d.Kapali : d == basili ? d.Basili : d == uzerinde ? d.Uzerinde : d.Normal;
                g.DrawImage(b, d.Alan);   // gorsel zaten alaninin boyutunda
                // Buttons with an empty label show only their image.
                if (d.Yazi.Length == 0) continue;
                Color renk = d.Etkin ? CAcik : CKoyu;
                using (SolidBrush f = new SolidBrush(renk))
                using (StringFormat bicim = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    g.DrawString(d.Yazi, kalin, f, new RectangleF(d.Alan.X, d.Alan.Y, d.Alan.Width, d.Alan.Height), bicim);
            }
        }

        /// <summary>
        /// Skips null or empty text and draws a single line, trimmed with an ellipsis.
        /// Right-aligned text sits in a 420-wide box ending at x; otherwise the box is 800 wide and
        /// starts at x, and both boxes are 20 high.
        /// </summary>
        static void Yaz(Graphics g, string s, Font f, Color c, int x, int y, bool sagaYasli)
        {
            if (string.IsNullOrEmpty(s)) return;
            using (SolidBrush firca = new SolidBrush(c))
            using (StringFormat bicim = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
            {
                if (sagaYasli)
                {
                    bicim.Alignment = StringAlignment.Far;
                    g.DrawString(s, f, firca, new RectangleF(x - 420, y, 420, 20), bicim);
                }
                else
                {
                    g.DrawString(s, f, firca, new RectangleF(x, y, 800, 20), bicim);
                }
            }
        }

        // cubugun izi boydan boya, dolan kisim gorselin soldan orana gore kesilen parcasi
        void Cubuk(Graphics g, Bitmap cubuk, int y, double oran)
        {
            g.FillRectangle(izFirca, BarX, y, BarG, cubuk.Height);
            // At ratio 0.25, 160 of 640 columns are filled. The image's leftmost columns are
            // copied unscaled rather than stretched.
            int dolu = (int)Math.Round(BarG * oran);
            if (dolu > 0) g.DrawImage(cubuk, new Rectangle(BarX, y, dolu, cubuk.Height), new Rectangle(0, 0, dolu, cubuk.Height), GraphicsUnit.Pixel);
        }

        /// <summary>
        /// Divides the physical client point by olcek and truncates it to design units. The first
        /// button in dugmeler that contains it wins, and null means none.
        /// </summary>
        Dugme DugmeBul(Point p)
        {
            Point ic = new Point((int)(p.X / olcek), (int)(p.Y / olcek));
            foreach (Dugme d in dugmeler) if (d.Alan.Contains(ic)) return d;
            return null;
        }

        // pencere ust seritten (dugmeler disinda) tutulup tasinabilsin
        protected override void WndProc(ref Message m)
        {
            // The base computes the hit test first; client hits (1) in the top strip away from
            // buttons are then reported as caption (2), so Windows drags the window from there.
            base.WndProc(ref m);
            const int NCHITTEST = 0x0084;
            if (m.Msg == NCHITTEST && (int)m.Result == 1)                // istemci alani
            {
                // LParam holds screen coordinates as two signed 16-bit halves; the short casts
                // keep negative values on monitors left of or above the primary one.
                Point fare = PointToClient(new Point((short)((long)m.LParam & 0xFFFF), (short)((long)m.LParam >> 16 & 0xFFFF)));
                if (fare.Y < F(160) && DugmeBul(fare) == null)            // ust serit: baslik cubugu gibi davransin
                    m.Result = (IntPtr)2;
            }
        }

        /// <summary>
        /// Acts only when the hovered button changes: it repaints the old and new areas and shows a
        /// hand cursor over enabled buttons only.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            Dugme d = DugmeBul(e.Location);
            if (d != uzerinde)
            {
                if (uzerinde != null) this.Invalidate(Fiziksel(uzerinde.Alan));
                uzerinde = d;
                if (d != null) this.Invalidate(Fiziksel(d.Alan));
                this.Cursor = d != null && d.Etkin ? Cursors.Hand : Cursors.Default;
            }
            base.OnMouseMove(e);
        }

        /// <summary>
        /// Clears the hover so no button stays highlighted after the pointer leaves.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e)
        {
            if (uzerinde != null) this.Invalidate(Fiziksel(uzerinde.Alan));
            uzerinde = null;
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            Dugme d = DugmeBul(e.Location);
            // Only a left press on an enabled button is recorded.
            if (e.Button == MouseButtons.Left && d != null && d.Etkin) { basili = d; this.Invalidate(Fiziksel(d.Alan)); }
            base.OnMouseDown(e);
        }

        /// <summary>
        /// The action runs only if the release lands on the same button and it is still enabled, so
        /// dragging off cancels. basili is cleared first, so the repaint shows the button released.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            Dugme eski = basili;
            basili = null;
            if (eski != null)
            {
                this.Invalidate(Fiziksel(eski.Alan));
                if (DugmeBul(e.Location) == eski && eski.Etkin) eski.Tik();
            }
            base.OnMouseUp(e);
        }

        // haberler tekerlekle kaydirilir
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            if (haber == null) return;
            // With 600 pixels of content and a 232-pixel panel the limit is 368, and each event
            // moves F(40) pixels.
            int sinir = Math.Max(0, haber.Height - F(HaberYuk));
            // Only the sign of Delta is used, so a positive wheel delta moves one full step up,
            // toward the top, and the result is clamped to 0..sinir.
            haberKayma = Math.Max(0, Math.Min(sinir, haberKayma - Math.Sign(e.Delta) * F(40)));
            this.Invalidate(Fiziksel(new Rectangle(HaberX, HaberY, HaberG, HaberYuk)));
        }

        /// <summary>
        /// In the error state this retries the motor. Otherwise it starts the game from kok with
        /// kok as the working folder and closes. A failed launch is logged and shown, and the
        /// window stays open.
        /// </summary>
        void Baslat()
        {
            if (motor.Durum == Asama.Hata) { motor.Baslat(false); return; }
            try
            {
                Process.Start(new ProcessStartInfo { FileName = Path.Combine(kok, motor.OyunDosyasi), WorkingDirectory = kok, UseShellExecute = false });
                Close();
            }
            catch (Exception e)
            {
                Gunluk.Yaz("oyun acilamadi: " + e.Message);
                MessageBox.Show(this, "Oyun açılamadı: " + e.Message, Ayar.Ad, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// A failure here is only logged; the user gets no message.
        /// </summary>
        void AyarlariAc()
        {
            try { Process.Start(new ProcessStartInfo { FileName = Path.Combine(kok, "config.exe"), WorkingDirectory = kok, UseShellExecute = false }); }
            catch (Exception e) { Gunluk.Yaz("ayarlar acilamadi: " + e.Message); }
        }

        /// <summary>
        /// Shell execution opens the address with its default handler; failures are only logged.
        /// </summary>
        static void Ac(string adres)
        {
            try { Process.Start(new ProcessStartInfo { FileName = adres, UseShellExecute = true }); }
            catch (Exception e) { Gunluk.Yaz("adres acilamadi: " + e.Message); }
        }

        /// <summary>
        /// Stops the timer first so Tik cannot run against a closing form, then stops the motor.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            saat.Stop();
            motor.Durdur();                 // indirme hemen kesilsin
            base.OnFormClosed(e);
        }
    }
}
