/*
 * Hosts the site's web interface in a WebView2 control inside a WinForms window and decides where
 * each navigation may go. The constructor only sets up the form, and the real start waits for
 * Load. Baslat creates the WebView2 environment from the extracted loader folder, adjusts browser
 * settings, wires the navigation, new-window, completion and title events, opens the chat address
 * and starts the update check. Navigations to the sign-in hosts are cancelled and handed to
 * GoogleGiris. GoogleGiris later calls OturumuYaz with the session, which writes it into the
 * page's localStorage, while off-site links go to the system browser.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace CaldeTra
{
    /// <summary>CaldeTra penceresi: sitenin kendi arayüzü Microsoft Edge WebView2 motoruyla açılır.</summary>
    internal sealed class AnaPencere : Form
    {
        /// <summary>
        /// CoreWebView2 on this control stays null until EnsureCoreWebView2Async finishes, which is
        /// why the key handler and OturumuYaz check it before use.
        /// </summary>
        private readonly WebView2 web = new WebView2 { Dock = DockStyle.Fill };
        private readonly GoogleGiris giris;
        /// <summary>
        /// Folder holding the extracted WebView2Loader.dll, supplied by Program; Baslat must
        /// register it before the environment is created.
        /// </summary>
        private readonly string yukleyiciKlasoru;

        public AnaPencere(string yukleyiciKlasoru)
        {
            this.yukleyiciKlasoru = yukleyiciKlasoru;
            Text = Yapilandirma.Ad;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1100, 760);
            MinimumSize = new Size(380, 520);
            BackColor = Color.FromArgb(0xF6, 0xF1, 0xE7);
            // A missing or unreadable icon resource is ignored and the form keeps its default
            // icon.
            try { using (var s = typeof(AnaPencere).Assembly.GetManifestResourceStream("simge.ico")) if (s != null) Icon = new Icon(s); }
            catch { }
            Controls.Add(web);
            // The form is passed as owner for the sign-in dialogs, and OturumuYaz becomes the
            // callback that receives the finished session.
            giris = new GoogleGiris(this, OturumuYaz);
            // Starting on Load means the window handle exists before WebView2 attaches, and the
            // error prompt has a visible owner.
            Load += async (s, e) => await Baslat();
        }

        private async Task Baslat()
        {
            try
            {
                // The loader folder has to be set before the first CreateAsync. The user data
                // folder under local app data keeps cookies and localStorage between runs.
                CoreWebView2Environment.SetLoaderDllFolderPath(yukleyiciKlasoru);
                var ortam = await CoreWebView2Environment.CreateAsync(null,
                    Path.Combine(Yapilandirma.YerelVeriKlasoru, "WebView2"));
                await web.EnsureCoreWebView2Async(ortam);
            }
            catch (Exception ex)
            {
                // Any exception during setup ends up in this prompt, and its message is appended
                // in parentheses.
                if (MessageBox.Show(this,
                        "CaldeTra için Microsoft Edge WebView2 gerekli; bu bilgisayarda bulunamadı.\n\n" +
                        "İndirme sayfası açılsın mı?\n\n(" + ex.Message + ")",
                        Yapilandirma.Ad, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                    Program.TarayicidaAc("https://developer.microsoft.com/microsoft-edge/webview2/");
                // Closing the only form ends Application.Run, so the program exits when WebView2
                // cannot start.
                Close();
                return;
            }

            var cekirdek = web.CoreWebView2;
            // Example suffix: " CaldeTra-Windows/1.4.2".
            cekirdek.Settings.UserAgent = cekirdek.Settings.UserAgent + " CaldeTra-Windows/" + Yapilandirma.Surum;
            // Developer tools, the status bar and password saving are turned off, so the window
            // behaves like an app rather than a browser.
            cekirdek.Settings.AreDevToolsEnabled = false;
            cekirdek.Settings.IsStatusBarEnabled = false;
            cekirdek.Settings.IsPasswordAutosaveEnabled = false;

            // Handlers are attached before the first Navigate, so the initial chat navigation is
            // filtered too.
            cekirdek.NavigationStarting += GezinmeBasliyor;
            cekirdek.NewWindowRequested += YeniPencereIstendi;
            cekirdek.NavigationCompleted += GezinmeBitti;
            cekirdek.DocumentTitleChanged += (s, e) =>
            {
                string t = cekirdek.DocumentTitle;
                // An empty or blank page title falls back to the application name.
                Text = string.IsNullOrWhiteSpace(t) ? Yapilandirma.Ad : t;
            };
            cekirdek.Navigate(Yapilandirma.SohbetAdresi);

            // The call is not awaited, so the update check runs while the page loads, and its own
            // catch swallows every failure.
            GuncellemeDenetle();
        }

        /// <summary>Site içinde gezinti kalır; Google/Supabase giriş adresleri yakalanır, site dışı https, mailto ve tel adresleri sistem tarayıcısına gider.</summary>
        private void GezinmeBasliyor(object gonderen, CoreWebView2NavigationStartingEventArgs e)
        {
            Uri u;
            // Addresses that cannot be parsed as absolute URIs are cancelled outright.
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out u)) { e.Cancel = true; return; }
            // The sign-in test runs before the https and site checks, because the sign-in pages
            // are https and off-site and would otherwise be sent to the browser without starting
            // the loopback flow.
            if (GoogleGiris.YakalanmaliMi(u))
            {
                e.Cancel = true;
                giris.Baslat();
                return;
            }
            // about, blob and data addresses are left to WebView2 unchanged.
            if (string.Equals(u.Scheme, "about", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(u.Scheme, "blob", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(u.Scheme, "data", StringComparison.OrdinalIgnoreCase)) return;
            // Every other non-https scheme, including plain http, is cancelled; only mailto and
            // tel are passed on to the system.
            if (!string.Equals(u.Scheme, "https", StringComparison.OrdinalIgnoreCase))
            {
                if (string.Equals(u.Scheme, "mailto", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(u.Scheme, "tel", StringComparison.OrdinalIgnoreCase))
                    Program.TarayicidaAc(e.Uri);
                e.Cancel = true;
                return;
            }
            if (!Yapilandirma.SiteMi(u))
            {
                Program.TarayicidaAc(e.Uri);
                e.Cancel = true;
            }
        }

        /// <summary>target=_blank bağlantılar: site içindekiler bu pencerede, diğerleri sistem tarayıcısında açılır.</summary>
        private void YeniPencereIstendi(object gonderen, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Marking the request handled keeps WebView2 from opening its own popup window;
            // non-https or unparseable targets are simply dropped.
            e.Handled = true;
            Uri u;
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out u) || !string.Equals(u.Scheme, "https", StringComparison.OrdinalIgnoreCase)) return;
            // A site target reuses this window, and that navigation passes through GezinmeBasliyor
            // again.
            if (Yapilandirma.SiteMi(u)) web.CoreWebView2.Navigate(e.Uri);
            else Program.TarayicidaAc(e.Uri);
        }

        /// <summary>Ağ/DNS hatalarında kendi hata sayfamız; renkler sistem temasını izler.</summary>
        private void GezinmeBitti(object gonderen, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Navigations cancelled in GezinmeBasliyor report OperationCanceled and must not
            // replace the page with the error screen.
            if (e.IsSuccess || e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;
            // After this page loads, the source is no longer a site address, so F5 in
            // ProcessCmdKey navigates back to the chat address instead of reloading the error
            // page.
            web.CoreWebView2.NavigateToString(
"<!doctype html><html lang=\"tr\"><meta charset=\"utf-8\"><meta name=\"color-scheme\" content=\"light dark\">" +
"<body style=\"font:15px 'Segoe UI',sans-serif;display:flex;align-items:center;justify-content:center;height:100vh;margin:0\">" +
"<div style=\"text-align:center;max-width:340px\"><h2 style=\"margin:0 0 8px\">CaldeTra'a ulaşılamadı</h2>" +
"<p style=\"opacity:.7\">İnternet bağlantını kontrol et, sonra F5 ile tekrar dene.</p></div></body></html>");
        }

        /// <summary>F5 ve Ctrl+R: site içindeyse sayfayı yeniler, değilse sohbete döner.</summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys tus)
        {
            // The key value includes modifiers, so only plain F5 or exactly Ctrl+R match, and
            // Ctrl+Shift+R does not.
            if (tus == Keys.F5 || tus == (Keys.Control | Keys.R))
            {
                // Before WebView2 is ready, the key is still consumed and nothing happens.
                if (web.CoreWebView2 != null)
                {
                    Uri u;
                    if (Uri.TryCreate(web.CoreWebView2.Source, UriKind.Absolute, out u) && Yapilandirma.SiteMi(u))
                        web.CoreWebView2.Reload();
                    else web.CoreWebView2.Navigate(Yapilandirma.SohbetAdresi);
                }
                // Returning true marks the key as handled, so it is not passed on to the page.
                return true;
            }
            return base.ProcessCmdKey(ref msg, tus);
        }

        /// <summary>Tarayıcıdan dönen oturumu sitenin yerel deposuna yazar ve sohbeti açar.</summary>
        private async void OturumuYaz(GoogleGiris.Oturum o)
        {
            // The window is brought to the front, because the user was working in the external
            // browser.
            Activate();
            if (web.CoreWebView2 == null) return;
            Uri u;
            // localStorage is per origin, so the session is only written while a site page is
            // loaded; otherwise the view just goes to the chat address and the session is dropped.
            if (!Uri.TryCreate(web.CoreWebView2.Source, UriKind.Absolute, out u) || !Yapilandirma.SiteMi(u))
            {
                web.CoreWebView2.Navigate(Yapilandirma.SohbetAdresi);
                return;
            }
            var js = new JavaScriptSerializer();
            // expires_at is an absolute time in milliseconds: for a current time of
            // 1,700,000,000,000 ms and Sure 3600, it becomes 1,700,003,600,000.
            var depo = new System.Collections.Generic.Dictionary<string, object>
            {
                { "access_token", o.Erisim },
                { "refresh_token", o.Yenileme },
                { "expires_at", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + o.Sure * 1000L },
                { "eposta", o.Eposta }
            };
            // The key and the dictionary are serialized as JSON literals, so the token values
            // arrive as quoted strings. JSON.stringify turns the object back into the string that
            // setItem stores, and location.replace reloads /sohbet/ without a history entry so the
            // site reads the new session.
            string betik = "try { localStorage.setItem(" + js.Serialize(Yapilandirma.OturumAnahtari) + ", JSON.stringify("
                + js.Serialize(depo) + ")); } catch (e) {} location.replace('/sohbet/');";
            // Script failures are ignored, so the page simply stays as it is.
            try { await web.CoreWebView2.ExecuteScriptAsync(betik); } catch { }
        }

        /// <summary>Sürüm bilgisi dosyası yeni bir sürüm bildiriyorsa kullanıcıyı indirme sayfasına çağırır.</summary>
        private async Task GuncellemeDenetle()
        {
            try
            {
                // The 10-second timeout bounds how long the background check can hang on a slow
                // network.
                using (var istemci = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
                {
                    string govde = await istemci.GetStringAsync(Yapilandirma.SurumBilgisiAdresi);
                    var sozluk = new JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string, object>>(govde);
                    object deger;
                    Version enSon;
                    // The body must be a JSON object with a string "surum", for example
                    // {"surum":"1.5.0"}; a missing key, a non-string value or an unparseable
                    // version ends the check silently.
                    if (!sozluk.TryGetValue("surum", out deger) || !Version.TryParse(deger as string, out enSon)) return;
                    Version suanki;
                    // With 1.4.2 installed, 1.5.0 prompts the user, while 1.4.2 or older stays
                    // quiet; the check also stops if the own version string fails to parse.
                    if (!Version.TryParse(Yapilandirma.Surum, out suanki) || enSon <= suanki) return;
                    if (MessageBox.Show(this, Yapilandirma.Ad + " " + enSon + " yayında (sende " + Yapilandirma.Surum + " var).\n\nİndirme sayfası açılsın mı?",
                            Yapilandirma.Ad, MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                        Program.TarayicidaAc(Yapilandirma.IndirmeSayfasi);
                }
            }
            catch { }
        }
    }
}
