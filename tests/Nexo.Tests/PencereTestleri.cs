using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Nexo.Tests
{
    [Collection("Nexo")]
    public class PencereTestleri
    {
        readonly Ortam ortam;
        public PencereTestleri(Ortam o) { ortam = o; }

        [Fact]
        public void IkinciBaslatmaUyariGosteripPencereAcmadanBiter()
        {
            using (new Oturum())
            {
                // A second Main runs in the same process while the first window is open. It must
                // show a warning and end without adding a second main window.
                var ikinci = Oturum.MainBaslat();
                Form kutu = null;
                // Any open form that is not an AnaPencere is taken to be the warning box.
                Assert.True(Ortam.Bekle(() => (kutu = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !(f is AnaPencere))) != null), "uyarı çıkmadı");
                // Mono'nun MessageBox formu metni kendi alanında tutar
                string metin = string.Join("|", kutu.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
                    .Where(a => a.FieldType == typeof(string)).Select(a => a.GetValue(kutu)));
                Assert.Contains("Nexo zaten açık.", metin);
                // The box is closed on its own thread. Only then can the second Main return.
                kutu.Invoke((Action)(() => kutu.Close()));
                Assert.True(ikinci.Join(5000));
                Assert.Single(Application.OpenForms.OfType<AnaPencere>());
            }
        }

        [Fact]
        public void AcilisEkraniIlkGezinmeBitenceKapanirPencereTamEkranAcilir()
        {
            // Bağlantıyı alıp yanıt vermeyen bir uç: gezinme sürdükçe açılış ekranı kalır
            var dinle = new TcpListener(IPAddress.Loopback, 0);
            dinle.Start();
            // The address is an unanswered listener with no trailing slash, so the first
            // navigation neither succeeds nor fails until the connection closes.
            Ortam.AdresYaz("https://127.0.0.1:" + ((IPEndPoint)dinle.LocalEndpoint).Port);
            try
            {
                using (var o = new Oturum(acilisBekle: false))
                {
                    // Pending turns true once Nexo connects. The connection is accepted but never
                    // answered.
                    Assert.True(Ortam.Bekle(dinle.Pending), "Nexo adrese bağlanmadı");
                    var baglanti = dinle.AcceptTcpClient();
                    Assert.True(o.Ui(() => o.Acilis.Visible));
                    Assert.Equal(new[] { "Nexo", "Bağlanıyor…", "Sürüm 1.5.3" }, o.Ui(() => o.Acilis.Controls.OfType<Label>().Select(l => l.Text).ToArray()));
                    Assert.NotNull(o.Ui(() => o.Acilis.Controls.OfType<PictureBox>().Single().Image));
                    Assert.True(o.Ana.Tam);
                    Assert.Equal(FormBorderStyle.None, o.Ui(() => o.Ana.FormBorderStyle));

                    // Closing the connection makes the stub's GET fail. The navigation then
                    // completes without success, and the splash must close anyway.
                    baglanti.Close();
                    Assert.True(Ortam.Bekle(() => !o.Ui(() => o.Acilis.Visible)), "açılış ekranı kapanmadı");
                }
            }
            finally { dinle.Stop(); Ortam.AdresYaz(ortam.Adres); }
        }

        [Fact]
        public void AdresTxtYalnizHttpsAlinirSonunaEgikCizgiEklenir()
        {
            try
            {
                // Surrounding spaces and the CRLF are trimmed and a slash is appended. An address
                // that already ends in a slash is kept as is. An http address or a missing file
                // falls back to DefaultUrl. Each AppUrl read picks up the current file.
                Ortam.AdresYaz("  https://kasa.example/magaza \r\n");
                Assert.Equal("https://kasa.example/magaza/", Program.AppUrl);
                Ortam.AdresYaz("https://kasa.example/");
                Assert.Equal("https://kasa.example/", Program.AppUrl);
                Ortam.AdresYaz("http://kasa.example/");
                Assert.Equal(Program.DefaultUrl, Program.AppUrl);
                File.Delete(Ortam.AdresDosya);
                Assert.Equal(Program.DefaultUrl, Program.AppUrl);
            }
            finally { Ortam.AdresYaz(ortam.Adres); }
        }

        [Fact]
        public void PencereAdrestekiSayfayiAcarBasligiSayfadanAlir()
        {
            using (var o = new Oturum())
            {
                // Each of these three page titles, including a bare address and an empty title,
                // must leave the window title as plain "Nexo".
                Assert.True(Ortam.Bekle(() => o.Baslik == "Satış — Nexo"), o.Baslik);
                foreach (var b in new[] { Tuple.Create("Market Stok Takip", "Nexo"), Tuple.Create("https://127.0.0.1/", "Nexo"), Tuple.Create("", "Nexo") })
                {
                    var core = o.Core;
                    o.Ui(() => core.NavigateToString("<html><head><title>" + b.Item1 + "</title></head><body></body></html>"));
                    Assert.True(Ortam.Bekle(() => o.Baslik == b.Item2), b.Item1 + " → " + o.Baslik);
                }
            }
        }

        [Fact]
        public void BaskaHostaGidilmezAyniHostVeIcAdresKalirDisPencereAcilmaz()
        {
            using (var o = new Oturum())
            {
                var core = o.Core;
                bool iptal = false;
                // Programınkinden sonra eklenir, kararını görür
                o.Ui(() => core.NavigationStarting += (s, e) => iptal = e.Cancel);
                // Because the stub raises NavigationStarting synchronously, iptal already holds
                // the program's decision when Invoke returns. Navigations that are not cancelled
                // keep loading in the background.
                Func<string, bool> git = uri => { o.Ui(() => core.Navigate(uri)); return iptal; };

                // A different host is blocked, and so is a different host name on the same port. A
                // path on the configured address, about:blank and a data: URL are allowed.
                Assert.True(git("https://baska.example/"));
                Assert.True(git("https://kasa.localhost:" + ortam.Port + "/"));
                Assert.False(git(ortam.Adres + "urunler"));
                Assert.False(git("about:blank"));
                Assert.False(git("data:text/html,<title>Veri</title>"));

                // A window.open to a foreign host yields no window and creates no MusteriPencere.
                Assert.Null(core.WindowOpen("https://baska.example/"));
                Assert.Empty(Application.OpenForms.OfType<MusteriPencere>());
            }
        }

        [Fact]
        public void MusteriEkraniAcilirTekKalirKendiHostundaKalirKapanir()
        {
            using (var o = new Oturum())
            {
                // WindowOpen runs on the test thread and waits on the request's event, which a
                // deferral keeps unset until the program completes it. A non-null result means the
                // program supplied the customer window's core.
                var ilkCore = o.Core.WindowOpen("about:blank");
                Assert.NotNull(ilkCore);
                var ilk = Application.OpenForms.OfType<MusteriPencere>().Single();
                Assert.Same(ilkCore, ilk.Invoke((Func<object>)(() => ilk.Web.CoreWebView2)));
                Size boy = (Size)ilk.Invoke((Func<object>)(() => ilk.Size));
                // The customer window is expected to be no larger than 1024 by 640.
                Assert.True(boy.Width <= 1024 && boy.Height <= 640, boy.ToString());

                // İkinci istek ilkini kapatır
                var musCore = o.Core.WindowOpen("about:blank");
                Assert.True(ilk.IsDisposed);
                var mus = Application.OpenForms.OfType<MusteriPencere>().Single();

                bool iptal = false;
                mus.Invoke((Action)(() => musCore.NavigationStarting += (s, e) => iptal = e.Cancel));
                mus.Invoke((Action)(() => musCore.Navigate("https://baska.example/")));
                Assert.True(iptal);
                mus.Invoke((Action)(() => musCore.Navigate(ortam.Adres)));
                Assert.False(iptal);
                // The customer window itself may not open further windows.
                Assert.Null(musCore.WindowOpen("about:blank"));

                // WindowClose raises WindowCloseRequested on the customer window's thread.
                // Disposal is polled because it may happen after that call returns.
                musCore.WindowClose();
                Assert.True(Ortam.Bekle(() => mus.IsDisposed), "window.close() müşteri ekranını kapatmadı");

                o.Core.WindowOpen("about:blank");
                mus = Application.OpenForms.OfType<MusteriPencere>().Single();
                // Closing the main window must also dispose an open customer window.
                o.Ui(() => o.Ana.Close());
                Assert.True(Ortam.Bekle(() => mus.IsDisposed), "ana pencereyle kapanmadı");
            }
        }

        [Fact]
        public void AdreseUlasilamazsaBekleSayfasiCikarSunucuGelinceSayfaAcilir()
        {
            // Nothing listens on this free port yet, so the first navigation fails and the printed
            // page is the waiting page.
            int port = Ortam.BosPort();
            Ortam.AdresYaz("https://127.0.0.1:" + port + "/");
            Process sunucu = null;
            try
            {
                using (var o = new Oturum())
                {
                    Assert.Contains("İnternet bağlantısı bekleniyor", o.Yazdir());
                    sunucu = Ortam.SunucuBaslat(port);
                    // The server is started on the same port afterwards. The program must load the
                    // real page on a later retry within 25 seconds.
                    Assert.True(Ortam.Bekle(() => o.Baslik == "Satış — Nexo", 25), "yeniden denemede sayfa açılmadı: " + o.Baslik);
                    Assert.Contains("Sepet boş", o.Yazdir());
                }
            }
            finally { try { sunucu?.Kill(); } catch { } Ortam.AdresYaz(ortam.Adres); }
        }

        [Fact]
        public void F11VeSayfaTamEkraniAcipKapatir()
        {
            using (var o = new Oturum())
            {
                Action f11 = () =>
                {
                    // The window is activated and the WebView2 focused so that the real F11 key
                    // press from xdotool reaches them. An X display is required.
                    o.Ui(() => { o.Ana.Activate(); o.Web.Focus(); });
                    Process.Start(new ProcessStartInfo("xdotool", "key F11") { UseShellExecute = false }).WaitForExit();
                };
                f11();
                // The session starts in full screen, so the first F11 leaves it with a sizable
                // border and the second returns to a borderless window.
                Assert.True(Ortam.Bekle(() => !o.Ana.Tam), "F11 tam ekrandan çıkarmadı");
                Assert.Equal(FormBorderStyle.Sizable, o.Ui(() => o.Ana.FormBorderStyle));
                f11();
                Assert.True(Ortam.Bekle(() => o.Ana.Tam), "F11 tam ekrana geçirmedi");
                Assert.Equal(FormBorderStyle.None, o.Ui(() => o.Ana.FormBorderStyle));

                // TamEkranAyarla returns the requested state. TamEkranMi is polled because the
                // change may take effect after the call returns.
                Assert.Equal(false, o.Nexo("TamEkranAyarla", false));
                Assert.True(Ortam.Bekle(() => !(bool)o.Nexo("TamEkranMi")));
                Assert.Equal(true, o.Nexo("TamEkranAyarla", true));
                Assert.True(Ortam.Bekle(() => (bool)o.Nexo("TamEkranMi")));
            }
        }

        [Fact]
        public void PencereKonumuKapanistaYazilirAcilistaOkunur()
        {
            var konum = new Rectangle(60, 40, 1000, 700);
            using (var o = new Oturum())
            {
                // The state is set to Normal first, so the assigned bounds are the ones stored on
                // closing.
                o.Ui(() => { o.Ana.WindowState = FormWindowState.Normal; o.Ana.Bounds = konum; });
                Assert.Equal("ok", o.Nexo("Kapat"));
                Assert.True(o.Is.Join(10000));
            }
            using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Nexo"))
            {
                // Tam ekran büyütülmüş sayılır
                Assert.Equal(new object[] { 60, 40, 1000, 700, 1 }, new[] { "X", "Y", "W", "H", "Max" }.Select(a => k.GetValue(a)).ToArray());
            }
            // A new AnaPencere must come up with exactly the stored bounds.
            Assert.Equal(konum, KonumYukle());

            // Hiçbir ekranda olmayan ya da 900x600'den küçük konum yok sayılır: ortalanmış 1280x800
            var ekran = Screen.PrimaryScreen.WorkingArea;
            // The default is a 1280x800 window centred in the primary working area. For example, a
            // 1920x1040 area at the origin gives (320, 120, 1280, 800).
            var varsayilan = new Rectangle(ekran.Left + (ekran.Width - 1280) / 2, ekran.Top + (ekran.Height - 800) / 2, 1280, 800);
            // The first rectangle lies on no screen, and the second is narrower than 900, so both
            // must fall back to the default.
            foreach (var r in new[] { new Rectangle(-5000, -5000, 1000, 700), new Rectangle(60, 40, 800, 700) })
            {
                using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Nexo"))
                {
                    k.SetValue("X", r.X); k.SetValue("Y", r.Y); k.SetValue("W", r.Width); k.SetValue("H", r.Height);
                }
                Assert.Equal(varsayilan, KonumYukle());
            }
        }

        // Yeni bir AnaPencere'nin kurucusunda okunan konum
        static Rectangle KonumYukle()
        {
            // The window is built and disposed without being shown, so Bounds is what the
            // constructor set from the registry.
            using (var p = new AnaPencere()) return p.Bounds;
        }
    }
}
