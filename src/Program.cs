/*
 * Starts a single-instance WinForms app that runs an AnaPencere form, and defines a COM-visible
 * bridge object with window control, silent printing, local JSON backups and Windows autostart. A
 * named mutex stops a second launch, which only shows a message. The bridge saves backups under
 * Documents, gzips plain backups older than seven days after each save, reports backup counts and
 * sizes as a hand-built JSON string, and deletes old backups. Bridge methods usually return "ok"
 * or a result, and on failure return "hata: " plus the exception message instead of throwing.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Nexo
{
    internal static class Program
    {
        public const string Surum = "1.5.3";
        public const string AppAd = "Nexo";
        public const string DefaultUrl = "https://app.pos-server.example/";
        public const string RegKey = @"Software\Nexo";  // kayıt defteri
        public const string RunAd = "Nexo";               // Windows ile başlayanlar altındaki giriş adı
        public const string VeriKlasor = "MarketProgrami";

        // Adres: EXE'nin yanındaki adres.txt (tek satır https://....../) varsa onu kullan.
        // Yoksa yukarıdaki sabit. Sunucunun adresi değişirse EXE'yi değiştirmeye gerek kalmaz.
        public static string AppUrl
        {
            get
            {
                // Any error while reading adres.txt is swallowed and the constant is used. The
                // file is read again on every access, so an edit takes effect without a restart.
                try
                {
                    string dosya = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "adres.txt");
                    if (File.Exists(dosya))
                    {
                        string s = File.ReadAllText(dosya).Trim();
                        if (s.StartsWith("https://"))
                            return s.EndsWith("/") ? s : s + "/";
                    }
                }
                catch { }
                return DefaultUrl;
            }
        }

        public static readonly Color Zemin = Color.FromArgb(10, 15, 31);

        [STAThread]
        private static void Main()
        {
            // TEK PENCERE: ikinci kez çalıştırılınca yeni pencere açılmaz, uyarı gösterilir.
            bool tek;
            // tek is true only when this call created the named mutex. The using block keeps it
            // held until Application.Run returns.
            using (var mutex = new System.Threading.Mutex(true, @"Nexo_TekPencere", out tek))
            {
                if (!tek)
                {
                    MessageBox.Show("Nexo zaten açık. Görev çubuğundan pencereye geçebilirsiniz.", "Nexo",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new AnaPencere());
            }
        }
    }

    // ==============================================================
    // JS ↔ .NET köprüsü
    // Hatalar sessizce yutulmaz; "hata: ..." döner.
    // ==============================================================
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class NexoKopru
    {
        /// <summary>
        /// Window actions go through BeginInvoke, which queues the action on the form's message
        /// loop and returns at once. So "ok" means the action was queued, not that it finished.
        /// </summary>
        private readonly AnaPencere pencere;
        public NexoKopru(AnaPencere p) { pencere = p; }

        public string Surum() { return Program.Surum; }

        public string SessizYazdir() { try { pencere.SessizYazdir(); return "ok"; } catch (Exception e) { return "hata: " + e.Message; } }

        // Yedek — kullanıcının Belgelerindeki "Nexo Yedekler" klasöründe.
        private static string YedekDir()
        {
            string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Nexo Yedekler");
            Directory.CreateDirectory(d);
            return d;
        }
        private static DateTime YedekTarih(FileInfo f)
        {
            // After the prefix is removed, the first ten characters are parsed as yyyy-MM-dd. If
            // parsing fails, the file's last write date is used instead.
            string ad = f.Name.Replace("nexo_yedek_", "");
            DateTime d;
            if (ad.Length >= 10 && DateTime.TryParseExact(ad.Substring(0, 10), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out d))
                return d;
            return f.LastWriteTime.Date;
        }
        private static FileInfo[] YedekDosyalar()
        {
            // Temporary ".yaziliyor" files match the prefix but fail the extension test, so they
            // are never listed.
            return new DirectoryInfo(YedekDir()).GetFiles("nexo_yedek_*").Where(x => x.Name.EndsWith(".json") || x.Name.EndsWith(".json.gz")).ToArray();
        }

        public string YerelYedek(string json)
        {
            try
            {
                // Input shorter than 20 characters counts as empty.
                if (string.IsNullOrEmpty(json) || json.Length < 20) return "hata: boş veri";
                string dir = YedekDir();
                // The name holds only the day, so a second save on the same day replaces that
                // day's file.
                string dosya = Path.Combine(dir, "nexo_yedek_" + DateTime.Now.ToString("yyyy-MM-dd") + ".json");
                string gecici = dosya + ".yaziliyor";
                // Writing to a temp file first means a failed write leaves the existing file for
                // the day untouched.
                File.WriteAllText(gecici, json, new System.Text.UTF8Encoding(false));
                if (File.Exists(dosya)) File.Delete(dosya);
                File.Move(gecici, dosya);
                // A compression failure does not fail the save; the path is still returned.
                try { Sikistir(); } catch { }
                return dosya;
            }
            catch (Exception e) { return "hata: " + e.Message; }
        }

        // 7 günden eski .json dosyaları sıkıştırılır
        private static void Sikistir()
        {
            DateTime sinir = DateTime.Today.AddDays(-7);
            foreach (var f in YedekDosyalar())
            {
                if (!f.Name.EndsWith(".json")) continue;
                // Files dated today minus seven days or later stay uncompressed.
                if (YedekTarih(f) >= sinir) continue;
                string gz = f.FullName + ".gz";
                // If the .gz already exists, the file is skipped, so that .json is never removed.
                if (File.Exists(gz)) continue;
                using (var kaynak = File.OpenRead(f.FullName))
                using (var hedef = File.Create(gz + ".yaziliyor"))
                using (var gzip = new System.IO.Compression.GZipStream(hedef, System.IO.Compression.CompressionMode.Compress))
                    kaynak.CopyTo(gzip);
                // The rename runs after the streams are disposed, so the gzip data has been fully
                // written.
                File.Move(gz + ".yaziliyor", gz);
                // The original is deleted only when the archive is non-empty.
                if (new FileInfo(gz).Length > 0) File.Delete(f.FullName);
            }
        }

        public string YedekBilgi(double yil)
        {
            try
            {
                var tum = YedekDosyalar();
                // The year count is raised to at least 1 and then truncated. For example, 2.7
                // gives two years and 0.5 gives one.
                DateTime sinir = DateTime.Today.AddYears(-(int)Math.Max(1, yil));
                var eski = tum.Where(x => YedekTarih(x) < sinir).ToArray();
                return "{\"sayi\":" + tum.Length + ",\"boyut\":" + tum.Sum(x => x.Length) +
                    ",\"enEski\":\"" + (tum.Length > 0 ? tum.Min(x => YedekTarih(x)).ToString("yyyy-MM-dd") : "") +
                    "\",\"enYeni\":\"" + (tum.Length > 0 ? tum.Max(x => YedekTarih(x)).ToString("yyyy-MM-dd") : "") +
                    "\",\"eskiSayi\":" + eski.Length + ",\"eskiBoyut\":" + eski.Sum(x => x.Length) +
                    ",\"klasor\":\"" + YedekDir().Replace("\\", "\\\\").Replace("\"", "") + "\"}";
            }
            catch (Exception e) { return "hata: " + e.Message; }
        }

        // Verilen yıldan eski yedekleri siler (alt sınır 4 yıl)
        public string EskiYedekSil(double yil)
        {
            try
            {
                // Values like 4.9 pass this check, then truncate to four years below.
                if (yil < 4) return "hata: 4 yıldan yeni yedekler silinmez";
                DateTime sinir = DateTime.Today.AddYears(-(int)yil);
                int adet = 0;
                foreach (var f in YedekDosyalar())
                {
                    if (YedekTarih(f) >= sinir) continue;
                    // Files that fail to delete are skipped and not counted. The return value is
                    // the count of files removed.
                    try { f.Delete(); adet++; } catch { }
                }
                return adet.ToString();
            }
            catch (Exception e) { return "hata: " + e.Message; }
        }

        /// <summary>
        /// The folder path is quoted so paths with spaces open correctly.
        /// </summary>
        public string YedekKlasoruAc() { try { string d = YedekDir(); System.Diagnostics.Process.Start("explorer.exe", "\"" + d + "\""); return "ok"; } catch (Exception e) { return "hata: " + e.Message; } }

        public string AltaAl()
        {
            pencere.BeginInvoke((Action)(() => { pencere.WindowState = FormWindowState.Minimized; }));
            return "ok";
        }
        public string Kapat()
        {
            pencere.BeginInvoke((Action)(() => { pencere.Close(); }));
            return "ok";
        }

        /// <summary>
        /// Reads the flag directly, without BeginInvoke.
        /// </summary>
        public bool TamEkranMi() { return pencere.Tam; }
        /// <summary>
        /// Returns the requested value, not the window's resulting state.
        /// </summary>
        public bool TamEkranAyarla(bool acik) { pencere.BeginInvoke((Action)(() => { pencere.TamEkranYap(acik); })); return acik; }

        // Windows ile otomatik başlatma — kayıt defterindeki Run anahtarı
        public bool WindowsIleBaslat() { return OtoBaslat.Acik; }
        /// <summary>
        /// This method has no try/catch, so registry errors reach the caller.
        /// </summary>
        public void WindowsIleBaslatAyarla(bool acik) { OtoBaslat.Acik = acik; }
    }

    internal static class OtoBaslat
    {
        const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        public static bool Acik
        {
            // Returns true whenever the value exists, whatever path it holds.
            get { using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Run)) return k != null && k.GetValue(Program.RunAd) != null; }
            set
            {
                using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Run))
                {
                    // The path is quoted so it survives spaces. DeleteValue with false does not
                    // throw when the value is absent.
                    if (value) k.SetValue(Program.RunAd, "\"" + Application.ExecutablePath + "\"");
                    else k.DeleteValue(Program.RunAd, false);
                }
            }
        }
    }
}
