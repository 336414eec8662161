/*
 * Computes standard reflected CRC-32 (polynomial 0xEDB88320) checksums of byte buffers, files and
 * UTF-8 text, formats byte counts and second counts with Turkish culture and short unit labels,
 * and writes timestamped lines to one shared log file. Guncelle carries a raw running value, so
 * callers start it at 0xFFFFFFFF and invert the result, as Dosya and Metin do. Gunluk.Ac must
 * succeed before Yaz writes anything.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Caltenor
{
    // ---------------- Ortak yardımcılar ----------------
    internal static class Crc32
    {
        static readonly uint[][] T = Tablo();
        /// <summary>
        /// Row 0 holds the CRC of each single byte, and row s holds that CRC advanced through s
        /// further zero bytes, which lets Guncelle fold eight bytes per step.
        /// </summary>
        static uint[][] Tablo()
        {
            var t = new uint[8][];
            for (int k = 0; k < 8; k++) t[k] = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int j = 0; j < 8; j++) c = ((c & 1) != 0) ? (0xEDB88320u ^ (c >> 1)) : (c >> 1);
                t[0][i] = c;
            }
            for (int s = 1; s < 8; s++)
                for (int i = 0; i < 256; i++)
                    t[s][i] = (t[s - 1][i] >> 8) ^ t[0][t[s - 1][i] & 0xFF];
            return t;
        }
        public static uint Guncelle(uint c, byte[] b, int n)
        {
            uint[] t0 = T[0], t1 = T[1], t2 = T[2], t3 = T[3], t4 = T[4], t5 = T[5], t6 = T[6], t7 = T[7];
            int i = 0;
            while (i + 8 <= n)
            {
                // The first four bytes are mixed with the running CRC and looked up in the higher
                // rows because seven down to four bytes still follow them. The last four bytes use
                // the lower rows directly. Any leftover bytes (fewer than eight) go through the
                // byte-wise loop below.
                uint v = c ^ (uint)(b[i] | (b[i + 1] << 8) | (b[i + 2] << 16) | (b[i + 3] << 24));
                c = t7[v & 0xFF] ^ t6[(v >> 8) & 0xFF] ^ t5[(v >> 16) & 0xFF] ^ t4[v >> 24]
                  ^ t3[b[i + 4]] ^ t2[b[i + 5]] ^ t1[b[i + 6]] ^ t0[b[i + 7]];
                i += 8;
            }
            while (i < n) { c = t0[(c ^ b[i]) & 0xFF] ^ (c >> 8); i++; }
            return c;
        }
        public static uint Dosya(string yol, System.Threading.WaitHandle iptal = null)
        {
            uint crc = 0xFFFFFFFF;
            var buf = new byte[1024 * 1024];
            // With a FileStream buffer size of 1, .NET does no internal buffering, so reads go
            // straight into the 1 MB array.
            using (var fs = new FileStream(yol, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1, FileOptions.SequentialScan))
            {
                int n;
                while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                {
                    // A signalled handle is checked once per chunk, and Dosya then returns 0
                    // instead of a checksum.
                    if (iptal != null && iptal.WaitOne(0)) return 0;
                    crc = Guncelle(crc, buf, n);
                }
            }
            return ~crc;
        }
        public static uint Metin(string s) { var b = Encoding.UTF8.GetBytes(s); return ~Guncelle(0xFFFFFFFF, b, b.Length); }
    }

    internal static class Bicim
    {
        static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
        public static string Boyut(double b)
        {
            // The tr-TR culture uses a comma as the decimal separator, so 1.5 GB prints as "1,50
            // GB". Values under 1 MB are rounded to whole KB, so 1536 bytes prints as "2 KB".
            if (b >= 1024.0 * 1024 * 1024) return (b / (1024.0 * 1024 * 1024)).ToString("0.00", Tr) + " GB";
            if (b >= 1024.0 * 1024) return (b / (1024.0 * 1024)).ToString("0.0", Tr) + " MB";
            return (b / 1024.0).ToString("0", Tr) + " KB";
        }
        public static string Sure(double sn)
        {
            // Values under one second still show as "1 sn". For example, 125 seconds gives "2 dk 5
            // sn".
            if (sn < 60) return Math.Max(1, (int)sn) + " sn";
            if (sn < 3600) return (int)(sn / 60) + " dk " + (int)(sn % 60) + " sn";
            return (int)(sn / 3600) + " sa " + (int)((sn % 3600) / 60) + " dk";
        }
    }

    // Günlük dosyasına yazma ve kapatma kilitlidir.
    internal static class Gunluk
    {
        static readonly object Kilit = new object();
        static StreamWriter yazici;
        public static void Ac(string yol)
        {
            for (int i = 0; i < 20 && yazici == null; i++) // dosya meşgulse kısa aralıklarla yeniden dener; okunabilirlik için paylaşımlı
                try
                {
                    yazici = new StreamWriter(new FileStream(yol, FileMode.Create, FileAccess.Write, FileShare.Read), Encoding.UTF8) { AutoFlush = true };
                }
                catch (IOException) { Thread.Sleep(100); }
                catch (Exception) { break; }
        }
        public static void Kapat()
        {
            lock (Kilit) { if (yazici != null) yazici.Dispose(); yazici = null; }
        }
        public static void Yaz(string s)
        {
            lock (Kilit) try { if (yazici != null) yazici.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + s); } catch (Exception) { }
        }
    }

    internal enum Asama { Baglaniyor, Kontrol, Indirme, Bakim, Hazir, Hata, YenidenBasliyor }
}
