/*
 * Starts the application as a single instance. An AssemblyResolve handler supplies libraries
 * embedded as dll/ resources, and a named mutex lets only the first process continue. Calistir
 * then extracts the native WebView2 loader into a per-version folder and runs AnaPencere with it.
 * TarayicidaAc is the shared helper every class uses to open an address in the default browser.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace CaldeTra
{
    internal static class Program
    {
        private static readonly Assembly Bu = typeof(Program).Assembly;

        /// <summary>Exe tek dosya kalsın diye gömülü kütüphaneler kaynaklardan yüklenir; WebView2 türlerine ilk dokunuş Calistir içindedir.</summary>
        [STAThread]
        private static void Main()
        {
            // For a request such as "Microsoft.Web.WebView2.Core, Version=…", the handler looks
            // for the resource "dll/Microsoft.Web.WebView2.Core.dll". Unknown names return null,
            // so the normal load failure follows.
            AppDomain.CurrentDomain.AssemblyResolve += (gonderen, arg) =>
            {
                string ad = new AssemblyName(arg.Name).Name;
                using (var akis = Bu.GetManifestResourceStream("dll/" + ad + ".dll"))
                {
                    if (akis == null) return null;
                    using (var bellek = new MemoryStream())
                    {
                        akis.CopyTo(bellek);
                        return Assembly.Load(bellek.ToArray());
                    }
                }
            };

            bool ilkAcilis;
            // ilkAcilis is false when another process already holds the named mutex, and then this
            // launch returns silently. The using keeps the mutex held until Application.Run
            // returns.
            using (new System.Threading.Mutex(true, "CaldeTra.TekKopya", out ilkAcilis))
            {
                if (!ilkAcilis) return;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Exceptions from startup, such as a failed loader extraction, end in a message
                // box rather than an unhandled crash.
                try { Calistir(); }
                catch (Exception ex) { MessageBox.Show("CaldeTra açılamadı.\n\n" + ex.Message, Yapilandirma.Ad, MessageBoxButtons.OK, MessageBoxIcon.Error); }
            }
        }

        /// <summary>Satır içine alınmaz; pencere türü ancak kütüphane çözümleyicisi kurulduktan sonra derlenir.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Calistir()
        {
            string yukleyiciKlasoru = YukleyiciyiCikar();
            Application.Run(new AnaPencere(yukleyiciKlasoru));
        }

        /// <summary>Gömülü WebView2Loader.dll'i yerel sürüm klasörüne yazar; yalnızca dosya yoksa ya da boyutu farklıysa.</summary>
        private static string YukleyiciyiCikar()
        {
            // The folder name includes the version, so each release gets its own folder, for
            // example "yerel-1.4.2".
            string klasor = Path.Combine(Yapilandirma.YerelVeriKlasoru, "yerel-" + Yapilandirma.Surum);
            string hedef = Path.Combine(klasor, "WebView2Loader.dll");
            byte[] bayt;
            using (var akis = Bu.GetManifestResourceStream("yerel/WebView2Loader.dll"))
            using (var bellek = new MemoryStream()) { akis.CopyTo(bellek); bayt = bellek.ToArray(); }
            // Only presence and length are compared, so an existing file of the same size is left
            // as it is.
            if (!File.Exists(hedef) || new FileInfo(hedef).Length != bayt.Length)
            {
                Directory.CreateDirectory(klasor);
                File.WriteAllBytes(hedef, bayt);
            }
            return klasor;
        }

        /// <summary>Adresi sistemin varsayılan tarayıcısında açar.</summary>
        public static void TarayicidaAc(string adres)
        {
            // UseShellExecute hands the address to its registered handler, so https, mailto and
            // tel open the right program; failures are ignored.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(adres) { UseShellExecute = true }); }
            catch { }
        }
    }
}
