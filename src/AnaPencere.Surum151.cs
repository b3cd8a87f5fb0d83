/*
 * Hosts the web application in a WebView2 control inside a Windows Forms window, with a splash
 * panel covering it until the first navigation completes. The constructor restores saved window
 * bounds and builds the splash. On Load it switches to full screen and then awaits Baslat, which
 * creates the WebView2 environment, sets browser options, exposes a bridge object to page script
 * and navigates to the application address. Navigation handlers keep the view on the application's
 * host and hand other http/https links to the default browser. A failed load shows an inline
 * waiting page and retries every ten seconds. Window bounds and maximized state are read from and
 * written to a current-user registry key.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Nexo
{
    public class AnaPencere : Form
    {
        private WebView2 web;
        private Panel acilis;
        private Label durum;
        private Timer tekrar;
        /// <summary>
        /// hataSayfasi is set while the inline error page is showing, acildi makes AcilisiKapat act
        /// only once, and tam records full-screen mode for F11 toggling, the Tam property and
        /// saving.
        /// </summary>
        private bool hataSayfasi, acildi, tam;
        /// <summary>
        /// Set once in Baslat from the application address; navigations to any other host are
        /// cancelled.
        /// </summary>
        private string izinliHost;

        public AnaPencere()
        {
            this.Text = "Nexo";
            // If icon extraction fails, the window keeps the default form icon.
            try { this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}
            this.StartPosition = FormStartPosition.Manual;
            this.MinimumSize = new Size(900, 600);
            this.BackColor = Color.FromArgb(10, 15, 31);
            // Runs before any control exists and before Load, so the Size, Location and
            // WindowState it sets are the window's starting state.
            KonumYukle();

            web = new WebView2();
            web.Dock = DockStyle.Fill;
            web.DefaultBackgroundColor = Color.FromArgb(10, 15, 31);
            this.Controls.Add(web);

            // The splash is added after the WebView2 control and brought to front, so it covers
            // the browser until AcilisiKapat hides it.
            AcilisEkraniOlustur();

            this.Load += async (s, e) =>
            {
                // Pencere boyutu ne olursa olsun ilk acilista tam ekran.
                TamEkranYap(true);
                await Baslat();
            };
            this.FormClosing += (s, e) => KonumKaydet();
        }

        // ---- Acilis ekrani (Nexo logosu + yuklenirken gosterilir) ----
        private void AcilisEkraniOlustur()
        {
            acilis = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(10, 15, 31) };
            var logo = new PictureBox { Size = new Size(140, 140), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent };
            try
            {
                // The image is copied into a new Bitmap so the resource stream can be disposed; an
                // image from Image.FromStream needs its stream kept open.
                using (var st = Assembly.GetExecutingAssembly().GetManifestResourceStream("splash.png"))
                    if (st != null) using (var kaynak = Image.FromStream(st)) logo.Image = new Bitmap(kaynak);
            }
            catch {}
            var ad = new Label { Text = "Nexo", ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 30f), AutoSize = true, BackColor = Color.Transparent };
            durum = new Label { Text = "Yükleniyor…", ForeColor = Color.FromArgb(148, 163, 184), Font = new Font("Segoe UI", 11f), AutoSize = true, BackColor = Color.Transparent };
            var surum = new Label { Text = "Sürüm " + Program.Surum, ForeColor = Color.FromArgb(71, 85, 105), Font = new Font("Segoe UI", 9f), AutoSize = true, BackColor = Color.Transparent };
            acilis.Controls.Add(logo);
            acilis.Controls.Add(ad);
            acilis.Controls.Add(durum);
            acilis.Controls.Add(surum);
            // Centres the splash items on the panel; for an 800-pixel-tall panel 1280 wide, cx=640
            // and cy=400, so the 140-pixel logo sits at (570,250), the title starts at y=402, the
            // status at y=462 and the version line at y=760.
            EventHandler yerles = (s, e) =>
            {
                int cx = acilis.Width / 2, cy = acilis.Height / 2;
                logo.Location = new Point(cx - 70, cy - 150);
                ad.Location = new Point(cx - ad.Width / 2, cy + 2);
                durum.Location = new Point(cx - durum.Width / 2, cy + 62);
                surum.Location = new Point(cx - surum.Width / 2, acilis.Height - 40);
            };
            acilis.Resize += yerles;
            // Changing the status text resizes the AutoSize label, so it must be re-centred.
            durum.TextChanged += yerles;
            acilis.Layout += (s, e) => yerles(s, e);
            this.Controls.Add(acilis);
            acilis.BringToFront();
        }

        private void AcilisiKapat()
        {
            // NavigationCompleted fires for every navigation, including retries and the error
            // page, so this guard hides the splash only the first time.
            if (acildi) return;
            acildi = true;
            acilis.Visible = false;
            web.Focus();
        }

        private async System.Threading.Tasks.Task Baslat()
        {
            CoreWebView2 core;
            try
            {
                // Browser data goes to a fixed per-user folder, so it persists between runs.
                string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MarketProgrami", "WebData");
                var env = await CoreWebView2Environment.CreateAsync(null, dataDir, null);
                await web.EnsureCoreWebView2Async(env);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Program penceresi başlatılamadı.\n\nBu bilgisayarda \"Microsoft Edge WebView2\" bileşeni eksik olabilir. Kurulum dosyasını tekrar çalıştırın.\n\nAyrıntı: " + ex.Message, "Nexo", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Returning here matters, because CoreWebView2 is not usable after a failed
                // initialization.
                this.Close(); return;
            }
            core = web.CoreWebView2;
            // Program.AppUrl re-reads its file on each access; the host is captured here once for
            // the navigation filter.
            izinliHost = new Uri(Program.AppUrl).Host;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            // Needed so the object added on the next lines is reachable from page script.
            core.Settings.AreHostObjectsAllowed = true;
            // JS: if (window.chrome && window.chrome.webview && window.chrome.webview.hostObjects) nexo = window.chrome.webview.hostObjects.nexo;
            core.AddHostObjectToScript("nexo", new NexoKopru(this));
            core.DocumentTitleChanged += (s, o) =>
            {
                string b = core.DocumentTitle;
                // An empty title, or one beginning with "http", becomes the bare product name; any
                // other title has one phrase replaced and a product suffix appended.
                this.Text = string.IsNullOrEmpty(b) || b.StartsWith("http") ? "Nexo" : b.Replace("Market Stok Takip", "Nexo") + " — Nexo";
            };
            // Sadece uygulamanin kendi adresine izin ver; disa cikanlari varsayilan tarayicida ac
            core.NavigationStarting += (s, e) =>
            {
                Uri u;
                // An address that does not parse as absolute is left to proceed unchanged.
                if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out u)) return;
                if (u.Scheme == "data" || u.Scheme == "about" || u.Scheme == "blob" || u.Scheme == "javascript") return;
                // Uri.Host excludes the port, so the same host on another port still counts as
                // allowed; the comparison ignores case.
                if (!string.Equals(u.Host, izinliHost, StringComparison.OrdinalIgnoreCase))
                {
                    e.Cancel = true;
                    TarayicidaAc(e.Uri);
                }
            };
            core.NewWindowRequested += (s, e) =>
            {
                // Every new-window request is marked handled, so no popup window opens; its
                // address goes to TarayicidaAc instead.
                e.Handled = true;
                TarayicidaAc(e.Uri);
            };
            core.NavigationCompleted += (s, e) =>
            {
                // Trace: a failure shows the page and starts the timer; a tick clears hataSayfasi
                // and navigates again; a second failure redraws the page, while a success leaves
                // the flag false, so the next tick stops the timer.
                if (!e.IsSuccess && !hataSayfasi)
                {
                    // Internet yok / sunucuya ulasilamadi. Bu gelince otomatik tekrar dener.
                    HataGoster();
                }
                // Runs on success and on failure, so the splash closes either way.
                AcilisiKapat();
            };
            // Klavye kisayollari: WebView ici odaktayken de form kisayollari tetiklensin
            web.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.F11) TamEkranYap(!tam);
            };
            // Changing this text also triggers re-centring through the TextChanged handler.
            durum.Text = "Bağlanıyor…";
            core.Navigate(Program.AppUrl);
        }

        // Yalnizca http/https adresleri varsayilan tarayicida acilir.
        private static void TarayicidaAc(string adres)
        {
            Uri u;
            if (!Uri.TryCreate(adres, UriKind.Absolute, out u)) return;
            // Only absolute http or https addresses reach the shell; anything else is dropped
            // without notice.
            if (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps) return;
            // UseShellExecute opens the address with the system's default handler; launch errors
            // are ignored.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); } catch {}
        }

        /// <summary>Fiş/etiket için sessiz yazdır.</summary>
        public void SessizYazdir()
        {
            // Null print settings tell WebView2 to print with its default settings and printer,
            // without showing a dialog.
            web.CoreWebView2.PrintAsync(null);
        }

        public bool Tam { get { return tam; } }

        // Once Normal, sonra Maximized: pencere secili monitoru (kenarlikla calisma alanini) kaplar.
        public void TamEkranYap(bool acik)
        {
            // tam is read by the Tam property, by F11 toggling and by KonumKaydet.
            tam = acik;
            FormBorderStyle = acik ? FormBorderStyle.None : FormBorderStyle.Sizable;
            // Going to Normal first lets the change to Maximized apply again after the border
            // changes, so the window covers the full monitor, or its work area with the border.
            WindowState = FormWindowState.Normal;
            WindowState = FormWindowState.Maximized;
        }

        // ---- Pencere boyutu/konumu hatirlama (kayit defteri) ----
        private void KonumYukle()
        {
            // Yeni kurulum ya da kayit yokken: normal 1280x800 boyut, calisma alaninda ortalanmis ilk halde.
            Size = new Size(1280, 800);
            // Calisma alaninda ortalanmis
            var wa = Screen.PrimaryScreen.WorkingArea;
            // For example, a 1920x1040 working area at (0,0) gives a 1280x800 window at (320,120).
            Location = new Point(wa.Left + (wa.Width - Width) / 2, wa.Top + (wa.Height - Height) / 2);
            WindowState = FormWindowState.Maximized; // Load olayinda TamEkranYap(true) yine once Normal yapip dolduruyor
            try
            {
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Program.RegKey))
                {
                    // When no saved key exists, the defaults above remain.
                    if (k == null) return;
                    // Each saved value falls back to the current one, and each is cast to int; a
                    // stored non-integer throws, and the catch keeps whatever was already applied.
                    var r = new Rectangle((int)k.GetValue("X", Left), (int)k.GetValue("Y", Top), (int)k.GetValue("W", Width), (int)k.GetValue("H", Height));
                    bool gorunur = false;
                    foreach (var sc in Screen.AllScreens) if (sc.WorkingArea.IntersectsWith(r)) { gorunur = true; break; }
                    // Saved bounds are used only if they overlap some screen's working area and
                    // are at least the 900x600 minimum size.
                    if (gorunur && r.Width >= 900 && r.Height >= 600) { Location = r.Location; Size = r.Size; }
                    // A missing Max value defaults to 1, which means maximized.
                    WindowState = ((int)k.GetValue("Max", 1)) == 1 ? FormWindowState.Maximized : FormWindowState.Normal;
                }
            }
            catch {}
        }

        private void KonumKaydet()
        {
            try
            {
                using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Program.RegKey))
                {
                    // When maximized or minimized, RestoreBounds gives the normal-size rectangle,
                    // so the screen-filling size is never saved as the normal size.
                    var r = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                    k.SetValue("X", r.X); k.SetValue("Y", r.Y); k.SetValue("W", r.Width); k.SetValue("H", r.Height);
                    // Full-screen mode is saved as maximized.
                    k.SetValue("Max", (WindowState == FormWindowState.Maximized || tam) ? 1 : 0);
                }
            }
            catch {}
        }

        private void HataGoster()
        {
            hataSayfasi = true;
            web.CoreWebView2.NavigateToString(
                "<html><head><meta charset='utf-8'><style>body{margin:0;height:100vh;display:grid;place-items:center;" +
                "background:#0a0f1f;color:#fff;font-family:Segoe UI,sans-serif;text-align:center}div{max-width:460px;padding:30px;" +
                "border-radius:22px;background:#ffffff10;border:1px solid #ffffff22}h2{margin:0 0 10px}p{color:#b8c0d9;" +
                "line-height:1.6}button{margin-top:14px;padding:12px 26px;border:0;border-radius:12px;background:" +
                "linear-gradient(135deg,#22d3ee,#d946ef);color:#fff;font-size:15px;font-weight:600;cursor:pointer}</style></head><body>" +
                "<div><h2>İnternet bağlantısı bekleniyor</h2><p>Nexo'nun <b>ilk açılışı</b> için bir kere internet gerekiyor. " +
                "Bağlantı gelince otomatik açılacak.<br>Sonraki açılışlarda internetsiz de çalışır.</p>" +
                "<button onclick=\"location.href='" + Program.AppUrl + "'\">Tekrar dene</button></div></body></html>");
            // The timer is created once and reused, and Start is called again on each failure.
            if (tekrar == null) { tekrar = new Timer(); tekrar.Interval = 10000; tekrar.Tick += (s, e) => { if (!hataSayfasi) { tekrar.Stop(); return; } hataSayfasi = false; web.CoreWebView2.Navigate(Program.AppUrl); }; }
            tekrar.Start();
        }
    }
}
