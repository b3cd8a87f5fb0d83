/*
 * Hosts a web application in a WebView2 inside a WinForms main window, and shows a splash panel
 * until the first navigation completes. The Load handler makes the window full screen and then
 * runs Baslat. Baslat creates a WebView2 environment under the local app data folder, configures
 * the control and navigates to Program.AppUrl. Navigations to other hosts are cancelled, and http,
 * https or mailto targets are handed to the shell instead. An about:blank new-window request opens
 * a MusteriPencere built on the same environment, full screen on another monitor when one exists.
 * Window bounds are kept in the current user's registry, and a failed load shows an inline page
 * that retries every ten seconds.
 */
using System;
using System.Threading.Tasks;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Nexo
{
    /// <summary>
    /// The fields below are shared by the constructor, the Load-time setup in Baslat and the event
    /// handlers that Baslat attaches.
    /// </summary>
    public class AnaPencere : Form
    {
        readonly WebView2 web;
        Panel acilis;
        Label durum;
        Timer tekrar;
        /// <summary>
        /// hataSayfasi is set while the offline page is shown, acildi makes the splash close only
        /// once, and tam records borderless full screen.
        /// </summary>
        bool hataSayfasi, acildi, tam;
        string izinliHost;
        /// <summary>
        /// Created once in Baslat and passed to the customer window, so both WebView2 controls run
        /// on the same environment.
        /// </summary>
        CoreWebView2Environment ortam;
        /// <summary>
        /// At most one customer window is kept; a new about:blank request closes the previous one
        /// first.
        /// </summary>
        MusteriPencere mus;

        public AnaPencere()
        {
            Text = "Nexo";
            // If icon extraction throws, the default form icon stays.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            StartPosition = FormStartPosition.Manual;
            MinimumSize = new Size(900, 600);
            BackColor = Program.Zemin;
            // Runs before the WebView2 exists and sets size, location and window state from
            // defaults or saved registry values.
            KonumYukle();

            web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Program.Zemin };
            Controls.Add(web);
            // The splash panel is added after the WebView2 and brought to front, so it covers the
            // browser until AcilisiKapat hides it.
            AcilisEkraniOlustur();

            Load += async (s, e) => { TamEkranYap(true); await Baslat(); };
            // Bounds are saved before the customer window is closed, so closing the main window
            // also closes any open customer screen.
            FormClosing += (s, e) => { KonumKaydet(); try { if (mus != null && !mus.IsDisposed) mus.Close(); } catch { } };
        }

        /// <summary>Açılışta gömülü logo + "Nexo" + yüklenme göstergesi — WebView2 boyanıncaya kadar siyah ekran yok.</summary>
        void AcilisEkraniOlustur()
        {
            acilis = new Panel { Dock = DockStyle.Fill, BackColor = Program.Zemin };
            var logo = new PictureBox { Size = new Size(140, 140), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent };
            try
            {
                // The logo comes from the embedded resource named splash.png; if it is absent the
                // stream is null and the picture stays empty. The Bitmap copy lets the stream and
                // source image be disposed.
                using (var st = Assembly.GetExecutingAssembly().GetManifestResourceStream("splash.png"))
                    if (st != null) using (var kaynak = Image.FromStream(st)) logo.Image = new Bitmap(kaynak);
            }
            catch { }

            var ad = new Label { Text = "Nexo", ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 30f), AutoSize = true, BackColor = Color.Transparent };
            durum = new Label { Text = "Yükleniyor…", ForeColor = Color.FromArgb(148, 163, 184), Font = new Font("Segoe UI", 11f), AutoSize = true, BackColor = Color.Transparent };
            var surum = new Label { Text = "Sürüm " + Program.Surum, ForeColor = Color.FromArgb(71, 85, 105), Font = new Font("Segoe UI", 9f), AutoSize = true, BackColor = Color.Transparent };

            acilis.Controls.Add(logo); acilis.Controls.Add(ad); acilis.Controls.Add(durum); acilis.Controls.Add(surum);
            // Centres the controls on the panel's middle. For a 1280x800 panel, cx=640 and cy=400,
            // so the 140-pixel logo sits at (570, 250), the name starts at y=402, the status at
            // y=462, and the version 40 pixels above the bottom.
            EventHandler yerles = (s, e) =>
            {
                int cx = acilis.Width / 2, cy = acilis.Height / 2;
                logo.Location = new Point(cx - 70, cy - 150);
                ad.Location = new Point(cx - ad.Width / 2, cy + 2);
                durum.Location = new Point(cx - durum.Width / 2, cy + 62);
                surum.Location = new Point(cx - surum.Width / 2, acilis.Height - 40);
            };
            // AutoSize labels change width when their text changes, so the layout is rerun to keep
            // the status line centred.
            acilis.Resize += yerles; durum.TextChanged += yerles;
            acilis.Layout += (s, e) => yerles(s, e);
            Controls.Add(acilis); acilis.BringToFront();
        }

        /// <summary>
        /// Called after every completed navigation, but only the first call hides the splash and
        /// moves focus to the browser.
        /// </summary>
        void AcilisiKapat()
        {
            if (acildi) return;
            acildi = true;
            acilis.Visible = false;
            web.Focus();
        }

        /// <summary>
        /// Only absolute http, https and mailto addresses are passed to the shell; any other scheme
        /// is ignored.
        /// </summary>
        static bool DisAdresAcilabilir(string adres)
        {
            return Uri.TryCreate(adres, UriKind.Absolute, out var u)
                && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeMailto);
        }

        async Task Baslat()
        {
            // Browser profile data goes to LocalApplicationData\<Program.VeriKlasor>\WebData, so
            // cookies and cache persist between runs.
            string veri = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Program.VeriKlasor, "WebData");
            try
            {
                // If the runtime cannot start, the message is shown and the form closes, and no
                // handler below is attached.
                ortam = await CoreWebView2Environment.CreateAsync(null, veri, null);
                await web.EnsureCoreWebView2Async(ortam);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Program penceresi başlatılamadı.\n\nBu bilgisayarda \"Microsoft Edge WebView2\" bileşeni eksik olabilir. Kurulum dosyasını tekrar çalıştırın.\n\nAyrıntı: " + ex.Message,
                    "Nexo", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close(); return;
            }
            var c = web.CoreWebView2;
            izinliHost = new Uri(Program.AppUrl).Host;
            c.Settings.AreDevToolsEnabled = false;
            c.Settings.IsStatusBarEnabled = false;
            c.Settings.IsPasswordAutosaveEnabled = false;
            c.Settings.IsGeneralAutofillEnabled = false;
            // Host objects must be allowed for AddHostObjectToScript; page script reaches the
            // NexoKopru instance, built with this form, under the name nexo.
            c.Settings.AreHostObjectsAllowed = true;
            c.AddHostObjectToScript("nexo", new NexoKopru(this));

            c.DocumentTitleChanged += (s, e) =>
            {
                // Examples: "Market Stok Takip" becomes "Nexo" and stays as it is, "Kasa" becomes
                // "Kasa — Nexo", and a title starting with http becomes "Nexo".
                var baslik = c.DocumentTitle?.Replace("Market Stok Takip", "Nexo");
                Text = string.IsNullOrEmpty(baslik) || baslik.StartsWith("http") ? "Nexo"
                     : baslik == "Nexo" ? baslik : baslik + " — Nexo";
            };

            // Güvenlik: programın iç sayfalarından dışarı gidilmez — haricî bağlantılar tarayıcıda açılır
            c.NavigationStarting += (s, e) =>
            {
                // URIs that do not parse are let through. The data, about, blob and javascript
                // schemes have no host to check, so they are allowed.
                if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri)) return;
                if (uri.Scheme == "data" || uri.Scheme == "about" || uri.Scheme == "blob" || uri.Scheme == "javascript") return;
                if (!string.Equals(uri.Host, izinliHost, StringComparison.OrdinalIgnoreCase))
                {
                    // Any other host, subdomains included, is cancelled here before it can load
                    // inside the program.
                    e.Cancel = true;
                    if (DisAdresAcilabilir(e.Uri))
                        try { Process.Start(new ProcessStartInfo(e.Uri) { UseShellExecute = true }); } catch { }
                }
            };

            // "Müşteri ekranı" — WebView2 pencere açma isteği JS/link/target=_blank/window.open'tan gelir
            // about:blank isteğine, aynı ortamda hazırlanan müşteri penceresinin WebView2'si verilir.
            c.NewWindowRequested += async (s, e) =>
            {
                // Only about:blank counts as a customer-screen request. Any other target is marked
                // handled, so no WebView2 popup opens.
                if (e.Uri == "about:blank")
                {
                    var d = e.GetDeferral(); // await'ten önce, çünkü e asenkron durumda erişilemez
                    try
                    {
                        // Closing the previous window keeps a single customer screen.
                        if (mus != null && !mus.IsDisposed) { try { mus.Close(); } catch { } }
                        mus = new MusteriPencere(this);
                        mus.Show();
                        // CoreWebView2 is null until Hazirla finishes, so it must complete before
                        // NewWindow is assigned.
                        await mus.Hazirla(ortam, izinliHost);
                        e.NewWindow = mus.Web.CoreWebView2;
                        e.Handled = true;
                    }
                    catch { e.Handled = true; try { if (mus != null) mus.Close(); } catch { } }
                    finally { d.Complete(); }
                    // mus.Show activates the customer window, so focus is handed back to the main
                    // window.
                    try { Activate(); web.Focus(); } catch { }
                    return;
                }
                e.Handled = true;
                if (DisAdresAcilabilir(e.Uri))
                    try { Process.Start(new ProcessStartInfo(e.Uri) { UseShellExecute = true }); } catch { }
            };

            c.NavigationCompleted += (s, e) =>
            {
                // While hataSayfasi is set, further failures do not rebuild the offline page.
                if (!e.IsSuccess && !hataSayfasi) HataGoster();
                AcilisiKapat();
            };
            web.KeyDown += (s, e) => { if (e.KeyCode == Keys.F11) TamEkranYap(!tam); };

            // Changing the status text also recentres it through the TextChanged layout handler.
            durum.Text = "Bağlanıyor…";
            c.Navigate(Program.AppUrl);
        }

        // ---- yardımcı işlevler ----
        public bool Tam { get { return tam; } }

        /// <summary>Sessiz yazdırma — varsayılan ayarlarla, diyalog olmadan.</summary>
        public void SessizYazdir() { web.CoreWebView2.PrintAsync(null); }

        /// <summary>
        /// Called with true on Load and toggled by F11. tam is set first, so KonumKaydet records
        /// Max=1 while the window is full screen.
        /// </summary>
        public void TamEkranYap(bool acik)
        {
            tam = acik;
            FormBorderStyle = acik ? FormBorderStyle.None : FormBorderStyle.Sizable;
            // Assigning Maximized when it is already Maximized does nothing. Passing through
            // Normal makes the window maximize again with its new border: over the whole screen
            // when borderless, over the working area when it has its border back.
            WindowState = FormWindowState.Normal;   // önceki pencere durumunu sıfırla
            WindowState = FormWindowState.Maximized;
        }

        void KonumYukle()
        {
            // Varsayılan: ana ekranda ortalanmış 1280x800
            Size = new Size(1280, 800);
            var ekran = Screen.PrimaryScreen.WorkingArea;
            // Centres the window on the primary working area; for a 1920x1040 area at the origin
            // this gives (320, 120).
            Location = new Point(ekran.Left + (ekran.Width - Width) / 2, ekran.Top + (ekran.Height - Height) / 2);
            WindowState = FormWindowState.Maximized;   // tam ekran açılış: ana pencere makinenin çalışma alanını kaplar

            try
            {
                using (var anah = Registry.CurrentUser.OpenSubKey(Program.RegKey))
                {
                    if (anah == null) return;
                    // Missing values fall back to the current bounds. A stored value of another
                    // type makes the cast throw, which the catch absorbs, leaving the defaults.
                    var r = new Rectangle((int)anah.GetValue("X", Left), (int)anah.GetValue("Y", Top),
                                          (int)anah.GetValue("W", Width), (int)anah.GetValue("H", Height));
                    // Yalnız görünür bir ekran içindeyse uygula (monitör çıkarılırsa pencere kaybolmasın)
                    if (Screen.AllScreens.Any(sc => sc.WorkingArea.IntersectsWith(r)) && r.Width >= 900 && r.Height >= 600)
                    {
                        Location = r.Location; Size = r.Size;
                    }
                    // Max defaults to 1, so a key without it opens maximized.
                    WindowState = (int)anah.GetValue("Max", 1) == 1 ? FormWindowState.Maximized : FormWindowState.Normal;
                }
            }
            catch { }
        }

        void KonumKaydet()
        {
            try
            {
                using (var anah = Registry.CurrentUser.CreateSubKey(Program.RegKey))
                {
                    // When maximized or minimized, RestoreBounds gives the normal-state rectangle,
                    // so the size saved is the one to restore.
                    var b = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                    anah.SetValue("X", b.X); anah.SetValue("Y", b.Y);
                    anah.SetValue("W", b.Width); anah.SetValue("H", b.Height);
                    // Full screen is saved as maximized.
                    anah.SetValue("Max", WindowState == FormWindowState.Maximized || tam ? 1 : 0);
                }
            }
            catch { }
        }

        /// <summary>İnternet yoksa nazik bir sayfa göster ve bağlantı gelince otomatik yeniden dene.</summary>
        void HataGoster()
        {
            // Marks the offline page as shown; NavigationCompleted skips HataGoster while this
            // flag is set.
            hataSayfasi = true;
            web.CoreWebView2.NavigateToString(
                "<html><head><meta charset='utf-8'><style>" +
                "body{margin:0;height:100vh;display:grid;place-items:center;background:#0a0f1f;color:#fff;font-family:Segoe UI,sans-serif;text-align:center}" +
                "div{max-width:460px;padding:30px;border-radius:22px;background:#ffffff10;border:1px solid #ffffff22}" +
                "h2{margin:0 0 10px}p{color:#b8c0d9;line-height:1.6}" +
                "button{margin-top:14px;padding:12px 26px;border:0;border-radius:12px;background:linear-gradient(135deg,#22d3ee,#d946ef);" +
                "color:#fff;font-size:15px;font-weight:600;cursor:pointer}" +
                "</style></head><body><div>" +
                "<h2>İnternet bağlantısı bekleniyor</h2>" +
                "<p>Nexo programının <b>ilk açılışı</b> için bir kere internet gerekiyor. Bağlantı gelince otomatik açılacak.<br>" +
                "Sonraki açılışlarda internetsiz de çalışır.</p>" +
                "<button onclick=\"location.href='" + Program.AppUrl + "'\">Tekrar dene</button>" +
                "</div></body></html>");
            // The timer is created once and reused; each call restarts it.
            if (tekrar == null)
            {
                tekrar = new Timer { Interval = 10000 };
                tekrar.Tick += (s, e) =>
                {
                    // The flag is cleared before each retry. If the retry fails, HataGoster sets
                    // it again and restarts the timer; if it succeeds, the next tick finds it
                    // clear and stops the timer.
                    if (!hataSayfasi) { tekrar.Stop(); return; }
                    hataSayfasi = false;
                    web.CoreWebView2.Navigate(Program.AppUrl);
                };
            }
            tekrar.Start();
        }
    }

    /// <summary>Müşteri ekranı penceresi: ikinci monitör varsa orada tam ekran, yoksa ortalanmış normal pencere.</summary>
    public class MusteriPencere : Form
    {
        readonly Form ana;
        bool tekEkran;
        public readonly WebView2 Web = new WebView2();

        public MusteriPencere(Form ana)
        {
            this.ana = ana;
            Text = "Nexo — Müşteri Ekranı";
            try { Icon = ana.Icon; } catch { }
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.Black;
            ShowInTaskbar = false;
            Web.Dock = DockStyle.Fill;
            Web.DefaultBackgroundColor = Color.Black;
            Controls.Add(Web);

            var anaEkran = Screen.FromControl(ana);
            // Picks the first screen whose device name differs from the screen holding the main
            // window; null means there is only one screen.
            var digerEkran = Screen.AllScreens.FirstOrDefault(sc => sc.DeviceName != anaEkran.DeviceName);
            tekEkran = (digerEkran == null);
            if (tekEkran)
            {
                FormBorderStyle = FormBorderStyle.Sizable;
                var r = anaEkran.WorkingArea;
                // Leaves an 80-pixel margin on small screens: a 1000x700 working area gives a
                // 920x620 window, while larger areas cap it at 1024x640.
                Size = new Size(Math.Min(1024, r.Width - 80), Math.Min(640, r.Height - 80));
                Location = new Point(r.Left + (r.Width - Width) / 2, r.Top + (r.Height - Height) / 2);
            }
            else
            {
                FormBorderStyle = FormBorderStyle.None;
                // Borderless window covering the second screen's full bounds, taskbar area
                // included.
                Bounds = digerEkran.Bounds;
            }
        }

        /// <summary>WebView2'yi ana pencereyle aynı ortamda hazırlar — müşteri ekranı yalnız aynı host'taki sayfalara gidebilir.</summary>
        public async Task Hazirla(CoreWebView2Environment env, string host)
        {
            // Must be awaited before the settings below, since CoreWebView2 is null until
            // initialization finishes.
            await Web.EnsureCoreWebView2Async(env);
            var c = Web.CoreWebView2;
            c.Settings.AreDevToolsEnabled = false;
            c.Settings.IsStatusBarEnabled = false;
            c.Settings.AreDefaultContextMenusEnabled = false;
            c.Settings.IsZoomControlEnabled = false;
            c.Settings.IsPasswordAutosaveEnabled = false;
            c.Settings.IsGeneralAutofillEnabled = false;
            // Page calls to window.close reach this event; BeginInvoke runs Close after the
            // WebView2 callback returns.
            c.WindowCloseRequested += (s, e) => { try { BeginInvoke((Action)(() => Close())); } catch { } };
            // Popups from the customer screen are suppressed.
            c.NewWindowRequested += (s, e) => e.Handled = true;
            c.NavigationStarting += (s, e) =>
            {
                if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri)) return;
                if (uri.Scheme == "about" || uri.Scheme == "data" || uri.Scheme == "blob") return;
                // Uses the host passed from the main window, so the customer screen stays on the
                // same site.
                if (!string.Equals(uri.Host, host, StringComparison.OrdinalIgnoreCase)) e.Cancel = true;
            };
        }
    }
}
