/*
 * Starts a single-instance WinForms desktop shell that hosts a local web app in WebView2 and lets
 * it open only a fixed set of outside addresses. Main holds a named mutex, restricts TLS, runs a
 * startup update check, confirms a WebView2 runtime exists and then runs AnaPencere. AnaPencere
 * sizes itself from the screen DPI and restores a saved window rectangle. In OnLoad it builds the
 * WebView2 environment, maps the web folder to a virtual host and exposes a host object, and Sonuc
 * and Hata post results back to the page as JSON web messages. Any navigation or new window
 * outside the virtual host is cancelled and handed to Disari, which opens only whitelisted https
 * hosts in the default browser.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace JalreNor.EArsiv
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            // Tek ornek: ikinci acilista mevcut pencere one getirilir.
            bool tekIlk;
            // The mutex is created already owned, and tekIlk comes back false when another process
            // in the same session (Local\ prefix) holds the name; the using block keeps it held
            // until Application.Run returns.
            using (new System.Threading.Mutex(true,
                @"Local\JALRENOR-eArsiv-Masaustu", out tekIlk))
            {
                // A second launch only raises the existing window and exits, so it never creates a
                // second browser environment on the same data folder.
                if (!tekIlk) { Onegetir(); return; }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // TLS1.0/1.1 kapali: yalniz TLS 1.2 ve 1.3.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
                // surum stays null if the version query throws, and the empty check below treats
                // that the same as a missing runtime.
                string surum = null;
                try { surum = CoreWebView2Environment.GetAvailableBrowserVersionString(); }
                catch (Exception) { }

                // The update step runs before the runtime check, and when it returns true Main
                // exits without opening any window.
                if (Guncelleme.AcilistaKur()) return;

                if (string.IsNullOrEmpty(surum))
                {
                    // The download page's host is on Disari's whitelist; without that entry Ac
                    // would drop the address and nothing would open.
                    if (MessageBox.Show(
                        "Bu bilgisayarda Microsoft Edge WebView2 çalışma ortamı bulunamadı. "
                        + "PRITELIN e-Arşiv bu Microsoft bileşeniyle çalışır.\n\n"
                        + "Microsoft'un indirme sayfası açılsın mı? Kurduktan sonra uygulamayı yeniden açın.",
                        "PRITELIN e-Arşiv", MessageBoxButtons.YesNo, MessageBoxIcon.Information)
                        == DialogResult.Yes)
                        Disari.Ac("https://go.microsoft.com/fwlink/p/?LinkId=2124703", true);
                    return;
                }
                // Application.Run blocks until AnaPencere closes, so the mutex stays owned for as
                // long as the window is open.
                Application.Run(new AnaPencere());
            }
        }

        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr h);
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr h, int k);

        /// <summary>
        /// Restores and foregrounds the first other process with the same process name that has a
        /// main window; if none is found, nothing happens.
        /// </summary>
        private static void Onegetir()
        {
            Process bu = Process.GetCurrentProcess();
            foreach (Process p in Process.GetProcessesByName(bu.ProcessName))
                if (p.Id != bu.Id && p.MainWindowHandle != IntPtr.Zero)
                { ShowWindow(p.MainWindowHandle, 9); SetForegroundWindow(p.MainWindowHandle); break; }
        }
    }

    internal static class Disari
    {
        // Yalniz beyaz listedeki adresler acilir; digerleri yok sayilir.
        private static readonly Regex Izinli
            = new Regex(@"^https://((www\.)?jalrenor\.example|earsivportal\.efatura\.gov\.tr"
                + @"|ebeyan\.gib\.gov\.tr|ivd\.gib\.gov\.tr|www\.gib\.gov\.tr"
                + @"|go\.microsoft\.com)(/|$)",
                RegexOptions.IgnoreCase);
        /// <summary>
        /// The url is handed to the shell's default handler only when Izinli matches; null, empty
        /// or unmatched addresses and any Process.Start failure are ignored without notice.
        /// </summary>
        public static void Ac(string url, bool microsoft)
        {
            if (string.IsNullOrEmpty(url) || !Izinli.IsMatch(url)) return;
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch (Exception) { }
        }
    }

    /// <summary>
    /// Ortam and kopru are set only inside Baslat, so both are null until OnLoad has run and
    /// initialization has succeeded.
    /// </summary>
    internal class AnaPencere : Form
    {
        private readonly WebView2 gorunum;
        internal CoreWebView2Environment Ortam;
        private Kopru kopru;
        private readonly string pencereDosyasi;

        public AnaPencere()
        {
            pencereDosyasi = Path.Combine(Yollar.Kullanici, "pencere.txt");
            Text = "PRITELIN e-Arşiv";
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) { }
            // OLCEKLEME KAPATILDI: Form tasarlandigi 96 DPI'da kalir, hicbir
            // kontrol olceklenmez. Boyutlar kendi DPI hesabiyla ayrica verilir.
            AutoScaleMode = AutoScaleMode.None;
            // At 144 DPI EkranOlcegi returns 1.5, so the client area becomes 705 by 1320; Math.Max
            // keeps screens below 96 DPI from shrinking the window under its design size.
            float olcek = Math.Max(1f, EkranOlcegi());
            BackColor = Color.FromArgb(247, 249, 252);
            ClientSize = new Size((int)(470 * olcek), (int)(880 * olcek));
            // Ekran icin ASIRI BUYUK ya da kucuk pencere acilmasin.
            Rectangle calisma = Screen.PrimaryScreen.WorkingArea;
            // Each minimum is capped by the working area so it never exceeds the screen; at scale
            // 1.5 the minimum height is 900 unless the working area is shorter.
            MinimumSize = new Size(
                Math.Min((int)(380 * olcek), calisma.Width),
                Math.Min((int)(600 * olcek), calisma.Height));
            // Clamping after ClientSize keeps an oversized scaled window inside the primary
            // working area.
            if (Height > calisma.Height) Height = calisma.Height;
            if (Width > calisma.Width) Width = calisma.Width;
            // Once kayitli konum, yoksa merkez.
            StartPosition = FormStartPosition.CenterScreen;
            // Hidden mode needs both OAI_GIZLI=1 and the developer flag. It skips KonumYukle and
            // parks the window at -4000, which KonumKaydet recognises by X below -3000 and does
            // not save.
            if (Environment.GetEnvironmentVariable("OAI_GIZLI") == "1" && Yollar.Gelistirici)
            { StartPosition = FormStartPosition.Manual; Location = new Point(-4000,-4000);
              ShowInTaskbar = false; }
            else KonumYukle();

            // The control uses the form's background color as its WebView2 default background.
            gorunum = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = BackColor };
            Controls.Add(gorunum);
            // Saving on FormClosing reads Bounds and WindowState while the window still exists.
            FormClosing += delegate { KonumKaydet(); };
        }

        /// <summary>
        /// OnLoad is async void, so any failure in Baslat must be caught here. It is shown in a
        /// message box and the form closes, which ends Application.Run.
        /// </summary>
        protected override async void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            try { await Baslat(); }
            catch (Exception ex)
            {
                MessageBox.Show("Uygulama açılamadı: " + ex.Message, "PRITELIN e-Arşiv", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            }
        }

        private async Task Baslat()
        {
            // Yerel must exist before CreateAsync uses its WebView2 subfolder as the user data
            // folder.
            Directory.CreateDirectory(Yollar.Yerel);
            CoreWebView2EnvironmentOptions secenek = new CoreWebView2EnvironmentOptions();

            // Yalniz gelistirici: uzaktan hata ayiklama portu.
            if (Yollar.Gelistirici && Environment.GetEnvironmentVariable("OAI_HATA_AYIKLAMA") != null)
                secenek.AdditionalBrowserArguments
                    = "--remote-debugging-port=" + Environment.GetEnvironmentVariable("OAI_HATA_AYIKLAMA");

            // Passing null as the browser folder makes WebView2 use the installed runtime that
            // Main already checked for.
            Ortam = await CoreWebView2Environment.CreateAsync(null,
                Path.Combine(Yollar.Yerel, "WebView2"), secenek);
            await gorunum.EnsureCoreWebView2Async(Ortam);
            CoreWebView2 cv = gorunum.CoreWebView2;

            // DevTools and browser shortcut keys are enabled only when the developer flag is set.
            cv.Settings.AreDevToolsEnabled = Yollar.Gelistirici;
            cv.Settings.AreBrowserAcceleratorKeysEnabled = Yollar.Gelistirici;
            cv.Settings.IsStatusBarEnabled = false;
            cv.Settings.IsGeneralAutofillEnabled = false;
            cv.Settings.IsPasswordAutosaveEnabled = false;
            cv.Settings.IsZoomControlEnabled = true;
            // Host objects must be allowed for the object added with AddHostObjectToScript below
            // to be reachable from script.
            cv.Settings.AreHostObjectsAllowed = true;
            cv.Settings.AreDefaultScriptDialogsEnabled = true;

            // Files under Yollar.Web are served from the virtual host, and the Deny kind keeps
            // pages of other origins from loading them.
            cv.SetVirtualHostNameToFolderMapping(Yollar.SanalAd, Yollar.Web,
                CoreWebView2HostResourceAccessKind.Deny);

            // The bridge and the start-up scripts are registered before the first Navigate, so
            // index.html already sees them.
            kopru = new Kopru(this);
            cv.AddHostObjectToScript("ana", kopru);
            // The version text is placed inside a single-quoted script literal that runs on every
            // new document before the page's own scripts.
            await cv.AddScriptToExecuteOnDocumentCreatedAsync(
                "window.__OAI_MASAUSTU__ = { surum: '" + Surum.Metin + "' };");

            // Ince kaydirma cubugu.
            await cv.AddScriptToExecuteOnDocumentCreatedAsync(
                "document.addEventListener('DOMContentLoaded', function () { "
                + "var s = document.createElement('style'); "
                + "s.textContent = "
                + "'::-webkit-scrollbar{width:8px;height:8px}"
                + "::-webkit-scrollbar-thumb{background:rgba(120,132,155,.35);border-radius:4px}"
                + "::-webkit-scrollbar-thumb:hover{background:rgba(120,132,155,.6)}"
                + "::-webkit-scrollbar-track{background:transparent}'; "
                + "document.head.appendChild(s); });");

            // Any navigation that does not start with Yollar.Adres is cancelled and passed to
            // Disari.Ac. The view therefore stays on the virtual host, and only whitelisted
            // outside addresses open in the default browser.
            cv.NavigationStarting += delegate (object s, CoreWebView2NavigationStartingEventArgs a)
            {
                if (!a.Uri.StartsWith(Yollar.Adres, StringComparison.OrdinalIgnoreCase))
                { a.Cancel = true; Disari.Ac(a.Uri, false); }
            };
            // Handled set to true stops WebView2 from opening its own popup window.
            cv.NewWindowRequested += delegate (object s, CoreWebView2NewWindowRequestedEventArgs a)
            { a.Handled = true; Disari.Ac(a.Uri, false); };
            // Indirmeler kapali.
            cv.DownloadStarting += delegate (object s, CoreWebView2DownloadStartingEventArgs a)
            { a.Cancel = true; };
            // Every permission request is denied, whatever its kind.
            cv.PermissionRequested += delegate (object s, CoreWebView2PermissionRequestedEventArgs a)
            { a.State = CoreWebView2PermissionState.Deny; };
            // The first navigation happens after all handlers are attached, so NavigationStarting
            // already guards it.
            cv.Navigate(Yollar.Adres + "index.html");
        }

        /// <summary>
        /// Sonuc posts an object with kimlik and sonuc, and Hata one with kimlik, hata and ag; both
        /// go through Gonder.
        /// </summary>
        internal void Sonuc(string kimlik, object sonuc)
        {
            Gonder(new Dictionary<string, object> {
                { "kimlik", kimlik }, { "sonuc", sonuc } });
        }
        internal void Hata(string kimlik, string hata, bool ag)
        {
            Gonder(new Dictionary<string, object> {
                { "kimlik", kimlik }, { "hata", hata }, { "ag", ag } });
        }

        /// <summary>
        /// Serializes on the calling thread, drops the message if the form is disposed, and
        /// otherwise marshals to the UI thread with BeginInvoke. A BeginInvoke failure, such as the
        /// handle going away between the check and the call, is swallowed.
        /// </summary>
        private void Gonder(object deger)
        {
            string json = Json.Yaz(deger);
            // Pencere kapandiysa cevap gonderilmez.
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                try { BeginInvoke(new Action<string>(GonderUI), json); }
                catch (Exception) { }
                return;
            }
            GonderUI(json);
        }
        /// <summary>
        /// If WebView2 is not yet initialized, the message is dropped.
        /// </summary>
        private void GonderUI(string json)
        {
            if (gorunum.CoreWebView2 != null) gorunum.CoreWebView2.PostWebMessageAsJson(json);
        }

        /// <summary>
        /// Reads the horizontal DPI of the desktop device context; 120 DPI gives 1.25, and any
        /// failure falls back to 1.
        /// </summary>
        private static float EkranOlcegi()
        {
            try { using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) return g.DpiX / 96f; }
            catch (Exception) { return 1f; }
        }

        /// <summary>Oturum bilgisi YOK: yalniz boyut ve konum.</summary>
        private void KonumYukle()
        {
            try
            {
                if (!File.Exists(pencereDosyasi)) return;
                // The file holds 'x,y,width,height', for example '100,50,705,1320'. A non-integer
                // part or fewer than four values throws, and the catch keeps the centred default.
                int[] p = File.ReadAllText(pencereDosyasi).Split(',').Select(x => int.Parse(x)).ToArray();
                Rectangle r = new Rectangle(p[0], p[1], p[2], p[3]);
                // This depends on MinimumSize being set in the constructor before KonumYukle is
                // called.
                if (r.Width < MinimumSize.Width || r.Height < MinimumSize.Height) return;
                // Hicbir ekranla kesismeyen konum kullanilmaz.
                if (!Screen.AllScreens.Any(x => x.WorkingArea.IntersectsWith(r)))
                    return;
                // Manual is required, otherwise CenterScreen would override the restored Bounds.
                StartPosition = FormStartPosition.Manual;
                Bounds = r;
            }
            catch (Exception) { /* bozuk dosyada varsayilan kalir */ }
        }

        private void KonumKaydet()
        {
            try
            {
                // Only the Normal state is saved, so maximized or minimized bounds never overwrite
                // the stored rectangle.
                if (WindowState != FormWindowState.Normal) return;
                if (Location.X < -3000) return;   // OAI_GIZLI konumu
                // The user folder may not exist yet on the first close.
                Directory.CreateDirectory(Yollar.Kullanici);
                File.WriteAllText(pencereDosyasi,
                    Bounds.X + "," + Bounds.Y + "," + Bounds.Width + "," + Bounds.Height);
            }
            catch (Exception) { }
        }
    }
}
