using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace CaldeTra.Tests
{
    /// <summary>Jobs 8 to 10: Google sign-in, the session handover and the update check.</summary>
    public class GirisTestleri
    {
        private const string Sohbet = GorunumTestleri.Sohbet;
        private const string SurumBilgisi = "/indir/windows/surum.json";
        private static readonly string Jwt = "e30." + Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"email\":\"ayse@ornek.example\"}"))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".imza";

        [Fact]
        public void Giris_DonusSayfasiJetonuUygulamayaVerir()
        {
            using (var site = new Site("/sohbet/", Sohbet))
            using (var p = new Pencere())
            {
                Pencere.Bekle(() => p.Icerir("Sohbet odası"));
                string donus = Yakala(p);
                string yol = new Uri(donus).AbsolutePath;
                Assert.StartsWith("http://127.0.0.1:", donus);
                Assert.Contains("fetch('" + yol + "/jeton?'", Al(donus));
                Assert.StartsWith("404", Al(donus.Replace(yol, "/giris/baska")));
                Assert.Contains("Giriş tamamlandı", Al(donus + "/jeton?access_token=" + Jwt + "&refresh_token=r&expires_in=120"));
                Pencere.Bekle(() => !Application.OpenForms.OfType<BeklemePenceresi>().Any() && Pencere.Satirlar("ExecuteScriptAsync").Length == 1);
            }
        }

        [Fact]
        public void Giris_HatalarBildirilir_IkinciYakalamaAyniAdresiAcar_IptalDinleyiciyiKapatir()
        {
            using (var p = new Pencere())
            {
                string donus = Yakala(p);
                object dinleyici = Pencere.UI(() => Pencere.Alan(Pencere.Alan(p.Form, "giris"), "dinleyici"));
                Assert.Equal(donus, Yakala(p));
                Assert.Same(dinleyici, Pencere.UI(() => Pencere.Alan(Pencere.Alan(p.Form, "giris"), "dinleyici")));

                Al(donus + "/jeton?access_token=" + Jwt + "&refresh_token=r&error_description=Erisim+reddedildi");
                Assert.Equal("Giriş reddedildi: Erisim reddedildi", Pencere.Yanitla("OK"));

                Al(Yakala(p) + "/jeton?access_token=" + Jwt);
                Assert.Equal("Tarayıcıdan gelen yanıtta oturum bilgisi yok.", Pencere.Yanitla("OK"));

                donus = Yakala(p);
                Pencere.UI(() => Application.OpenForms.OfType<BeklemePenceresi>().Single().Controls.OfType<Button>().Single(b => b.Text == "İptal").PerformClick());
                Assert.Throws<AggregateException>(() => Al(donus));
            }
        }

        [Fact]
        public void Oturum_SitedeYerelDepoyaYazilir_SiteDisindaSohbeteGidilir()
        {
            using (var site = new Site("/sohbet/", Sohbet))
            using (var p = new Pencere())
            {
                Pencere.Bekle(() => p.Icerir("Sohbet odası"));
                long simdi = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                Al(Yakala(p) + "/jeton?access_token=" + Jwt + "&refresh_token=r&expires_in=120");
                Pencere.Bekle(() => Pencere.Satirlar("ExecuteScriptAsync").Length == 1);
                string betik = Pencere.Satirlar("ExecuteScriptAsync")[0];
                Assert.Contains("localStorage.setItem(\"caldetra.oturum\"", betik);
                Assert.Contains("\"access_token\":\"" + Jwt + "\",\"refresh_token\":\"r\"", betik);
                Assert.Contains("\"eposta\":\"ayse@ornek.example\"", betik);
                Assert.InRange(long.Parse(Regex.Match(betik, "\"expires_at\":(\\d+)").Groups[1].Value) - simdi, 119000, 130000);
                Assert.EndsWith("location.replace('/sohbet/');", betik);
            }

            using (var p = new Pencere())
            {
                Pencere.Bekle(() => p.Icerir("CaldeTra'a ulaşılamadı"));
                Al(Yakala(p) + "/jeton?access_token=" + Jwt + "&refresh_token=r");
                Pencere.Bekle(() => Pencere.Satirlar("Navigate " + Yapilandirma.SohbetAdresi).Length == 2);
                Assert.Empty(Pencere.Satirlar("ExecuteScriptAsync"));
            }
        }

        [Fact]
        public void Guncelleme_YeniSurumSorulur_EskiVeEksikSurumSessizKalir()
        {
            using (var site = new Site("/sohbet/", Sohbet, SurumBilgisi, "{\"surum\":\"99.0.0\"}"))
            using (var p = new Pencere())
                Assert.Contains("CaldeTra 99.0.0 yayında (sende " + Yapilandirma.Surum + " var)", Pencere.Yanitla("No"));

            foreach (string govde in new[] { "{\"surum\":\"0.0.1\"}", "{\"ad\":\"CaldeTra\"}" })
                using (var site = new Site("/sohbet/", Sohbet, SurumBilgisi, govde))
                using (var p = new Pencere())
                {
                    var denetim = Pencere.UI(() => (Task)Pencere.Cagir(p.Form, "GuncellemeDenetle"));
                    Assert.True(denetim.Wait(TimeSpan.FromSeconds(30)));
                    Assert.NotEmpty(site.Istekler(SurumBilgisi));
                    Assert.Null(Pencere.UI(Pencere.Mesaj));
                }
        }

        /// <summary>Görünümde giriş adresine gidilir; GoogleGiris'in kurduğu redirect_to adresi döner.</summary>
        private static string Yakala(Pencere p)
        {
            p.Git("https://abc.supabase.co/auth/v1/authorize?provider=google");
            string adres = Pencere.UI(() => (string)Pencere.Alan(Pencere.Alan(p.Form, "giris"), "acilacakAdres"));
            return Uri.UnescapeDataString(adres.Substring(adres.IndexOf("redirect_to=") + "redirect_to=".Length));
        }

        /// <summary>Durum kodu ve gövde, "200 ..." biçiminde.</summary>
        private static string Al(string adres)
        {
            using (var istemci = new HttpClient())
            using (var yanit = istemci.GetAsync(adres).Result)
                return (int)yanit.StatusCode + " " + yanit.Content.ReadAsStringAsync().Result;
        }
    }
}
