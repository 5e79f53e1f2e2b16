/*
 * Tests the installer in two ways. Some tests run its assembly under mono as a separate process
 * and check the exit code and output. Others call DosyalariAc and WindowsKaydi directly. Each run
 * uses a fresh temp folder so earlier runs leave nothing behind. The registry test writes to the
 * real current-user hive and removes the key afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using JalreNor.EArsiv;
using Microsoft.Win32;
using Xunit;

// Testler Yollar'in klasorlerini ve WinForms'u paylasir: teker teker calisirlar.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalreNor.EArsiv.Testler
{
    public class KurulumTestleri
    {
        private static string YeniKlasor()
        {
            return Path.Combine(Path.GetTempPath(), "jalrenor-" + Guid.NewGuid().ToString("N"));
        }

        /// <summary>
        /// Waits at most 30 seconds; a hung process is killed first, and then the assert fails the
        /// test.
        /// </summary>
        private static int Calistir(string argumanlar, out string cikti)
        {
            string kurulum = typeof(Kurulum).Assembly.Location;
            using (Process p = Process.Start(new ProcessStartInfo("mono", "\"" + kurulum + "\" " + argumanlar)
                { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                bool bitti = p.WaitForExit(30000);
                if (!bitti) p.Kill();
                Assert.True(bitti);
                cikti = p.StandardOutput.ReadToEnd();
                return p.ExitCode;
            }
        }

        [Fact]
        public void KendiKendineDenetimPaketiAcar()
        {
            string hedef = YeniKlasor();
            string cikti;
            // The whole /deneme: argument is quoted so a temp path with spaces stays one argument.
            Assert.Equal(0, Calistir("\"/deneme:" + hedef + "\"", out cikti));
            Assert.Equal("tamam", cikti.Trim());
            Assert.True(File.Exists(Path.Combine(hedef, Kurulum.Exe)));
            Assert.True(File.Exists(Path.Combine(hedef, "web", "index.html")));
        }

        [Fact]
        public void SessizGuncellemeDenemeKlasorunuKurar()
        {
            string hedef = YeniKlasor();
            string cikti;
            Assert.Equal(0, Calistir("/sessiz \"/deneme:" + hedef + "\"", out cikti));
            Assert.True(File.Exists(Path.Combine(hedef, Kurulum.Exe)));
            Assert.True(File.Exists(Path.Combine(hedef, "web", "index.html")));
        }

        [Fact]
        public void DosyalariAcEskiKurulumunYerineGecer()
        {
            // The parent folder lets the test check that, after the swap, hedef is its only entry,
            // with no leftover side folders.
            string ust = YeniKlasor();
            string hedef = Path.Combine(ust, "uygulama");
            Directory.CreateDirectory(hedef);
            File.WriteAllText(Path.Combine(hedef, "eski.txt"), "eski");
            File.WriteAllText(Path.Combine(hedef, Kurulum.Exe), "eski");
            List<int> ilerleme = new List<int>();

            Kurulum.DosyalariAc(hedef, ilerleme.Add);

            Assert.False(File.Exists(Path.Combine(hedef, "eski.txt")));
            Assert.NotEqual("eski", File.ReadAllText(Path.Combine(hedef, Kurulum.Exe)));
            Assert.Equal(new[] { hedef }, Directory.GetFileSystemEntries(ust));
            // The progress callback must end at 100.
            Assert.Equal(100, ilerleme[ilerleme.Count - 1]);
        }

        [Fact]
        public void WindowsKaydiKaldirmaKaydiniYazar()
        {
            try
            {
                Kurulum.WindowsKaydi();
                using (RegistryKey kayit = Registry.CurrentUser.OpenSubKey(Kurulum.KayitAnahtari))
                {
                    Assert.Equal(Kurulum.Ad, kayit.GetValue("DisplayName"));
                    // The version written must be 2.1.0.
                    Assert.Equal("2.1.0", kayit.GetValue("DisplayVersion"));
                    Assert.Equal(Kurulum.ProgramKlasoru, kayit.GetValue("InstallLocation"));
                }
            }
            finally { Registry.CurrentUser.DeleteSubKeyTree(Kurulum.KayitAnahtari, false); }
        }
    }
}
