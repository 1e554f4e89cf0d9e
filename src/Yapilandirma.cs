/*
 * Holds the constants and derived values that the other classes share: site and service addresses,
 * the localStorage session key, the site host test, the version string and the local data folder.
 */
using System;
using System.IO;
using System.Reflection;

namespace CaldeTra
{
    internal static class Yapilandirma
    {
        public const string Ad = "CaldeTra";
        public const string SiteKoku = "https://www.caldetra.example";
        public const string SohbetAdresi = "https://www.caldetra.example/sohbet/";
        public const string IndirmeSayfasi = "https://www.caldetra.example/#indir";
        public const string SupabaseAdresi = "https://PROJE_KIMLIGI.supabase.co";
        /// <summary>Sitenin oturumu yerel depoda tuttuğu anahtar.</summary>
        public const string OturumAnahtari = "caldetra.oturum";
        public const string SurumBilgisiAdresi = "https://www.caldetra.example/indir/windows/surum.json";

        /// <summary>
        /// Only https on the two exact hosts counts, so http or subdomains such as
        /// app.caldetra.example do not, while the port is not checked.
        /// </summary>
        public static bool SiteMi(Uri u)
        {
            return string.Equals(u.Scheme, "https", StringComparison.OrdinalIgnoreCase) &&
                   (string.Equals(u.Host, "www.caldetra.example", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(u.Host, "caldetra.example", StringComparison.OrdinalIgnoreCase));
        }

        public static string Surum
        {
            get
            {
                var v = Assembly.GetExecutingAssembly().GetName().Version;
                return v.Major + "." + v.Minor + "." + v.Build;
            }
        }

        /// <summary>
        /// The folder is created on every read, so callers can write into it right away.
        /// </summary>
        public static string YerelVeriKlasoru
        {
            get
            {
                string klasor = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CaldeTra");
                Directory.CreateDirectory(klasor);
                return klasor;
            }
        }
    }
}
