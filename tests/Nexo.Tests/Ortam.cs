/*
 * Shared test setup and a per-test session of the real program. Ortam is one instance per
 * collection. It puts stubs/bin first on PATH, starts stubs/sunucu.py on a free loopback port, and
 * writes that server's address to adres.txt beside the executable. Dispose kills the server and
 * removes the file. Oturum starts Program.Main on its own STA thread, waits for the main window to
 * get a handle and for the splash panel to hide, and funnels every window access through Invoke.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Nexo.Tests
{
    /// <summary>
    /// All classes in the "Nexo" collection share one Ortam. xUnit runs their tests one after
    /// another, never in parallel, which matters because they share adres.txt, the registry and
    /// Application.OpenForms.
    /// </summary>
    [CollectionDefinition("Nexo")]
    public class NexoKoleksiyon : ICollectionFixture<Ortam> { }

    /// <summary>
    /// Testlerin ortak ortamı: stubs/ altındaki yerine geçen sunucu (yalnız 127.0.0.1), PATH'in başında
    /// stubs/bin (explorer.exe), Nexo.exe'nin yanında o sunucuyu gösteren adres.txt.
    /// </summary>
    public class Ortam : IDisposable
    {
        public static readonly string ExeKlasor = Path.GetDirectoryName(Application.ExecutablePath);
        public static readonly string AdresDosya = Path.Combine(ExeKlasor, "adres.txt");
        /// <summary>
        /// StubsBul walks up from the test's base directory to the first folder holding
        /// stubs/sunucu.py, and throws once it passes the root.
        /// </summary>
        public static readonly string Stubs = StubsBul();
        public readonly int Port = BosPort();
        public string Adres { get { return "https://localhost:" + Port + "/"; } }
        readonly Process sunucu;

        public Ortam()
        {
            // Prepending makes the stubs/bin copies win over any same-named programs later on
            // PATH.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Stubs, "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            sunucu = SunucuBaslat(Port);
            AdresYaz(Adres);
        }

        public static void AdresYaz(string adres) { File.WriteAllText(AdresDosya, adres); }

        static string StubsBul()
        {
            for (var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, "stubs", "sunucu.py"))) return Path.Combine(d.FullName, "stubs");
            throw new DirectoryNotFoundException("stubs/");
        }

        /// <summary>
        /// BosPort binds port 0 so the OS picks a free loopback port, reads the number, then
        /// releases the port for the server to take.
        /// </summary>
        public static int BosPort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        /// <summary>stubs/sunucu.py'yi başlatır, "hazır" satırını bekler.</summary>
        public static Process SunucuBaslat(int port)
        {
            var p = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Stubs, "sunucu.py") + "\" " + port)
            { UseShellExecute = false, RedirectStandardOutput = true });
            // ReadLine blocks until the server prints its first line. If the process exits first,
            // the result is null and the assertion fails.
            string satir = p.StandardOutput.ReadLine();
            Assert.StartsWith("hazır", satir);
            return p;
        }

        /// <summary>
        /// Bekle polls every 50 ms until the condition holds, returning true, or until the deadline
        /// passes, returning false. The default of 10 seconds means about 200 polls at most.
        /// </summary>
        public static bool Bekle(Func<bool> kosul, int saniye = 10)
        {
            var son = DateTime.Now.AddSeconds(saniye);
            while (!kosul())
            {
                if (DateTime.Now > son) return false;
                Thread.Sleep(50);
            }
            return true;
        }

        public void Dispose()
        {
            // Each cleanup step ignores its own failure, so the file is removed even if the server
            // has already exited.
            try { sunucu.Kill(); } catch { }
            try { File.Delete(AdresDosya); } catch { }
        }
    }

    /// <summary>
    /// Program.Main, kullanıcının başlattığı gibi kendi STA iş parçacığında; pencereye ve sayfaya
    /// erişim o iş parçacığı üzerinden.
    /// </summary>
    public sealed class Oturum : IDisposable
    {
        static readonly MethodInfo main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        public readonly Thread Is;
        public readonly AnaPencere Ana;

        public static Thread MainBaslat()
        {
            // WinForms needs an STA thread. Main is invoked with a null argument list.
            var t = new Thread(() => main.Invoke(null, null));
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            return t;
        }

        public Oturum(bool acilisBekle = true)
        {
            Is = MainBaslat();
            AnaPencere a = null;
            // The wait is for a handle and not just the form object, because Ui relies on
            // Ana.Invoke, which needs the handle.
            Assert.True(Ortam.Bekle(() => (a = Application.OpenForms.OfType<AnaPencere>().FirstOrDefault(f => f.IsHandleCreated)) != null), "AnaPencere açılmadı");
            Ana = a;
            // Passing false lets a test inspect the splash panel while the first navigation is
            // still open.
            if (acilisBekle) Assert.True(Ortam.Bekle(() => !Ui(() => Acilis.Visible)), "açılış ekranı kapanmadı");
        }

        /// <summary>
        /// Invoke runs the delegate on the window's thread and blocks until it returns or throws.
        /// </summary>
        public T Ui<T>(Func<T> f) { return (T)Ana.Invoke(f); }
        public void Ui(Action a) { Ana.Invoke(a); }

        public WebView2 Web { get { return Ana.Controls.OfType<WebView2>().First(); } }
        /// <summary>
        /// The splash is taken to be the first Panel among the main window's direct controls, and
        /// Web the first WebView2.
        /// </summary>
        public Panel Acilis { get { return Ana.Controls.OfType<Panel>().First(); } }
        public CoreWebView2 Core { get { return Ui(() => Web.CoreWebView2); } }
        public string Baslik { get { return Ui(() => Ana.Text); } }

        /// <summary>Sayfanın chrome.webview.hostObjects.nexo.X(...) çağrısı.</summary>
        public object Nexo(string metot, params object[] args) { return Core.CallHostObject("nexo", metot, args); }

        /// <summary>SessizYazdir ile yazıcıya (standart çıkışa) giden sayfa metni.</summary>
        public string Yazdir()
        {
            // The stub's PrintAsync writes the page text to standard output, so Console.Out is
            // captured here. The finally block restores it even when the assertion fails.
            var eski = Console.Out;
            var yaz = new StringWriter();
            Console.SetOut(yaz);
            try { Assert.Equal("ok", Nexo("SessizYazdir")); }
            finally { Console.SetOut(eski); }
            return yaz.ToString();
        }

        public void Dispose()
        {
            // The window is closed only while Main still runs, and any error from an already
            // disposed window is ignored. The Main thread must then end within ten seconds.
            if (Is.IsAlive) try { Ui(() => Ana.Close()); } catch { }
            Assert.True(Is.Join(10000), "Program.Main bitmedi");
        }
    }
}
