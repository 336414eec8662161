/*
 * Holds the application settings, filled by Yukle from embedded ayar.txt key=value lines. Keys
 * absent from the file leave their defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace Caltenor
{
    static class Ayar
    {
        public const string Surum = "2.0.0";

        public static string Ad = "Caltenor";
        public static string Pack = "";
        public static string Site = "";
        public static string Discord = "";
        /// <summary>
        /// Case-insensitive set; every koru line adds to it, and duplicates merge.
        /// </summary>
        public static readonly HashSet<string> Koru = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static void Yukle()
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("ayar.txt"))
            using (StreamReader sr = new StreamReader(s, Encoding.UTF8))
            {
                string satir;
                while ((satir = sr.ReadLine()) != null)
                {
                    // Splits at the first '=', so values may contain '='. Lines without one, and
                    // unknown keys, are skipped, and keys match case-sensitively. For example,
                    // "pack = a/b//" becomes "a/b/".
                    int esittir = satir.IndexOf('=');
                    if (esittir < 0) continue;
                    string anahtar = satir.Substring(0, esittir).Trim(), deger = satir.Substring(esittir + 1).Trim();
                    if (anahtar == "ad") Ad = deger;
                    else if (anahtar == "pack") Pack = deger.TrimEnd('/') + "/";
                    else if (anahtar == "site") Site = deger;
                    else if (anahtar == "discord") Discord = deger;
                    else if (anahtar == "koru") Koru.UnionWith(Array.ConvertAll(deger.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), k => k.Trim()));
                }
            }
        }
    }
}
