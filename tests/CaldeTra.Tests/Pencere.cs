using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;

// One message loop and one port 443, so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CaldeTra.Tests
{
    /// <summary>Program'ın kurduğu gibi bir AnaPencere: tek bir WinForms ileti döngüsünde açılır; taklidin standart hata satırları toplanır.</summary>
    internal sealed class Pencere : IDisposable
    {
        private static readonly List<string> satirlar = new List<string>();
        private static readonly Control kopru = DonguKur();
        public readonly AnaPencere Form;
        public readonly WebView2 Web;

        /// <summary>Yükleyici klasörü verilmezse Program'ın kendi çıkardığı klasör kullanılır.</summary>
        public Pencere(string yukleyiciKlasoru = null)
        {
            lock (satirlar) satirlar.Clear();
            Form = UI(() => new AnaPencere(yukleyiciKlasoru ?? (string)Cagir(typeof(Program), "YukleyiciyiCikar")));
            Web = (WebView2)Alan(Form, "web");
            // Not Invoke: a setup failure shows a modal question from Load.
            kopru.BeginInvoke((Action)Form.Show);
            Bekle(() => Web.CoreWebView2 != null || Mesaj() != null);
        }

        private static Control DonguKur()
        {
            Control c = null;
            var hazir = new ManualResetEventSlim();
            var t = new Thread(() => { c = new Control(); c.CreateControl(); hazir.Set(); Application.Run(); }) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            hazir.Wait();
            // Only now: a write to Yazici waits for this type's initializer to end.
            Console.SetError(new Yazici());
            return c;
        }

        public static T UI<T>(Func<T> islem) { return (T)kopru.Invoke(islem); }
        public static void UI(Action islem) { kopru.Invoke(islem); }

        public static void Bekle(Func<bool> kosul)
        {
            for (var son = DateTime.Now.AddSeconds(30); !UI(kosul); Thread.Sleep(50))
                if (DateTime.Now > son) throw new TimeoutException("Beklenen durum gelmedi.");
        }

        public static object Alan(object nesne, string ad)
        {
            return nesne.GetType().GetField(ad, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(nesne);
        }

        public static object Cagir(object nesne, string ad, params object[] arg)
        {
            var tur = nesne as Type ?? nesne.GetType();
            return tur.GetMethod(ad, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).Invoke(nesne is Type ? null : nesne, arg);
        }

        public string Kaynak { get { return UI(() => Web.CoreWebView2.Source); } }

        public bool Icerir(string metin) { return UI(() => Web.Text.Contains(metin)); }

        public void Git(string adres) { UI(() => Web.CoreWebView2.Navigate(adres)); }

        /// <summary>Taklidin yazdığı satırlar, içlerinde aranan parçayla.</summary>
        public static string[] Satirlar(string parca)
        {
            lock (satirlar) return satirlar.Where(s => s.Contains(parca)).ToArray();
        }

        /// <summary>Açık MessageBox'ın metni; yoksa null.</summary>
        public static string Mesaj()
        {
            var kutu = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm");
            return kutu == null ? null : (string)Alan(kutu, "msgbox_text");
        }

        /// <summary>MessageBox'ı bekler, verilen düğmeye tıklar ve metnini döndürür.</summary>
        public static string Yanitla(string dugme)
        {
            Bekle(() => Mesaj() != null);
            return UI(() =>
            {
                var kutu = Application.OpenForms.Cast<Form>().First(f => f.GetType().Name == "MessageBoxForm");
                string metin = Mesaj();
                kutu.Controls.OfType<Button>().First(b => b.Text.Replace("&", "") == dugme).PerformClick();
                return metin;
            });
        }

        public void Dispose()
        {
            UI(() => { foreach (var f in Application.OpenForms.Cast<Form>().Reverse().ToList()) f.Close(); });
        }

        private sealed class Yazici : TextWriter
        {
            public override Encoding Encoding { get { return Encoding.UTF8; } }
            public override void WriteLine(string value) { lock (satirlar) satirlar.Add(value); }
        }
    }

    /// <summary>Siteyi bu makineden sunar: 127.0.0.1:443'te, tests/calistir.sh'in güvenilir kıldığı sertifikayla.</summary>
    internal sealed class Site : IDisposable
    {
        private static readonly X509Certificate2 sertifika = new X509Certificate2("/usr/local/share/caldetra-test/site.pfx", "");
        private readonly TcpListener dinleyici = new TcpListener(IPAddress.Loopback, 443);
        private readonly Dictionary<string, string> sayfalar = new Dictionary<string, string>();
        private readonly List<string> istekler = new List<string>();

        /// <summary>Yol ve gövde çiftleri; başka yollar 404 alır.</summary>
        public Site(params string[] yolVeGovde)
        {
            for (int i = 0; i < yolVeGovde.Length; i += 2) sayfalar[yolVeGovde[i]] = yolVeGovde[i + 1];
            dinleyici.Start();
            // One blocking thread: with an async server a page load now and then never ended under Mono.
            new Thread(Dinle) { IsBackground = true }.Start();
        }

        /// <summary>Bu yola gelen isteklerin başlıkları.</summary>
        public string[] Istekler(string yol)
        {
            lock (istekler) return istekler.Where(i => i.StartsWith("GET " + yol + " ")).ToArray();
        }

        private void Dinle()
        {
            while (true)
            {
                TcpClient baglanti;
                try { baglanti = dinleyici.AcceptTcpClient(); }
                catch { return; }
                try
                {
                    using (baglanti)
                    using (var akis = new SslStream(baglanti.GetStream()))
                    {
                        akis.AuthenticateAsServer(sertifika);
                        string istek = "";
                        var tampon = new byte[8192];
                        for (int okunan = 1; okunan > 0 && !istek.Contains("\r\n\r\n"); istek += Encoding.ASCII.GetString(tampon, 0, okunan))
                            okunan = akis.Read(tampon, 0, tampon.Length);
                        lock (istekler) istekler.Add(istek);
                        string govde;
                        bool bulundu = sayfalar.TryGetValue(istek.Split(' ')[1], out govde);
                        var veri = Encoding.UTF8.GetBytes(govde ?? "");
                        var baslik = Encoding.ASCII.GetBytes((bulundu ? "HTTP/1.1 200 OK" : "HTTP/1.1 404 Not Found") + "\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: "
                            + veri.Length + "\r\nConnection: close\r\n\r\n");
                        akis.Write(baslik, 0, baslik.Length);
                        akis.Write(veri, 0, veri.Length);
                    }
                }
                catch { }
            }
        }

        public void Dispose() { dinleyici.Stop(); }
    }
}
