// Yama sunucusu yerine (stubs): <klasör>'ün dosyalarını 127.0.0.1:<port>'ta her istekte olduğu gibi sunar.
// Olmayan "<dizin>/crclist" o anda <klasör>/<dizin> altındaki dosyalardan hesaplanır,
// olmayan "<yol>.lz" için <klasör>/<yol>'un kendi baytları gider; gerisi 404.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace Caltenor.Sunucu
{
    /// <summary>
    /// Baslat starts the listener and a background accept loop that hands each request to the
    /// thread pool, then returns the listener. A caller stops the server by closing the listener:
    /// GetContext then throws and the loop ends. Main runs the server without end for the folder
    /// and port given on the command line.
    /// </summary>
    public static class YamaSunucusu
    {
        static void Main(string[] args)
        {
            Baslat(args[0], int.Parse(args[1]));
            Console.WriteLine("sunucu: " + Path.GetFullPath(args[0]) + " -> http://127.0.0.1:" + args[1] + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Baslat(string klasor, int port)
        {
            var dinleyici = new HttpListener();
            dinleyici.Prefixes.Add("http://127.0.0.1:" + port + "/");
            dinleyici.Start();
            new Thread(() =>
            {
                while (dinleyici.IsListening)
                {
                    HttpListenerContext c;
                    try { c = dinleyici.GetContext(); } catch (Exception) { return; }
                    ThreadPool.QueueUserWorkItem(_ => Yanitla(klasor, c));
                }
            }) { IsBackground = true }.Start();
            return dinleyici;
        }

        static void Yanitla(string klasor, HttpListenerContext c)
        {
            try
            {
                string yol = Path.Combine(klasor, Uri.UnescapeDataString(c.Request.Url.AbsolutePath).TrimStart('/'));
                string dizin = Path.GetDirectoryName(yol), kaynak = yol.EndsWith(".lz") ? yol.Substring(0, yol.Length - 3) : null;
                byte[] veri = null;
                if (File.Exists(yol)) veri = File.ReadAllBytes(yol);
                else if (Path.GetFileName(yol) == "crclist" && Directory.Exists(dizin)) veri = Encoding.UTF8.GetBytes(Liste(dizin));
                else if (kaynak != null && File.Exists(kaynak)) veri = File.ReadAllBytes(kaynak);
                if (veri == null) c.Response.StatusCode = 404;
                else c.Response.OutputStream.Write(veri, 0, veri.Length);
            }
            catch (Exception e) { Console.WriteLine(e.Message); c.Response.StatusCode = 500; }
            c.Response.Close();
        }

        // CRC Boyut ZamanYuksek ZamanDusuk yol
        static string Liste(string dizin)
        {
            var s = new StringBuilder();
            foreach (string f in Directory.GetFiles(dizin, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                byte[] b = File.ReadAllBytes(f);
                long zaman = File.GetLastWriteTimeUtc(f).ToFileTimeUtc();
                s.Append(Crc(b).ToString("x8")).Append(' ').Append(b.Length).Append(' ')
                 .Append((uint)(zaman >> 32)).Append(' ').Append((uint)zaman).Append(' ')
                 .Append(f.Substring(dizin.Length + 1).Replace('\\', '/')).Append('\n');
            }
            return s.ToString();
        }

        static uint Crc(byte[] b)
        {
            uint c = 0xFFFFFFFF;
            foreach (byte x in b)
            {
                c ^= x;
                for (int i = 0; i < 8; i++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            }
            return ~c;
        }
    }
}
