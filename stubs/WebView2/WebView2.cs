// ==============================================================
// STAND-IN for the Microsoft Edge WebView2 runtime and its WinForms control, used where that
// runtime can't run (Linux, Mono). It holds only the members that src/ calls, plus the page's own
// part, which script does in the real runtime: CallHostObject (chrome.webview.hostObjects.X.Y(...)),
// WindowOpen (window.open) and WindowClose (window.close). Call those from another thread than
// the UI one, as the page's script runs beside it.
// Navigate really GETs the address (the loopback stand-in server's self-signed certificate is
// accepted), takes the <title> and raises the events on the UI thread. PrintAsync writes the
// page's text to standard output, standing in for the default printer.
// ==============================================================
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public WebView2()
        {
            SetStyle(ControlStyles.Selectable | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = true;
        }

        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }
        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// This stub completes at once and ignores the environment argument. The real control
        /// starts the browser process from that environment and finishes asynchronously.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }

        // Adres ve sayfanın metni
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (CoreWebView2 == null) return;
            TextRenderer.DrawText(e.Graphics, CoreWebView2.Adres + "\n\n" + CoreWebView2.Metin, Font, Rectangle.Inflate(ClientRectangle, -20, -20),
                BackColor.GetBrightness() < 0.5f ? Color.White : Color.Black, TextFormatFlags.WordBreak);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, object options = null)
        {
            // Only the user data folder is created here, and browserExecutableFolder and options
            // are ignored. The real runtime uses them to find and start the browser.
            if (!string.IsNullOrEmpty(userDataFolder)) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        /// <summary>
        /// Of these settings, this stub reads only AreHostObjectsAllowed, and the rest have no
        /// effect. The real runtime applies all of them.
        /// </summary>
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool AreHostObjectsAllowed { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool basarili) { IsSuccess = basarili; }
        public bool IsSuccess { get; }
    }

    public class CoreWebView2Deferral
    {
        readonly ManualResetEventSlim bitti;
        internal CoreWebView2Deferral(ManualResetEventSlim b) { bitti = b; }
        public void Complete() { bitti.Set(); }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal readonly ManualResetEventSlim Bitti = new ManualResetEventSlim(true);
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Handled { get; set; }
        public CoreWebView2 NewWindow { get; set; }
        public CoreWebView2Deferral GetDeferral() { Bitti.Reset(); return new CoreWebView2Deferral(Bitti); }
    }

    public class CoreWebView2
    {
        // Olaylar bu denetimin iş parçacığında (UI) doğar
        readonly Control gorunum;
        readonly Dictionary<string, object> nesneler = new Dictionary<string, object>();
        string html = "";
        internal string Adres = "";

        internal CoreWebView2(Control g) { gorunum = g; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string DocumentTitle { get; private set; } = "";

        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<object> WindowCloseRequested;

        public void AddHostObjectToScript(string name, object rawObject) { nesneler[name] = rawObject; }

        public void Navigate(string uri) { Git(uri, null); }
        public void NavigateToString(string htmlContent) { Git("about:blank", htmlContent); }

        public Task PrintAsync(object printSettings)
        {
            Console.WriteLine(Metin);
            return Task.FromResult(0);
        }

        // ---- sayfanın kendi tarafı (gerçek çalışma zamanında betik) ----

        public object CallHostObject(string name, string method, params object[] args)
        {
            object sonuc = null;
            Sayfada(() =>
            {
                if (!Settings.AreHostObjectsAllowed) throw new InvalidOperationException("Host objects are not allowed.");
                object nesne = nesneler[name];
                var m = nesne.GetType().GetMethod(method);
                var p = m.GetParameters();
                sonuc = m.Invoke(nesne, args.Select((a, i) => Convert.ChangeType(a, p[i].ParameterType)).ToArray());
            });
            return sonuc;
        }

        public CoreWebView2 WindowOpen(string uri)
        {
            var e = new CoreWebView2NewWindowRequestedEventArgs(uri);
            Sayfada(() => NewWindowRequested?.Invoke(this, e));
            e.Bitti.Wait();
            // In this stub an unhandled request gives null and opens nothing. The real runtime
            // opens its own popup window when Handled stays false.
            if (!e.Handled || e.NewWindow == null) return null;
            Sayfada(() => e.NewWindow.Navigate(uri));
            return e.NewWindow;
        }

        public void WindowClose() { Sayfada(() => WindowCloseRequested?.Invoke(this, null)); }

        // ---- yardımcılar ----

        void Sayfada(Action islem)
        {
            if (gorunum.InvokeRequired) gorunum.Invoke(islem);
            else islem();
        }

        void Git(string uri, string icerik)
        {
            var bas = new CoreWebView2NavigationStartingEventArgs(uri);
            // Here NavigationStarting is raised before Navigate returns, so a handler's Cancel is
            // known at once. The real runtime raises it asynchronously, after Navigate has
            // returned.
            NavigationStarting?.Invoke(this, bas);
            if (bas.Cancel) return;
            Task.Run(() => { try { return icerik ?? Getir(uri); } catch { return null; } })
                .ContinueWith(t => gorunum.BeginInvoke((Action)(() => Yuklendi(uri, t.Result))));
        }

        void Yuklendi(string uri, string sayfa)
        {
            Adres = uri;
            html = sayfa ?? "";
            var m = Regex.Match(html, "<title[^>]*>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            string baslik = m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value).Trim() : uri;
            if (baslik != DocumentTitle) { DocumentTitle = baslik; DocumentTitleChanged?.Invoke(this, null); }
            gorunum.Invalidate();
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(sayfa != null));
        }

        static string Getir(string uri)
        {
            var u = new Uri(uri);
            if (u.Scheme == "about") return "";
            if (u.Scheme == "data") return Uri.UnescapeDataString(uri.Substring(uri.IndexOf(',') + 1));
            var istek = (HttpWebRequest)WebRequest.Create(u);
            // Only the loopback stand-in server's own certificate is taken without a chain.
            istek.ServerCertificateValidationCallback = (s, c, z, h) => h == SslPolicyErrors.None || u.IsLoopback;
            using (var yanit = istek.GetResponse())
            using (var oku = new StreamReader(yanit.GetResponseStream(), Encoding.UTF8))
                return oku.ReadToEnd();
        }

        // Sayfanın görünen metni: başlık, betik ve stil dışındaki yazılar
        internal string Metin
        {
            get
            {
                string s = Regex.Replace(html, "<(head|script|style)[^>]*>.*?</\\1>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                return Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(s, "<[^>]+>", " ")), "\\s+", " ").Trim();
            }
        }
    }
}
