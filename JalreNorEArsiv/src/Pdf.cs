/*
 * Renders an HTML string to an A4 PDF file and returns the file's path. Olustur builds the target
 * folder from the company name and the current year, cleaning both names through Temiz. It then
 * hosts a WebView2 in a borderless off-screen form, loads the HTML and waits for loading to
 * finish, then prints with zero margins. The form is closed in every case.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace JalreNor.EArsiv
{
    static class Pdf
    {
        /// <summary>
        /// Turns text into a file or folder name: path-illegal and control characters become
        /// spaces, whitespace runs collapse, length is capped at 90 and trailing dots and spaces
        /// are cut; an empty result falls back to varsayilan, so "ABC/Ltd." becomes "ABC Ltd".
        /// </summary>
        static string Temiz(string s, string varsayilan)
        {
            string a = Regex.Replace(s ?? "", @"[\\/:*?""<>|\x00-\x1f]+", " ").Trim();
            a = Regex.Replace(a, @"\s+", " ");
            if (a.Length > 90) a = a.Substring(0, 90).Trim();
            a = a.TrimEnd(' ', '.');
            return a.Length == 0 ? varsayilan : a;
        }

        public static async Task<string> Olustur(CoreWebView2Environment ortam, string html, string dosyaAdi, string firma)
        {
            if (string.IsNullOrEmpty(html) || html.Length > 1800000) throw new Exception("görüntü boş ya da çok büyük");

            string klasor = Path.Combine(Yollar.Belgeler, Temiz(firma, "Firma"), DateTime.Now.Year.ToString());
            Directory.CreateDirectory(klasor);
            string pdf = Path.Combine(klasor, Temiz(dosyaAdi, "Fatura") + ".pdf");

            Form pen = new Form();
            pen.ShowInTaskbar = false;
            pen.FormBorderStyle = FormBorderStyle.None;
            pen.StartPosition = FormStartPosition.Manual;
            // The form sits far off-screen so showing it stays out of sight; 820x1160 keeps the A4
            // ratio of 8.27x11.69, about 0.707.
            pen.Location = new Point(-6000, -6000);
            pen.Size = new Size(820, 1160);

            WebView2 wv = new WebView2();
            wv.Dock = DockStyle.Fill;
            pen.Controls.Add(wv);
            try
            {
                pen.Show();
                await wv.EnsureCoreWebView2Async(ortam);
                var cw = wv.CoreWebView2;
                cw.Settings.AreDevToolsEnabled = false;
                cw.Settings.AreHostObjectsAllowed = false;
                cw.Settings.AreDefaultScriptDialogsEnabled = false;

                // Görüntü HTML'ünün içindeki bağlantılar belgeye gitmez.
                bool ilk = true;
                // Only the first navigation, the NavigateToString call below, is let through;
                // every later one is cancelled.
                cw.NavigationStarting += (s, a) => { if (!ilk) a.Cancel = true; ilk = false; };
                cw.NewWindowRequested += (s, a) => a.Handled = true;

                var bitti = new TaskCompletionSource<bool>();
                // Subscribed before NavigateToString so the completion event cannot be missed.
                cw.NavigationCompleted += (s, a) => bitti.TrySetResult(a.IsSuccess);

                wv.NavigateToString(html);
                Task zaman = Task.Delay(20000);
                if (await Task.WhenAny(bitti.Task, zaman) == zaman) throw new Exception("görüntü yüklenemedi");
                await Task.Delay(900); // yazı tipi oturuyor

                var ayar = ortam.CreatePrintSettings();
                ayar.Orientation = CoreWebView2PrintOrientation.Portrait;
                ayar.PageWidth = 8.27;    // inç — A4
                ayar.PageHeight = 11.69;
                ayar.MarginTop = 0;
                ayar.MarginBottom = 0;
                ayar.MarginLeft = 0;
                ayar.MarginRight = 0;
                ayar.ShouldPrintBackgrounds = true;
                ayar.ShouldPrintHeaderAndFooter = false;

                bool tamam = await cw.PrintToPdfAsync(pdf, ayar);
                if (!tamam) throw new Exception("yazdırma başarısız");
                return pdf;
            }
            finally
            {
                // Disposing the form also disposes the WebView2 in its Controls; cleanup errors
                // are swallowed so they never replace the returned path or the original exception.
                try { pen.Close(); pen.Dispose(); } catch { }
            }
        }
    }
}
