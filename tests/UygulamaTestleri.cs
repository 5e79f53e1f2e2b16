/*
 * Drives the main window end to end and the update check against a local HTTP listener. The static
 * constructor sets developer mode and a fresh data folder before Yollar is first read. Ac opens a
 * window on a WinForms synchronization context, and Bekle pumps messages until a condition holds,
 * so async bridge calls can finish on the test thread. Bridge replies are read back as JSON from
 * the posted web messages.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace JalreNor.EArsiv.Testler
{
    public class UygulamaTestleri
    {
        /// <summary>
        /// A fresh temp folder per test run, so PDFs and window positions from earlier runs cannot
        /// affect the asserts.
        /// </summary>
        private static readonly string Veri = Path.Combine(Path.GetTempPath(), "jalrenor-" + Guid.NewGuid().ToString("N"));

        // Yollar ortam degiskenlerini bir kez okur: ona dokunulmadan once.
        static UygulamaTestleri()
        {
            // Developer mode is what allows OAI_SURUM_DOSYASI to redirect the update check to
            // Guncelle's listener.
            Environment.SetEnvironmentVariable("OAI_GELISTIRICI", "1");
            Environment.SetEnvironmentVariable("OAI_VERI", Veri);
        }

        /// <summary>
        /// DoEvents runs continuations posted to the WinForms context; without it, awaited work
        /// would never resume on this thread. After 20 seconds the final assert checks the
        /// condition once more and fails.
        /// </summary>
        private static void Bekle(Func<bool> kosul)
        {
            Stopwatch sure = Stopwatch.StartNew();
            while (!kosul() && sure.ElapsedMilliseconds < 20000)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Assert.True(kosul());
        }

        private static CoreWebView2 Ac(out AnaPencere pencere)
        {
            // Installing this context makes awaits in the window and bridge resume on the test
            // thread, where Bekle pumps them.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            AnaPencere acilan = new AnaPencere();
            pencere = acilan;
            acilan.Show();
            WebView2 gorunum = acilan.Controls.OfType<WebView2>().Single();
            // The page counts as loaded once the document is set.
            Bekle(() => gorunum.CoreWebView2 != null && gorunum.CoreWebView2.Document != null);
            return gorunum.CoreWebView2;
        }

        [Fact]
        public void PencereSayfayiAcarVeAnaKoprusunuKaydeder()
        {
            AnaPencere pencere;
            CoreWebView2 cv = Ac(out pencere);
            using (pencere)
            {
                Assert.Equal(File.ReadAllText(Path.Combine(Yollar.Web, "index.html")), cv.Document);
                Assert.IsType<Kopru>(cv.HostObjects["ana"]);
            }
        }

        [Fact]
        public void PdfOlusturBelgeyiFirmaVeYilKlasorunePostalar()
        {
            AnaPencere pencere;
            CoreWebView2 cv = Ac(out pencere);
            using (pencere)
            {
                ((Kopru)cv.HostObjects["ana"]).PdfOlustur("k1", "<p>Fatura 42</p>", "FTR*2026?001", "Ak/Yapı:Ltd");
                Bekle(() => cv.WebMessages.Count == 1);
                string pdf = Path.Combine(Veri, "belgeler", "Ak Yapı Ltd", DateTime.Now.Year.ToString(), "FTR 2026 001.pdf");
                Dictionary<string, object> cevap = Json.Oku<Dictionary<string, object>>(cv.WebMessages[0]);
                Assert.Equal("k1", cevap["kimlik"]);
                Assert.Equal(pdf, cevap["sonuc"]);
                Assert.StartsWith("%PDF", File.ReadAllText(pdf));

                ((Kopru)cv.HostObjects["ana"]).PdfOlustur("k2", "", "Bos", "Bos Firma");
                Bekle(() => cv.WebMessages.Count == 2);
                cevap = Json.Oku<Dictionary<string, object>>(cv.WebMessages[1]);
                Assert.Equal("k2", cevap["kimlik"]);
                // Empty HTML must give an error with ag false and must not create the firm folder.
                Assert.Equal("görüntü boş ya da çok büyük", cevap["hata"]);
                Assert.Equal(false, cevap["ag"]);
                Assert.False(Directory.Exists(Path.Combine(Veri, "belgeler", "Bos Firma")));
            }
        }

        [Fact]
        public void DisAdreseGecisIptalEdilir()
        {
            AnaPencere pencere;
            CoreWebView2 cv = Ac(out pencere);
            using (pencere)
            {
                string sayfa = cv.Document;
                // No folder is mapped for example.com, so the stub would set Document to null if
                // navigation went ahead; an unchanged document proves the window cancelled it in
                // NavigationStarting.
                cv.Navigate("https://example.com/");
                Assert.Equal(sayfa, cv.Document);
            }
        }

        [Fact]
        public void PencereKonumuKaydedilirVeSonrakiPencereyeVerilir()
        {
            AnaPencere pencere;
            Ac(out pencere);
            // Width is kept above the minimum so the form does not clamp the bounds before they
            // are saved.
            Rectangle konum = new Rectangle(30, 40, pencere.MinimumSize.Width + 20, pencere.MinimumSize.Height);
            pencere.Bounds = konum;
            pencere.Close();
            string dosya = Path.Combine(Yollar.Kullanici, "pencere.txt");
            // The position is saved as "x,y,width,height", for example "30,40,w,h".
            Assert.Equal("30,40," + konum.Width + "," + konum.Height, File.ReadAllText(dosya));
            using (AnaPencere sonraki = new AnaPencere())
            {
                Assert.Equal(FormStartPosition.Manual, sonraki.StartPosition);
                Assert.Equal(konum, sonraki.Bounds);
            }

            // An unreadable file must make the next window fall back to CenterScreen.
            File.WriteAllText(dosya, "bozuk");
            using (AnaPencere sonraki = new AnaPencere())
                Assert.Equal(FormStartPosition.CenterScreen, sonraki.StartPosition);
        }

        private static int BosPort()
        {
            // Binding port 0 lets the OS pick a free port, which is released again for the caller
            // to use.
            TcpListener dinleyici = new TcpListener(IPAddress.Loopback, 0);
            dinleyici.Start();
            int port = ((IPEndPoint)dinleyici.LocalEndpoint).Port;
            dinleyici.Stop();
            return port;
        }

        // surum.json'u kurulum'un SHA-256 ozetiyle, Kurulum.exe'yi (sunulan ya da kurulum) 127.0.0.1'den sunar ve guncellemeyi dener.
        private static bool Guncelle(string surum, byte[] kurulum, byte[] sunulan = null)
        {
            string adres = "http://127.0.0.1:" + BosPort() + "/";
            string ozet = BitConverter.ToString(System.Security.Cryptography.SHA256.Create().ComputeHash(kurulum)).Replace("-", "");
            Dictionary<string, byte[]> dosyalar = new Dictionary<string, byte[]>
            {
                { "/surum.json", Encoding.UTF8.GetBytes("{\"surum\": \"" + surum + "\", \"kurulum\": \"" + adres + "Kurulum.exe\", \"sha256\": \"" + ozet + "\"}") },
                { "/Kurulum.exe", sunulan ?? kurulum }
            };
            using (HttpListener dinleyici = new HttpListener())
            {
                dinleyici.Prefixes.Add(adres);
                dinleyici.Start();
                // The loop ends when the listener is disposed at the end of the using block, since
                // GetContext then throws inside the task.
                Task.Run(() =>
                {
                    while (true)
                    {
                        HttpListenerContext baglam = dinleyici.GetContext();
                        byte[] icerik = dosyalar[baglam.Request.Url.AbsolutePath];
                        baglam.Response.OutputStream.Write(icerik, 0, icerik.Length);
                        baglam.Response.Close();
                    }
                });
                Environment.SetEnvironmentVariable("OAI_SURUM_DOSYASI", adres + "surum.json");
                // Removes the download from an earlier call, so the file checks reflect only this
                // update attempt.
                File.Delete(Path.Combine(Yollar.Yerel, "Kurulum.exe"));
                return Guncelleme.AcilistaKur();
            }
        }

        [Fact]
        public void AyniSurumdeGuncellemeYapilmaz()
        {
            // A record with the same version returns false, and nothing is downloaded.
            Assert.False(Guncelle("2.1.0", new byte[] { 1 }));
            Assert.False(File.Exists(Path.Combine(Yollar.Yerel, "Kurulum.exe")));
        }

        [Fact]
        public void YeniSurumdeKurulumIndirilir()
        {
            byte[] kurulum = Encoding.UTF8.GetBytes("yeni kurulum");
            // The served bytes differ from the hashed ones, so the hash check rejects them before
            // anything is written.
            Assert.False(Guncelle("2.2.0", kurulum, Encoding.UTF8.GetBytes("degismis kurulum")));
            Assert.False(File.Exists(Path.Combine(Yollar.Yerel, "Kurulum.exe")));
            // The result is not asserted: the file is written before the process starts, so its
            // bytes can be checked whatever the start does.
            Guncelle("2.2.0", kurulum);
            Assert.Equal(kurulum, File.ReadAllBytes(Path.Combine(Yollar.Yerel, "Kurulum.exe")));
        }

        [Fact]
        public void AgYokkenUygulamaAcilir()
        {
            // Nothing listens on this port, so the request fails; the 6000 ms limit stays just
            // above the 5000 ms timeouts.
            Environment.SetEnvironmentVariable("OAI_SURUM_DOSYASI", "http://127.0.0.1:" + BosPort() + "/surum.json");
            Stopwatch sure = Stopwatch.StartNew();
            Assert.False(Guncelleme.AcilistaKur());
            Assert.True(sure.ElapsedMilliseconds < 6000);
        }
    }
}
