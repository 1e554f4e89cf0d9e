/*
 * Runs Google sign-in in the system browser and brings the result back through a loopback HTTP
 * listener. Baslat opens a TcpListener on a free loopback port and builds a Supabase authorize
 * address whose redirect_to points at a random path on that port. It then opens that address,
 * starts the accept loop and shows a waiting dialog. The page served at the redirect path sends
 * its fragment and query back to the /jeton subpath, and Isle queues that query for DonusIsle on
 * the form's thread. DonusIsle ends the attempt, parses the tokens and passes an Oturum to the
 * owner's callback; dinleyici, acilacakAdres, bekleme and yol together hold the state of one
 * attempt.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace CaldeTra
{
    /// <summary>Google hesabıyla girişi sistem tarayıcısına çıkarır, dönüşü yerel bir dinleyiciyle alır ve oturumu ana pencereye verir.</summary>
    internal sealed class GoogleGiris
    {
        private readonly Form sahip;
        private readonly Action<Oturum> oturumHazir;
        /// <summary>
        /// A non-null value means an attempt is active; Kapat and DonusIsle set it back to null.
        /// </summary>
        private TcpListener dinleyici;
        /// <summary>
        /// Kept so retries reopen the same address, with the same port and path, instead of
        /// starting a new attempt.
        /// </summary>
        private string acilacakAdres;
        private BeklemePenceresi bekleme;
        /// <summary>
        /// Random per attempt; requests outside this path get a 404, so only this attempt's
        /// redirect is recognized.
        /// </summary>
        private string yol = "";

        /// <summary>
        /// Shared body style for the pages the listener serves.
        /// </summary>
        private const string GovdeBicimi = "font:15px 'Segoe UI',sans-serif;display:flex;align-items:center;justify-content:center;height:100vh;margin:0;background:#F6F1E7;color:#15130F";
        private const string BittiSayfasi =
            "<!doctype html><html lang=\"tr\"><meta charset=\"utf-8\"><title>CaldeTra</title><body style=\"" + GovdeBicimi + "\"><div style=\"text-align:center\"><h2 style=\"margin:0 0 8px\">Giriş tamamlandı</h2><p>Bu sekmeyi kapatıp CaldeTra uygulamasına dönebilirsin.</p></div></body></html>";

        public GoogleGiris(Form sahip, Action<Oturum> oturumHazir)
        {
            this.sahip = sahip;
            this.oturumHazir = oturumHazir;
        }

        /// <summary>Google hesap sayfaları ve Supabase yetkilendirme ucu gömülü tarayıcıda açılmaz, yakalanır.</summary>
        public static bool YakalanmaliMi(Uri u)
        {
            // Any page on accounts.google.com matches. For Supabase, only hosts ending in
            // .supabase.co whose path ends in /auth/v1/authorize match:
            // x.supabase.co/auth/v1/authorize does, x.supabase.co/auth/v1/user does not.
            if (string.Equals(u.Host, "accounts.google.com", StringComparison.OrdinalIgnoreCase)) return true;
            return u.Host.EndsWith(".supabase.co", StringComparison.OrdinalIgnoreCase)
                && u.AbsolutePath.EndsWith("/auth/v1/authorize");
        }

        /// <summary>Ana pencere giriş gezintisini yakaladığında çağırır; giriş zaten sürüyorsa aynı adres tarayıcıda yeniden açılır.</summary>
        public void Baslat()
        {
            // A second call during an active attempt reopens the stored address instead of opening
            // another listener.
            if (dinleyici != null && acilacakAdres != null)
            {
                Program.TarayicidaAc(acilacakAdres);
                return;
            }

            // The "N" format gives 32 hex digits without hyphens, so the path carries no
            // characters that need escaping.
            yol = "/giris/" + Guid.NewGuid().ToString("N");
            try
            {
                // Port 0 lets the OS choose a free port, and binding to loopback accepts only
                // local connections.
                dinleyici = new TcpListener(System.Net.IPAddress.Loopback, 0);
                dinleyici.Start();
            }
            catch
            {
                dinleyici = null;
                HataGoster("Giriş için yerel bağlantı açılamadı.");
                return;
            }
            // The chosen port is only known after Start, so it is read from the bound endpoint.
            int port = ((System.Net.IPEndPoint)dinleyici.LocalEndpoint).Port;
            acilacakAdres = Yapilandirma.SupabaseAdresi + "/auth/v1/authorize?provider=google&redirect_to="
                          + Uri.EscapeDataString("http://127.0.0.1:" + port + yol);
            Program.TarayicidaAc(acilacakAdres);
            // Not awaited: the accept loop keeps running until the listener is stopped.
            Dinle(dinleyici);
            // The dialog appears after the browser is launched and offers a reopen button and a
            // cancel button.
            BeklemeGoster();
        }

        /// <summary>
        /// Ends an attempt by stopping the listener, clearing the retry address and closing the
        /// dialog.
        /// </summary>
        private void Kapat()
        {
            try { if (dinleyici != null) dinleyici.Stop(); } catch { }
            dinleyici = null;
            acilacakAdres = null;
            if (bekleme != null)
            {
                var p = bekleme;
                // The field is cleared before Close, so the FormClosed handler sees null and does
                // not call Kapat a second time.
                bekleme = null;
                p.Close();
            }
        }

        private void BeklemeGoster()
        {
            // Only one waiting dialog exists per attempt.
            if (bekleme != null) return;
            bekleme = new BeklemePenceresi();
            bekleme.YenidenAc += () => { if (acilacakAdres != null) Program.TarayicidaAc(acilacakAdres); };
            // Kendi başına kapanışta (iptal/Alt+F4) temizle; dinleyici kapandıktan sonra gelen bağlantı tarayıcıda hata sayfası görür.
            bekleme.FormClosed += (s, e) =>
            {
                // A non-null field here means the user closed the dialog (İptal, Escape or the
                // close box) rather than Kapat, so the attempt is torn down.
                if (bekleme != null)
                {
                    bekleme = null;
                    Kapat();
                }
            };
            // Shown modeless with the main window as owner, so it stays above that window while
            // the browser is in use.
            bekleme.Show(sahip);
        }

        private void HataGoster(string metin)
        {
            MessageBox.Show(sahip, metin, "Giriş tamamlanamadı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// The loop serves the listener passed in, not the field, so it keeps answering after
        /// DonusIsle clears the field, and it ends once Stop makes the accept call throw.
        /// </summary>
        private async Task Dinle(TcpListener buDinleyici)
        {
            while (true)
            {
                TcpClient baglanti;
                try { baglanti = await buDinleyici.AcceptTcpClientAsync(); }
                catch { break; }
                // Not awaited, so each connection is handled independently while the loop waits
                // for the next one.
                Isle(baglanti);
            }
        }

        private async Task Isle(TcpClient baglanti)
        {
            using (baglanti)
            {
                try
                {
                    var akis = baglanti.GetStream();
                    var tampon = new byte[65536];
                    // A single read of up to 64 KB is taken, and only the request line from that
                    // read is used.
                    int okunan = await akis.ReadAsync(tampon, 0, tampon.Length);
                    string istek = Encoding.UTF8.GetString(tampon, 0, okunan);
                    // For "GET /giris/abc?x=1 HTTP/1.1", the second space-separated piece,
                    // "/giris/abc?x=1", is the target.
                    string ilk = istek.Split(new[] { "\r\n" }, StringSplitOptions.None)[0];
                    var parcalar = ilk.Split(' ');
                    string adres = parcalar.Length > 1 ? parcalar[1] : "";

                    string govde;
                    int kod = 200;
                    string sorgu = null;
                    // The order matters: the bare path or path with query gets the forwarding
                    // page, "/jeton?" is tested before the generic "/" branch so its query is
                    // captured, and other subpaths such as /bitti get the done page.
                    if (adres == yol || adres.StartsWith(yol + "?"))
                    {
                        govde = DonusSayfasi(yol);
                    }
                    else if (adres.StartsWith(yol + "/jeton?"))
                    {
                        sorgu = adres.Substring((yol + "/jeton?").Length);
                        govde = BittiSayfasi;
                    }
                    else if (adres.StartsWith(yol + "/"))
                    {
                        govde = BittiSayfasi;
                    }
                    else
                    {
                        // An empty or foreign target ends here with a 404.
                        kod = 404;
                        govde = "<!doctype html><meta charset=utf-8><p>Bulunamadı</p>";
                    }

                    var veri = Encoding.UTF8.GetBytes(govde);
                    // Content-Length uses the UTF-8 byte count, which exceeds the character count
                    // for Turkish letters. Connection: close matches the one request answered per
                    // connection.
                    string baslik = "HTTP/1.1 " + kod + (kod == 200 ? " OK" : " Not Found") + "\r\n"
                                  + "Content-Type: text/html; charset=utf-8\r\n"
                                  + "Content-Length: " + veri.Length + "\r\n"
                                  + "Cache-Control: no-store\r\nReferrer-Policy: no-referrer\r\nConnection: close\r\n\r\n";
                    var baslikBaytlari = Encoding.ASCII.GetBytes(baslik);
                    await akis.WriteAsync(baslikBaytlari, 0, baslikBaytlari.Length);
                    await akis.WriteAsync(veri, 0, veri.Length);
                    await akis.FlushAsync();

                    // The response is written first, and then BeginInvoke queues DonusIsle on the
                    // form's thread without waiting for it.
                    if (sorgu != null)
                        sahip.BeginInvoke((Action)(() => DonusIsle(sorgu)));
                }
                catch { }
            }
        }

        /// <summary>Tarayıcı jetonu # yerine ? ile de verebilir; ikisi de arka plandaki /jeton çağrısıyla yeniden gönderilir.</summary>
        private static string DonusSayfasi(string yol)
        {
            // The script strips the leading '#' and '?', drops empty parts and joins the rest with
            // '&'. With "#access_token=a&expires_in=3600" it fetches yol +
            // "/jeton?access_token=a&expires_in=3600". Afterwards it removes the fragment from the
            // address bar and replaces the page with /bitti.
            return "<!doctype html><html lang=\"tr\"><meta charset=\"utf-8\"><title>CaldeTra</title>" +
                   "<body style=\"" + GovdeBicimi + "\"><p>Giriş uygulamaya aktarılıyor…</p>" +
                   "<script>var p = (location.hash || '').replace(/^#/, '');"
                 + "var q = (location.search || '').replace(/^\\?/, '');"
                 + "fetch('" + yol + "/jeton?' + [p, q].filter(Boolean).join('&')).then(function () {"
                 + "history.replaceState(null, '', location.pathname);location.replace('" + yol + "/bitti');});</script></body></html>";
        }

        private void DonusIsle(string sorgu)
        {
            var eski = dinleyici;
            // Detaching the field first makes Kapat skip Stop while still clearing the retry
            // address and closing the dialog.
            dinleyici = null;
            Kapat();
            // Tarayıcının ardından isteyeceği /bitti sayfası için eski dinleyici bir süre daha açık kalır.
            Task.Delay(5000).ContinueWith(t => { try { if (eski != null) eski.Stop(); } catch { } });

            var alanlar = new Dictionary<string, string>();
            // Each part splits at its first '='; '+' becomes a space before percent-decoding, a
            // key without '=' gets an empty value, and later duplicates overwrite earlier ones.
            // "error=access_denied&error_description=User+denied" therefore shows "User denied".
            foreach (string parca in sorgu.Split('&'))
            {
                if (parca.Length == 0) continue;
                int esit = parca.IndexOf('=');
                string anahtar = esit < 0 ? parca : parca.Substring(0, esit);
                alanlar[anahtar] = esit < 0 ? "" : Uri.UnescapeDataString(parca.Substring(esit + 1).Replace('+', ' '));
            }

            string hata;
            // error_description is preferred, and error is only used when no description came
            // back.
            if (alanlar.TryGetValue("error_description", out hata) || alanlar.TryGetValue("error", out hata))
            {
                HataGoster("Giriş reddedildi: " + hata);
                return;
            }

            string jeton, yenileme, sure;
            // Both tokens are required; without either one, no session is passed on.
            if (!alanlar.TryGetValue("access_token", out jeton) || !alanlar.TryGetValue("refresh_token", out yenileme))
            {
                HataGoster("Tarayıcıdan gelen yanıtta oturum bilgisi yok.");
                return;
            }
            // A missing or non-integer expires_in falls back to 3600 seconds.
            int sureSaniye = alanlar.TryGetValue("expires_in", out sure) && int.TryParse(sure, out int sayi) ? sayi : 3600;

            // This runs on the form's thread, so the callback can touch WebView2 directly.
            oturumHazir(new Oturum
            {
                Erisim = jeton,
                Yenileme = yenileme,
                Sure = sureSaniye,
                Eposta = JwtEposta(jeton) ?? ""
            });
        }

        /// <summary>
        /// Reads the email from the middle segment of the token. Base64url is turned into base64 by
        /// swapping - and _ and padding to a multiple of four, so a 10-character segment gets "==".
        /// Any failure yields null, which DonusIsle turns into an empty string.
        /// </summary>
        private static string JwtEposta(string jeton)
        {
            try
            {
                string parca = jeton.Split('.')[1].Replace('-', '+').Replace('_', '/');
                while (parca.Length % 4 != 0) parca += "=";
                var ham = Convert.FromBase64String(parca);
                var sozluk = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(ham));
                object deger;
                return sozluk.TryGetValue("email", out deger) ? deger as string : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Carries the session from DonusIsle to the owner's callback; Sure is a lifetime in
        /// seconds.
        /// </summary>
        public sealed class Oturum
        {
            public string Erisim;
            public string Yenileme;
            public int Sure;
            public string Eposta;
        }
    }

    /// <summary>Tarayıcıda giriş sürerken durumu gösterir; adresi yeniden açma ve iptal seçeneği sunar.</summary>
    internal sealed class BeklemePenceresi : Form
    {
        /// <summary>
        /// Raised by the reopen button; GoogleGiris answers it by reopening the stored address.
        /// </summary>
        public event Action YenidenAc;

        public BeklemePenceresi()
        {
            Text = Yapilandirma.Ad;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new System.Drawing.Size(440, 170);
            Font = new System.Drawing.Font("Segoe UI", 9.75f);

            var baslik = new Label
            {
                Text = "Tarayıcıda girişi tamamla",
                Font = new System.Drawing.Font("Segoe UI", 12f, System.Drawing.FontStyle.Bold),
                AutoSize = false,
                Bounds = new System.Drawing.Rectangle(20, 16, 400, 28)
            };
            var aciklama = new Label
            {
                Text = "Google girişi tarayıcıda açıldı. Orada hesabını seçip izin verdiğinde bu pencere kendiliğinden kapanır.",
                AutoSize = false,
                Bounds = new System.Drawing.Rectangle(20, 50, 400, 54)
            };
            var yenile = new Button { Text = "Tarayıcıyı yeniden aç", Bounds = new System.Drawing.Rectangle(160, 118, 170, 34) };
            var iptal = new Button { Text = "İptal", Bounds = new System.Drawing.Rectangle(340, 118, 80, 34) };
            yenile.Click += (s, e) => { if (YenidenAc != null) YenidenAc(); };
            iptal.Click += (s, e) => Close();

            Controls.AddRange(new Control[] { baslik, aciklama, yenile, iptal });
            // With CancelButton set, Escape closes the dialog just like İptal, which triggers the
            // teardown in GoogleGiris.
            CancelButton = iptal;
        }
    }
}
