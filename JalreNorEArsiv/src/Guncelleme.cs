/*
 * Checks for a newer release at startup. It reads a JSON record, compares its "surum" with the
 * running version, downloads the installer named in "kurulum" and checks it against "sha256". If
 * the hash matches, it saves the installer under the local folder and starts it silently. Any
 * exception, including a network timeout, gives false, so startup goes on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace JalreNor.EArsiv
{
    internal static class Guncelleme
    {
        /// <summary>Yeni surum varsa kurulumu indirip sessiz baslatir; true donerse uygulama kapanir.</summary>
        public static bool AcilistaKur()
        {
            try
            {
                // The environment variable can redirect the version record only in developer mode;
                // the tests use this to point it at a local listener.
                string adres = Yollar.Gelistirici
                    && !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("OAI_SURUM_DOSYASI"))
                        ? Environment.GetEnvironmentVariable("OAI_SURUM_DOSYASI") : Yollar.SurumDosyasi;
                Dictionary<string, string> bilgi
                    = Json.Oku<Dictionary<string, string>>(Encoding.UTF8.GetString(Indir(adres)));
                // An equal or older version returns false before the installer is downloaded, so
                // no file is written.
                if (new Version(bilgi["surum"]) <= new Version(Surum.Metin)) return false;

                string kurulum = Path.Combine(Yollar.Yerel, "Kurulum.exe");
                Directory.CreateDirectory(Yollar.Yerel);
                byte[] dosya = Indir(bilgi["kurulum"]);
                // The hash is checked before the file is written, so a mismatching download leaves
                // no Kurulum.exe; BitConverter gives dashed uppercase hex, hence the dash removal
                // and the case-insensitive compare.
                using (SHA256 ozet = SHA256.Create())
                    if (!string.Equals(BitConverter.ToString(ozet.ComputeHash(dosya)).Replace("-", ""), bilgi["sha256"], StringComparison.OrdinalIgnoreCase)) return false;
                File.WriteAllBytes(kurulum, dosya);
                Process.Start(new ProcessStartInfo(kurulum, "/sessiz /ac") { UseShellExecute = false });
                return true;
            }
            catch (Exception) { return false; }
        }

        // Ag yoksa acilis bir kac saniyeden fazla beklemez.
        private static byte[] Indir(string adres)
        {
            HttpWebRequest istek = (HttpWebRequest)WebRequest.Create(adres);
            // Timeout bounds GetResponse and ReadWriteTimeout bounds reading the body; both are
            // needed for the wait to stay near five seconds.
            istek.Timeout = istek.ReadWriteTimeout = 5000;
            using (WebResponse cevap = istek.GetResponse())
            using (MemoryStream bellek = new MemoryStream())
            {
                cevap.GetResponseStream().CopyTo(bellek);
                return bellek.ToArray();
            }
        }
    }
}
