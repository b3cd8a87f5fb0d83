using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Nexo.Tests
{
    /// <summary>Sayfanın köprüyü çağırdığı gibi: hostObjects.nexo.X(...)</summary>
    [Collection("Nexo")]
    public class KopruTestleri
    {
        /// <summary>
        /// The folder lies under the user's Personal folder. Only its files are deleted before each
        /// test, not the folder itself.
        /// </summary>
        static readonly string YedekKlasor = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Nexo Yedekler");
        const string Json = "{\"urunler\":[{\"ad\":\"Çay\",\"fiyat\":42}]}";

        public KopruTestleri(Ortam o)
        {
            if (Directory.Exists(YedekKlasor)) foreach (var f in Directory.GetFiles(YedekKlasor)) File.Delete(f);
        }

        /// <summary>
        /// Writes Json under a backup name dated gunOnce days before today. For example, gunOnce 8
        /// gives nexo_yedek_ followed by today minus eight days in yyyy-MM-dd, plus the extension.
        /// </summary>
        static string Yedek(int gunOnce, string uzanti = ".json")
        {
            Directory.CreateDirectory(YedekKlasor);
            string f = Path.Combine(YedekKlasor, "nexo_yedek_" + DateTime.Today.AddDays(-gunOnce).ToString("yyyy-MM-dd") + uzanti);
            File.WriteAllText(f, Json);
            return f;
        }

        [Fact]
        public void SurumVeSessizYazdir()
        {
            using (var o = new Oturum())
            {
                Assert.Equal("1.5.3", o.Nexo("Surum"));
                Assert.Contains("Sepet boş. Barkodu okutun ya da ürün arayın.", o.Yazdir());
            }
        }

        [Fact]
        public void YerelYedekGununDosyasiniYazarEskiyiSikistirir()
        {
            // After the first successful backup, the eight-day-old file must exist only as a gzip
            // holding the same Json, while the seven-day-old file stays untouched.
            string sekiz = Yedek(8), yedi = Yedek(7);
            using (var o = new Oturum())
            {
                // This payload is refused with an error string rather than an exception, and no
                // file name is returned.
                Assert.Equal("hata: boş veri", o.Nexo("YerelYedek", "{\"a\":1}"));
                string dosya = (string)o.Nexo("YerelYedek", Json);
                Assert.Equal(Path.Combine(YedekKlasor, "nexo_yedek_" + DateTime.Now.ToString("yyyy-MM-dd") + ".json"), dosya);
                Assert.Equal(Json, File.ReadAllText(dosya));
                // A second backup on the same day overwrites today's file and returns the same
                // path.
                Assert.Equal(dosya, o.Nexo("YerelYedek", Json + " "));
                Assert.Equal(Json + " ", File.ReadAllText(dosya));

                Assert.False(File.Exists(sekiz));
                using (var gz = new System.IO.Compression.GZipStream(File.OpenRead(sekiz + ".gz"), System.IO.Compression.CompressionMode.Decompress))
                using (var oku = new StreamReader(gz)) Assert.Equal(Json, oku.ReadToEnd());
                Assert.True(File.Exists(yedi));
                Assert.Empty(Directory.GetFiles(YedekKlasor, "*.yaziliyor"));
            }
        }

        [Fact]
        public void YedekBilgiVeEskiYedekSil()
        {
            // There are three backups: today's, a gzip about five years old and a gzip about three
            // years old. The .txt file does not follow the dated name and is not counted.
            Yedek(0);
            Yedek(365 * 5 + 2, ".json.gz");
            Yedek(365 * 3 + 1, ".json.gz");
            File.WriteAllText(Path.Combine(YedekKlasor, "nexo_yedek_not.txt"), Json);
            using (var o = new Oturum())
            {
                string bilgi = (string)o.Nexo("YedekBilgi", 4.0);
                // Calling Yedek(0) again only rewrites today's file to read its length. All three
                // backups hold the same Json text, even the .gz ones, so the total is three times
                // that length.
                long boy = new FileInfo(Yedek(0)).Length;
                Assert.Contains("\"sayi\":3,\"boyut\":" + boy * 3, bilgi);
                Assert.Contains("\"enEski\":\"" + DateTime.Today.AddDays(-(365 * 5 + 2)).ToString("yyyy-MM-dd") + "\",\"enYeni\":\"" + DateTime.Today.ToString("yyyy-MM-dd") + "\"", bilgi);
                // With a four-year limit, only the five-year-old backup counts as old.
                Assert.Contains("\"eskiSayi\":1,\"eskiBoyut\":" + boy, bilgi);

                // Limits under four years are refused with this message. With 4.0, one file is
                // removed, leaving today's backup, the three-year-old one and the .txt file.
                Assert.Equal("hata: 4 yıldan yeni yedekler silinmez", o.Nexo("EskiYedekSil", 3.0));
                Assert.Equal("1", o.Nexo("EskiYedekSil", 4.0));
                Assert.Equal(3, Directory.GetFiles(YedekKlasor).Length);
            }
        }

        [Fact]
        public void YedekKlasoruExplorerIleAcilir()
        {
            using (var o = new Oturum())
            {
                Assert.Equal("ok", o.Nexo("YedekKlasoruAc"));
                Assert.True(Directory.Exists(YedekKlasor));
            }
        }

        [Fact]
        public void AltaAlVeKapat()
        {
            // Simge durumuna küçültmeyi pencere yöneticisi yapar
            var yonetici = Process.Start(new ProcessStartInfo("openbox") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            try
            {
                using (var o = new Oturum())
                {
                    Assert.Equal("ok", o.Nexo("AltaAl"));
                    Assert.True(Ortam.Bekle(() => o.Ui(() => o.Ana.WindowState) == FormWindowState.Minimized), "simge durumuna küçülmedi");
                    Assert.Equal("ok", o.Nexo("Kapat"));
                    // Kapat must end the thread running Program.Main within ten seconds.
                    Assert.True(o.Is.Join(10000), "kapanmadı");
                }
            }
            finally { yonetici.Kill(); yonetici.WaitForExit(); }
        }

        [Fact]
        public void WindowsIleBaslatAcilipKapanir()
        {
            using (var o = new Oturum())
            {
                // Numbers and booleans go through CallHostObject, which converts each argument to
                // the parameter's type. The Run value must be the quoted executable path.
                o.Nexo("WindowsIleBaslatAyarla", true);
                Assert.Equal(true, o.Nexo("WindowsIleBaslat"));
                using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                    Assert.Equal("\"" + Application.ExecutablePath + "\"", k.GetValue("Nexo"));
                o.Nexo("WindowsIleBaslatAyarla", false);
                Assert.Equal(false, o.Nexo("WindowsIleBaslat"));
            }
        }
    }
}
