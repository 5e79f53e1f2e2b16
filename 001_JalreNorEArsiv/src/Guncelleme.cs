using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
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
                string adres = Yollar.Gelistirici
                    && !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("OAI_SURUM_DOSYASI"))
                        ? Environment.GetEnvironmentVariable("OAI_SURUM_DOSYASI") : Yollar.SurumDosyasi;
                Dictionary<string, string> bilgi
                    = Json.Oku<Dictionary<string, string>>(Encoding.UTF8.GetString(Indir(adres)));
                if (new Version(bilgi["surum"]) <= new Version(Surum.Metin)) return false;

                string kurulum = Path.Combine(Yollar.Yerel, "Kurulum.exe");
                Directory.CreateDirectory(Yollar.Yerel);
                File.WriteAllBytes(kurulum, Indir(bilgi["kurulum"]));
                Process.Start(new ProcessStartInfo(kurulum, "/sessiz /ac") { UseShellExecute = false });
                return true;
            }
            catch (Exception) { return false; }
        }

        // Ag yoksa acilis bir kac saniyeden fazla beklemez.
        private static byte[] Indir(string adres)
        {
            HttpWebRequest istek = (HttpWebRequest)WebRequest.Create(adres);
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
