// Microsoft Edge WebView2 icin sade yer tutucu (stand-in): Edge calisma ortami yalniz
// Windows'ta var ve burada yeniden yazilmaz. Hicbir betik calistirmaz; yalniz
// Program.cs ile Pdf.cs'in cagirdigi uyeler: sanal adresten belge yukler, belgenin
// yazisini cizer, konak nesnelerini ve gonderilen iletileri tutar, yazidan tek sayfalik
// PDF yazar.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny }
    public enum CoreWebView2PermissionState { Deny }
    public enum CoreWebView2PrintOrientation { Portrait }

    public class CoreWebView2EnvironmentOptions
    {
        public string AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2Environment
    {
        public static string GetAvailableBrowserVersionString()
        {
            // Returns this assembly's own version, unlike WebView2, which reports the installed
            // Edge runtime version.
            return typeof(CoreWebView2Environment).Assembly.GetName().Version.ToString();
        }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder,
            string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            // Only creates the user data folder and ignores the browser folder and options;
            // WebView2 starts a browser process here and fails if no runtime is installed.
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }

        public CoreWebView2PrintSettings CreatePrintSettings()
        {
            return new CoreWebView2PrintSettings();
        }
    }

    public class CoreWebView2PrintSettings
    {
        public CoreWebView2PrintOrientation Orientation { get; set; }
        public double PageWidth { get; set; } = 8.5;
        public double PageHeight { get; set; } = 11;
        public double MarginTop { get; set; }
        public double MarginBottom { get; set; }
        public double MarginLeft { get; set; }
        public double MarginRight { get; set; }
        public bool ShouldPrintBackgrounds { get; set; }
        public bool ShouldPrintHeaderAndFooter { get; set; }
    }

    public class CoreWebView2Settings
    {
        /// <summary>
        /// All settings start false in this stub, while in WebView2 dev tools, host objects and
        /// default script dialogs start enabled.
        /// </summary>
        public bool AreDevToolsEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool AreHostObjectsAllowed { get; set; }
        public bool AreDefaultScriptDialogsEnabled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2
    {
        private readonly Control gorunum;
        private readonly Dictionary<string, string> klasorler = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public Dictionary<string, object> HostObjects { get; } = new Dictionary<string, object>();
        public List<string> WebMessages { get; } = new List<string>();
        public string Document { get; private set; }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;

        internal CoreWebView2(Control gorunum)
        {
            this.gorunum = gorunum;
        }

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath,
            CoreWebView2HostResourceAccessKind accessKind)
        {
            klasorler[hostName] = folderPath;
        }

        public void AddHostObjectToScript(string name, object rawObject)
        {
            HostObjects[name] = rawObject;
        }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            // Never runs the script and returns an empty id, unlike WebView2, which returns a
            // non-empty script id.
            return Task.FromResult("");
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            WebMessages.Add(webMessageAsJson);
        }

        /// <summary>
        /// Raises both navigation events before returning, unlike WebView2, which navigates
        /// asynchronously. Only files under a host mapped for https load; any other address leaves
        /// Document null and reports IsSuccess false.
        /// </summary>
        public void Navigate(string uri)
        {
            Uri adres = new Uri(uri);
            string klasor, yol = null;
            if (adres.Scheme == "https" && klasorler.TryGetValue(adres.Host, out klasor))
                yol = Path.Combine(klasor, Uri.UnescapeDataString(adres.AbsolutePath).TrimStart('/'));
            Yukle(uri, yol != null && File.Exists(yol) ? File.ReadAllText(yol) : null);
        }

        public void NavigateToString(string htmlContent)
        {
            Yukle("about:blank", htmlContent);
        }

        private void Yukle(string uri, string belge)
        {
            CoreWebView2NavigationStartingEventArgs baslangic = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, baslangic);
            if (baslangic.Cancel) return;
            Document = belge;
            gorunum.Invalidate();
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = belge != null });
        }

        internal static string Yazi(string html)
        {
            string yazi = Regex.Replace(html ?? "", @"<(script|style)\b[\s\S]*?</\1\s*>|<[^>]*>", "\n", RegexOptions.IgnoreCase);
            yazi = WebUtility.HtmlDecode(Regex.Replace(yazi, @"[ \t\r]*\n\s*", "\n"));
            return yazi.Trim();
        }

        /// <summary>
        /// Writes one page of the document's bare text in Helvetica and ignores margins,
        /// orientation and backgrounds; WebView2 prints the rendered page.
        /// </summary>
        public Task<bool> PrintToPdfAsync(string resultFilePath, CoreWebView2PrintSettings printSettings)
        {
            double genislik = printSettings.PageWidth * 72, yukseklik = printSettings.PageHeight * 72;
            StringBuilder akis = new StringBuilder("BT /F1 11 Tf 14 TL 40 " + (int)(yukseklik - 50) + " Td");
            foreach (string satir in Yazi(Document).Split('\n'))
                akis.Append(" (" + satir.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") Tj T*");
            akis.Append(" ET");
            string[] nesneler =
            {
                "<</Type/Catalog/Pages 2 0 R>>",
                "<</Type/Pages/Kids[3 0 R]/Count 1>>",
                "<</Type/Page/Parent 2 0 R/MediaBox[0 0 " + (int)genislik + " " + (int)yukseklik
                    + "]/Resources<</Font<</F1 4 0 R>>>>/Contents 5 0 R>>",
                "<</Type/Font/Subtype/Type1/BaseFont/Helvetica/Encoding/WinAnsiEncoding>>",
                "<</Length " + akis.Length + ">>\nstream\n" + akis + "\nendstream"
            };
            StringBuilder pdf = new StringBuilder("%PDF-1.4\n");
            StringBuilder xref = new StringBuilder("xref\n0 6\n0000000000 65535 f \n");
            for (int i = 0; i < nesneler.Length; i++)
            {
                xref.Append(pdf.Length.ToString("D10") + " 00000 n \n");
                pdf.Append((i + 1) + " 0 obj\n" + nesneler[i] + "\nendobj\n");
            }
            pdf.Append(xref + "trailer\n<</Size 6/Root 1 0 R>>\nstartxref\n" + pdf.Length + "\n%%EOF\n");
            File.WriteAllBytes(resultFilePath, Encoding.GetEncoding("ISO-8859-1").GetBytes(pdf.ToString()));
            return Task.FromResult(true);
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Color DefaultBackgroundColor
        {
            get { return BackColor; }
            set { BackColor = value; }
        }

        /// <summary>
        /// Ignores the environment argument.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.CompletedTask;
        }

        public void NavigateToString(string htmlContent)
        {
            CoreWebView2.NavigateToString(htmlContent);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (CoreWebView2 != null)
                TextRenderer.DrawText(e.Graphics, CoreWebView2.Yazi(CoreWebView2.Document), Font,
                    ClientRectangle, Color.FromArgb(28, 36, 48), TextFormatFlags.WordBreak);
        }
    }
}
