using Microsoft.Web.WebView2.Core;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace CaldeTra.Tests
{
    /// <summary>Jobs 2 to 7: the web view in a real AnaPencere, with the site served from this machine.</summary>
    public class GorunumTestleri
    {
        internal const string Sohbet = "<html><head><title>Sohbet</title></head><body><p>Sohbet odası</p></body></html>";
        private const string Profil = "<html><body><p>Profil sayfası</p></body></html>";
        private const string Ulasilamadi = "CaldeTra'a ulaşılamadı";

        [Fact]
        public void Kurulum_SohbetiUygulamanınKullaniciAdiylaYukler()
        {
            using (var site = new Site("/sohbet/", Sohbet))
            using (var p = new Pencere())
            {
                Pencere.Bekle(() => p.Icerir("Sohbet odası"));
                Assert.Contains(" CaldeTra-Windows/" + Yapilandirma.Surum + "\r\n", site.Istekler("/sohbet/")[0]);
            }
        }

        [Fact]
        public void Kurulum_YukleyiciYoksaSorarVePencereKapanir()
        {
            string bos = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            using (var p = new Pencere(bos))
            {
                Assert.Contains("Microsoft Edge WebView2 gerekli", Pencere.Yanitla("No"));
                Pencere.Bekle(() => p.Form.IsDisposed);
            }
        }

        [Fact]
        public void Gezinme_GirisYakalanir_SiteKalir_GerisiIptalEdilir()
        {
            using (var site = new Site("/sohbet/", Sohbet, "/profil/", Profil))
            using (var p = new Pencere())
            {
                Pencere.Bekle(() => p.Icerir("Sohbet odası"));
                foreach (string adres in new[] { "https://accounts.google.com/o/oauth2/v2/auth", "https://abc.supabase.co/auth/v1/authorize?provider=google" })
                {
                    p.Git(adres);
                    Assert.Equal(Yapilandirma.SohbetAdresi, p.Kaynak);
                    // The sign-in has started: its wait window is open. İptal ends it before the next.
                    Pencere.UI(() => Application.OpenForms.OfType<BeklemePenceresi>().Single().Close());
                }

                p.Git("https://caldetra.example/profil/");
                Pencere.Bekle(() => p.Icerir("Profil sayfası"));
                Assert.Single(site.Istekler("/profil/"));

                foreach (string adres in new[] { "https://ornek.example/", "https://api.caldetra.example/profil/", "http://www.caldetra.example/profil/",
                                                 "file:///etc/hosts", "mailto:destek@caldetra.example", "tel:+905550000000" })
                {
                    p.Git(adres);
                    Assert.Equal("https://caldetra.example/profil/", p.Kaynak);
                }
                Assert.Single(site.Istekler("/profil/"));
            }
        }

        [Fact]
        public void YeniPencere_HepIslenir_YalnizSiteGorunumdeAcilir()
        {
            using (var site = new Site("/sohbet/", Sohbet, "/profil/", Profil))
            using (var p = new Pencere())
            {
                Pencere.Bekle(() => p.Icerir("Sohbet odası"));
                foreach (string adres in new[] { "https://ornek.example/profil/", "http://www.caldetra.example/profil/", "bozuk adres", Yapilandirma.SiteKoku + "/profil/" })
                {
                    var e = (CoreWebView2NewWindowRequestedEventArgs)Activator.CreateInstance(typeof(CoreWebView2NewWindowRequestedEventArgs),
                        BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { adres }, null);
                    Pencere.UI(() => Pencere.Cagir(p.Form, "YeniPencereIstendi", p.Web.CoreWebView2, e));
                    Assert.True(e.Handled);
                    Assert.Equal(adres.StartsWith(Yapilandirma.SiteKoku) ? adres : Yapilandirma.SohbetAdresi, p.Kaynak);
                }
                Pencere.Bekle(() => p.Icerir("Profil sayfası"));
            }
        }

        [Fact]
        public void HataSayfasi_UlasilamayincaGosterilir_IptalEdilinceGosterilmez()
        {
            using (var p = new Pencere())
                Pencere.Bekle(() => p.Icerir(Ulasilamadi));

            using (var site = new Site("/sohbet/", Sohbet))
            using (var p = new Pencere())
            {
                Pencere.Bekle(() => p.Icerir("Sohbet odası"));
                p.Git("https://ornek.example/");
                Assert.True(p.Icerir("Sohbet odası"));
            }
        }

        [Fact]
        public void YenilemeTusu_SitedeYeniler_HataSayfasindanSohbeteDoner()
        {
            using (var site = new Site("/sohbet/", Sohbet))
            using (var p = new Pencere())
            {
                Pencere.Bekle(() => site.Istekler("/sohbet/").Length == 1);
                Assert.True(Tus(p, Keys.F5));
                Pencere.Bekle(() => site.Istekler("/sohbet/").Length == 2);
            }

            using (var p = new Pencere())
            {
                Pencere.Bekle(() => p.Icerir(Ulasilamadi));
                Assert.True(Tus(p, Keys.Control | Keys.R));
                Assert.Equal(2, Pencere.Satirlar("Navigate " + Yapilandirma.SohbetAdresi).Length);
            }
        }

        [Fact]
        public void Baslik_SayfaninBasliginiIzler()
        {
            using (var site = new Site("/sohbet/", Sohbet, "/profil/", Profil))
            using (var p = new Pencere())
            {
                Pencere.Bekle(() => p.Form.Text == "Sohbet");
                p.Git(Yapilandirma.SiteKoku + "/profil/");
                Pencere.Bekle(() => p.Icerir("Profil sayfası"));
                Assert.Equal(Yapilandirma.Ad, Pencere.UI(() => p.Form.Text));
            }
        }

        private static bool Tus(Pencere p, Keys tus)
        {
            return Pencere.UI(() => (bool)Pencere.Cagir(p.Form, "ProcessCmdKey", new Message(), tus));
        }
    }
}
