/*
 * Holds the program entry point, the start address, a bridge object for page script and a
 * start-at-sign-in setting. Main holds a named mutex so that a second launch shows a notice and
 * exits, then runs the main window until it closes. AppUrl chooses the address from an optional
 * text file beside the executable, falling back to a built-in default. NexoKopru is exposed to
 * script as a COM-visible host object and forwards calls to the window or the file system; most
 * members return "ok", a path, or an "hata: " message rather than throwing. OtoBaslat adds or
 * removes a per-user Run registry value pointing at the executable.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Nexo
{
    /// <summary>
    /// Nexo — İşletme Takip masaüstü penceresi.
    /// Uygulama adresini WebView2 içinde açar; WebView2 çalışma klasörü:
    /// %LocalAppData%\MarketProgrami\WebData
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Shown on the splash screen and returned to script by NexoKopru.Surum.
        /// </summary>
        public const string Surum = "1.5.1";
        public const string DefaultUrl = "https://app.kasa-uygulamasi.example/";
        public const string RegKey = @"Software\Nexo"; // pencere boyut/konum hatırası

        /// <summary>Ilk calisacak adres: programin yanindaki adres.txt (varsa, https:// ile baslar), yoksa DefaultUrl.</summary>
        public static string AppUrl
        {
            // Evaluated on every access, so each read goes back to the file.
            get
            {
                try
                {
                    string f = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "adres.txt");
                    if (File.Exists(f))
                    {
                        string u = File.ReadAllText(f).Trim();
                        if (u.StartsWith("https://")) return u.EndsWith("/") ? u : u + "/";
                    }
                }
                catch {}
                // A missing file, a non-https value or a read error all end here.
                return DefaultUrl;
            }
        }

        /// <summary>
        /// Windows Forms and the COM-based WebView2 control require a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // newInstance is true only when this process created the mutex; the using block keeps
            // it held until Application.Run returns.
            bool newInstance;
            // Ayni anda iki pencere acilmasin (otomatik baslatma + masaustu kisayolu ayni anda)
            using (var mtx = new System.Threading.Mutex(true, "Nexo_TekPencere", out newInstance))
            {
                if (!newInstance)
                {
                    MessageBox.Show("Nexo zaten açık. Görev çubuğundan pencereye geçebilirsiniz.",
                        "Nexo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new AnaPencere());
            }
        }
    }

    /// <summary>WebView2 köprüsü — JS: window.chrome.webview.hostObjects.nexo.*</summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
    public class NexoKopru
    {
        /// <summary>
        /// Every window action goes through this reference.
        /// </summary>
        private readonly AnaPencere pencere;
        public NexoKopru(AnaPencere p) { pencere = p; }

        public string Surum() { return Program.Surum; }

        /// <summary>Yazıcı iletişim kutusu açmadan, varsayılan yazıcıya yazdır.</summary>
        public string SessizYazdir()
        {
            // Exceptions become strings so script always receives a value.
            try { pencere.SessizYazdir(); return "ok"; }
            catch (Exception e) { return "hata: " + e.Message; }
        }

        // ---- Gunluk yerel yedek (Belgelerim\Nexo Yedekler) ----

        /// <summary>JSON yedegini "Belgelerim\Nexo Yedekler" klasorune yazar, son 30 dosyayi tutar.</summary>
        public string YerelYedek(string json)
        {
            try
            {
                // Null, empty or shorter-than-20-character input is rejected before anything is
                // written.
                if (string.IsNullOrEmpty(json) || json.Length < 20) return "hata: boş veri";
                string klasor = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Nexo Yedekler");
                Directory.CreateDirectory(klasor);
                // One file per local date, so a second backup on the same day overwrites the
                // first.
                string dosya = Path.Combine(klasor, "nexo_yedek_" + DateTime.Now.ToString("yyyy-MM-dd") + ".json");
                File.WriteAllText(dosya, json, new System.Text.UTF8Encoding(false));
                // The yyyy-MM-dd names sort by date, so descending order keeps the newest 30; with
                // 32 files, the two oldest are deleted, and a failed delete is skipped.
                var eski = new DirectoryInfo(klasor).GetFiles("nexo_yedek_*.json").OrderByDescending(x => x.Name).Skip(30);
                foreach (var f in eski) { try { f.Delete(); } catch {} }
                return dosya;
            }
            catch (Exception e) { return "hata: " + e.Message; }
        }

        /// <summary>Yedek klasorunu Gezgin'de acar.</summary>
        public string YedekKlasoruAc()
        {
            try
            {
                string klasor = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Nexo Yedekler");
                Directory.CreateDirectory(klasor);
                // The path is quoted so a folder name containing spaces reaches Explorer as one
                // argument.
                System.Diagnostics.Process.Start("explorer.exe", "\"" + klasor + "\"");
                return "ok";
            }
            catch (Exception e) { return "hata: " + e.Message; }
        }

        public string AltaAl()
        {
            // BeginInvoke queues the change on the UI thread and returns at once, so "ok" does not
            // mean it has already happened.
            pencere.BeginInvoke((Action)(() => pencere.WindowState = FormWindowState.Minimized));
            return "ok";
        }

        public string Kapat()
        {
            pencere.BeginInvoke((Action)(() => pencere.Close()));
            return "ok";
        }

        public bool TamEkranMi() { return pencere.Tam; }

        public bool TamEkranAyarla(bool acik)
        {
            pencere.BeginInvoke((Action)(() => pencere.TamEkranYap(acik)));
            // Returns the requested value, not the state after the change.
            return acik;
        }

        // ---- Windows ile birlikte başlatma ----

        public bool WindowsIleBaslat() { return OtoBaslat.Acik; }

        public void WindowsIleBaslatAyarla(bool acik) { OtoBaslat.Acik = acik; }
    }

    /// <summary>Windows oturum açılışında Nexo'yu başlatan kayıt ayarı — HKCU, yönetici gerekmez.</summary>
    static class OtoBaslat
    {
        private const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";

        public static bool Acik
        {
            get
            {
                // Counts as enabled whenever a value with that name exists, whatever path it
                // holds.
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Run))
                    return k != null && k.GetValue("Nexo") != null;
            }
            set
            {
                using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Run))
                {
                    // Quoting keeps a path with spaces intact; passing false to DeleteValue means
                    // a missing value raises no error.
                    if (value) k.SetValue("Nexo", "\"" + Application.ExecutablePath + "\"");
                    else k.DeleteValue("Nexo", false);
                }
            }
        }
    }
}
