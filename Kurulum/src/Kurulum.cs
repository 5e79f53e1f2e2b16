/*
 * Installs or updates a per-user Windows application by unpacking a zip embedded in the
 * executable's resources, then adding Start menu and optional desktop shortcuts and an uninstall
 * entry under the current user's registry hive. Main chooses one of three paths from the command
 * line: a console self-test that only unpacks into a given folder, a silent progress form, or an
 * interactive wizard. Both forms follow the same order: close the running copy, unpack on a worker
 * thread with progress sent back through BeginInvoke, then create shortcuts and write the registry
 * entry on the UI thread. Files go into a sibling ".yeni" folder first and are swapped in
 * afterwards, so a failed extraction leaves the installed tree as it was.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace JalreNor.EArsiv
{
    /// <summary>
    /// Shared install steps used by both forms and by the console self-test; it holds no state
    /// beyond the fixed paths below.
    /// </summary>
    static class Kurulum
    {
        public const string Ad = "PRITELIN e-Arşiv";
        public const string Exe = "JALRENOR e-Arsiv.exe";
        /// <summary>
        /// Opened under HKEY_CURRENT_USER by WindowsKaydi, so the entry appears in the current
        /// user's list of installed programs.
        /// </summary>
        public const string KayitAnahtari = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\JALRENOR-eArsiv";

        /// <summary>
        /// Per-user install folder; DosyalariAc replaces it as a whole tree on every install or
        /// update.
        /// </summary>
        public static readonly string ProgramKlasoru = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", "JALRENOR e-Arsiv");

        /// <summary>
        /// Recreated on every successful install or update.
        /// </summary>
        public static readonly string BaslatMenusu = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Programs), "PRITELIN e-Arşiv.lnk");

        /// <summary>
        /// Whether this file exists is how the forms know whether the user had a desktop shortcut.
        /// </summary>
        public static readonly string Masaustu = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "PRITELIN e-Arşiv.lnk");

        [STAThread]
        static int Main(string[] args)
        {
            // A later duplicate argument overwrites an earlier one, and unrecognised arguments are
            // ignored.
            string deneme = null;
            bool sessiz = false, ac = false;
            foreach (var a in args)
            {
                // Eight is the length of "/deneme:", so the rest of the argument is the folder,
                // with surrounding quotes removed.
                if (a.StartsWith("/deneme:", StringComparison.OrdinalIgnoreCase)) deneme = a.Substring(8).Trim('"');
                else if (string.Equals(a, "/sessiz", StringComparison.OrdinalIgnoreCase)) sessiz = true;
                else if (string.Equals(a, "/ac", StringComparison.OrdinalIgnoreCase)) ac = true;
            }
            // With both /deneme and /sessiz, the silent form runs instead and installs into the
            // given folder, skipping process shutdown, shortcuts and the registry.
            if (deneme != null && !sessiz)
            {
                // kendi kendine denetim: verilen klasöre açar, etkileşimsiz yürür
                try { DosyalariAc(deneme, null); Console.WriteLine("tamam"); return 0; }
                catch (Exception hata) { Console.WriteLine("HATA: " + hata.Message); return 1; }
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (sessiz)
            {
                // sormadan, kendiliğinden kurulsun
                var s = new SessizKurulum(deneme, ac);
                Application.Run(s);
                // Becomes the process exit code: 0 after a full success, otherwise the form's
                // initial 1.
                return s.Sonuc;
            }
            Application.Run(new KurulumPenceresi());
            return 0;
        }

        /// <summary>
        /// Extracts every zip entry into a temporary sibling folder, then swaps it into place; the
        /// optional callback receives a percentage after each entry.
        /// </summary>
        public static void DosyalariAc(string hedef, Action<int> ilerleme)
        {
            hedef = Path.GetFullPath(hedef);
            string gecici = hedef + ".yeni";
            // A leftover folder from an earlier failed run is removed so stale files cannot leak
            // into the new tree.
            if (Directory.Exists(gecici)) Directory.Delete(gecici, true);
            Directory.CreateDirectory(gecici);
            // The trailing separator makes the prefix check reject siblings such as "X.yeni2" that
            // merely share the folder's starting text.
            string on = gecici.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            using (var akim = Assembly.GetExecutingAssembly().GetManifestResourceStream("JalreNor.paket.zip"))
            using (var zip = new ZipArchive(akim, ZipArchiveMode.Read))
            {
                int i = 0, n = zip.Entries.Count;
                foreach (var giris in zip.Entries)
                {
                    // Entry names containing ".." can resolve outside the temporary folder; any
                    // such entry aborts the whole install before the installed tree is touched.
                    string hedefYol = Path.GetFullPath(Path.Combine(gecici, giris.FullName));
                    if (!hedefYol.StartsWith(on, StringComparison.OrdinalIgnoreCase))
                        throw new Exception("Paket bozuk (geçersiz yol).");
                    // Zip entries whose names end in "/" stand for directories and carry no data.
                    if (giris.FullName.EndsWith("/")) Directory.CreateDirectory(hedefYol);
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(hedefYol));
                        giris.ExtractToFile(hedefYol, true);
                    }
                    i++;
                    // With 20 entries, finishing the seventh reports 7 * 100 / 20 = 35, and the
                    // last always reports 100.
                    if (ilerleme != null) ilerleme(i * 100 / Math.Max(1, n));
                }
            }
            // geçici -> hedef ağaç: eski hedef önce kenara çekilir, sonra yeni ağaç yerine taşınır
            if (Directory.Exists(hedef))
            {
                // The second-level timestamp keeps the backup name distinct from backups of
                // earlier runs.
                string eski = hedef + ".eski-" + DateTime.Now.ToString("yyyyMMddHHmmss");
                Tasi(hedef, eski);
                // If the new tree cannot be moved in, the old tree is moved back before the error
                // is rethrown, so the folder is not left empty.
                try { Tasi(gecici, hedef); }
                catch (Exception) { Tasi(eski, hedef); throw; }
                // Removing the backup is best effort; a failure leaves the ".eski-" folder on disk
                // without failing the install.
                try { Directory.Delete(eski, true); } catch (Exception) { }
            }
            else Tasi(gecici, hedef);
        }

        // Kilitliyken birkaç saniye yeniden dener, hâlâ olmuyorsa istisna kabarır.
        static void Tasi(string kaynak, string hedef)
        {
            // Makes up to ten attempts one second apart, so roughly nine seconds, and then
            // rethrows the last lock or access error; other exception types propagate at once.
            for (int deneme = 0; ; deneme++)
                try { Directory.Move(kaynak, hedef); break; }
                catch (IOException) { if (deneme >= 9) throw; Thread.Sleep(1000); }
                catch (UnauthorizedAccessException) { if (deneme >= 9) throw; Thread.Sleep(1000); }
        }

        // Dosyaları açmadan hemen önce çalışanı kapat: kilitli dosyayı değiştirip kurulum
        // başarısız olmasın diye kurulu uygulama kapatılır.
        public static void CalisaniKapat()
        {
            // Only processes whose executable path equals the installed exe are stopped, so a
            // same-named program elsewhere is left running.
            string tam = Path.Combine(ProgramKlasoru, Exe);
            foreach (var süreç in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Exe)))
            {
                try
                {
                    // Reading MainModule can throw for some processes; the catch below skips those
                    // rather than stopping the install.
                    if (!string.Equals(süreç.MainModule.FileName, tam, StringComparison.OrdinalIgnoreCase)) continue;
                    süreç.CloseMainWindow();
                    // Asks the window to close first and waits five seconds, then kills the
                    // process and waits up to three more.
                    if (!süreç.WaitForExit(5000)) { süreç.Kill(); süreç.WaitForExit(3000); }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Creates or overwrites a .lnk file through the WScript.Shell COM object, using late
        /// binding through reflection rather than an interop assembly.
        /// </summary>
        public static void Kisayol(string lnk, string hedef, string aciklama)
        {
            var kabukTuru = Type.GetTypeFromProgID("WScript.Shell");
            object kabuk = Activator.CreateInstance(kabukTuru);
            try
            {
                object kisayol = kabukTuru.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, kabuk, new object[] { lnk });
                var kisayolTuru = kisayol.GetType();
                kisayolTuru.InvokeMember("TargetPath", BindingFlags.SetProperty, null, kisayol, new object[] { hedef });
                kisayolTuru.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, kisayol, new object[] { Path.GetDirectoryName(hedef) });
                // Index 0 uses the first icon embedded in the target exe.
                kisayolTuru.InvokeMember("IconLocation", BindingFlags.SetProperty, null, kisayol, new object[] { hedef + ",0" });
                kisayolTuru.InvokeMember("Description", BindingFlags.SetProperty, null, kisayol, new object[] { aciklama });
                kisayolTuru.InvokeMember("Save", BindingFlags.InvokeMethod, null, kisayol, null);
            }
            finally { Marshal.FinalReleaseComObject(kabuk); }
        }

        /// <summary>
        /// Writes the uninstall entry; rerunning overwrites the same values because CreateSubKey
        /// opens an existing key.
        /// </summary>
        public static void WindowsKaydi()
        {
            long kByte = 0;
            // Total size of installed files in kilobytes, for example 3,500,000 bytes gives 3417;
            // any enumeration error leaves it at 0.
            try { kByte = new DirectoryInfo(ProgramKlasoru).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) / 1024; } catch (Exception) { }
            using (var kayit = Registry.CurrentUser.CreateSubKey(KayitAnahtari))
            {
                string exe = Path.Combine(ProgramKlasoru, Exe);
                kayit.SetValue("DisplayName", Ad);
                kayit.SetValue("DisplayVersion", Surum.Metin);
                kayit.SetValue("Publisher", "SMMM AHMET KAYA");
                kayit.SetValue("DisplayIcon", exe + ",0");
                kayit.SetValue("InstallLocation", ProgramKlasoru);
                // Quoted because the install folder name contains a space.
                kayit.SetValue("UninstallString", "\"" + Path.Combine(ProgramKlasoru, "Kaldir.exe") + "\"");
                kayit.SetValue("URLInfoAbout", "https://fatura-yazilimi.example/");
                kayit.SetValue("NoModify", 1, RegistryValueKind.DWord);
                kayit.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // Clamped so the long fits into the 32-bit DWORD value.
                kayit.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, kByte), RegistryValueKind.DWord);
            }
        }
    }

    /// <summary>
    /// Update form with no buttons: it starts work as soon as it is shown and closes itself,
    /// reporting the outcome through Sonuc.
    /// </summary>
    class SessizKurulum : Form
    {
        readonly string deneme;
        readonly bool ac;
        readonly ProgressBar cubuk;
        /// <summary>
        /// Stays 1 unless every step in OnShown completes.
        /// </summary>
        public int Sonuc = 1;

        public SessizKurulum(string deneme, bool ac)
        {
            this.deneme = deneme; this.ac = ac;
            Text = "PRITELIN e-Arşiv";
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) { }
            FormBorderStyle = FormBorderStyle.FixedToolWindow; ControlBox = false; ShowInTaskbar = true;
            StartPosition = FormStartPosition.CenterScreen; BackColor = Color.White;
            Font = new Font("Segoe UI", 10f);
            ClientSize = new Size(380, 96);
            // In test mode with that environment variable set to "1", the window is placed far
            // off-screen and kept off the taskbar.
            if (deneme != null && Environment.GetEnvironmentVariable("OAI_GIZLI") == "1")
            {
                StartPosition = FormStartPosition.Manual;
                Location = new Point(-4000, -4000); ShowInTaskbar = false;
            }
            var metin = new Label { Text = "PRITELIN e-Arşiv " + Surum.Metin + " sürümüne güncelleniyor…\nFaturalarınız ve ayarlarınız korunur.", Location = new Point(16, 14), Size = new Size(350, 44) };
            cubuk = new ProgressBar { Location = new Point(16, 66), Size = new Size(348, 10) };
            Controls.Add(metin); Controls.Add(cubuk);
        }

        /// <summary>
        /// Runs after the window is visible, so progress is seen; being async void, every exception
        /// must be caught here.
        /// </summary>
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // A test folder replaces the real target and also skips closing the running copy, the
            // shortcuts and the registry entry.
            string hedef = deneme ?? Kurulum.ProgramKlasoru;
            string exe = Path.Combine(hedef, Kurulum.Exe);
            try
            {
                await Task.Run(delegate
                {
                    if (deneme == null) Kurulum.CalisaniKapat();
                    // The callback runs on the worker thread, so BeginInvoke queues the progress
                    // bar update onto the UI thread.
                    Kurulum.DosyalariAc(hedef, kaçta => BeginInvoke(new Action(delegate { cubuk.Value = Math.Min(100, kaçta); })));
                });
                // After the await the code is back on the UI thread, where the COM shell object is
                // created.
                if (deneme == null)
                {
                    Kurulum.Kisayol(Kurulum.BaslatMenusu, exe, "e-Arşiv fatura");
                    // A desktop shortcut is only refreshed if one already exists, never added
                    // during a silent update.
                    if (File.Exists(Kurulum.Masaustu)) Kurulum.Kisayol(Kurulum.Masaustu, exe, "e-Arşiv fatura");
                    Kurulum.WindowsKaydi();
                }
                // Set before launching the app, so a failed launch still counts as success.
                Sonuc = 0;
                if (ac)
                    try { Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = hedef }); } catch (Exception) { }
            }
            catch (Exception hata)
            {
                // Sonuc stays 1, so the caller sees a failure after the message is dismissed.
                MessageBox.Show(this, "Güncelleme kurulamadı: " + hata.Message + "\n\nUygulamayı açıp yeniden deneyin ya da yeni sürümü fatura-yazilimi.example'dan indirip kurun.", "PRITELIN e-Arşiv", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            // Closing ends Application.Run in Main, which then returns Sonuc.
            Close();
        }
    }

    /// <summary>
    /// Interactive install or update window; the same main button installs, retries after a failure
    /// and finally launches the app.
    /// </summary>
    class KurulumPenceresi : Form
    {
        readonly Label metin;
        readonly CheckBox masaustuKutusu;
        readonly ProgressBar cubuk;
        readonly Button anaDugme, ikinciDugme;
        /// <summary>
        /// Once true, the main button launches the installed app instead of installing again.
        /// </summary>
        bool kuruldu;

        // konum ve boyutlar ekranın DPI oranıyla doğrudan ölçeklenir
        float olcek = 1f;
        /// <summary>
        /// For example, at scale 1.5 a width of 520 becomes 780.
        /// </summary>
        int O(int v) { return (int)Math.Round(v * olcek); }

        /// <summary>
        /// Reads the desktop's horizontal DPI, where 96 is 100 percent, so 144 gives 1.5; any
        /// failure falls back to 1.
        /// </summary>
        static float EkranOlcegi()
        {
            try { using (var g = Graphics.FromHwnd(IntPtr.Zero)) return g.DpiX / 96f; }
            catch (Exception) { return 1f; }
        }

        public KurulumPenceresi()
        {
            // Decides whether the texts describe a fresh install or an update.
            bool kurulu = File.Exists(Path.Combine(Kurulum.ProgramKlasoru, Kurulum.Exe));
            Text = "PRITELIN e-Arşiv Kurulum"; try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) { }
            // Built-in autoscaling is turned off because every size is already multiplied by
            // olcek; the lower bound of 1 keeps the layout from shrinking below its design size.
            AutoScaleMode = AutoScaleMode.None;
            olcek = Math.Max(1f, EkranOlcegi());
            ClientSize = new Size(O(520), O(330)); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen; BackColor = Color.White; Font = new Font("Segoe UI", 10f);
            var ust = new Panel { Dock = DockStyle.Top, Height = O(92), BackColor = Color.FromArgb(54, 81, 212) };
            var ad = new Label { Text = "PRITELIN e-Arşiv", ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 18f), AutoSize = true, Location = new Point(O(24), O(16)), BackColor = Color.Transparent };
            var srm = new Label { Text = "Sürüm " + Surum.Metin + "  ·  SMMM AHMET KAYA", ForeColor = Color.FromArgb(220, 228, 255), AutoSize = true, Location = new Point(O(27), O(56)), BackColor = Color.Transparent };
            ust.Controls.Add(ad); ust.Controls.Add(srm);
            metin = new Label { Text = kurulu ? "Bilgisayarınızdaki PRITELIN e-Arşiv yeni sürüme güncellenecek. Faturalarınız, alıcı / kalem kütüphaneniz ve kayıtlı şifreniz korunur." : "e-Arşiv faturanızı bilgisayarınızdan kesin. Kurulum yalnız sizin Windows kullanıcınıza yapılır, yönetici izni gerekmez. Faturalarınız bu bilgisayarda ve GİB'de kalır; başka hiçbir yere gönderilmez.", Location = new Point(O(24), O(110)), Size = new Size(O(472), O(84)), ForeColor = Color.FromArgb(28, 36, 48) };
            // Checked by default on a fresh install; on an update it mirrors whether a desktop
            // shortcut already exists.
            masaustuKutusu = new CheckBox { Text = "Masaüstüne kısayol koy", Checked = !kurulu || File.Exists(Kurulum.Masaustu), Location = new Point(O(26), O(200)), AutoSize = true };
            cubuk = new ProgressBar { Location = new Point(O(24), O(236)), Size = new Size(O(472), O(10)), Visible = false };
            anaDugme = new Button { Text = kurulu ? "Güncelle" : "Kur", Size = new Size(O(130), O(38)), Location = new Point(O(366), O(270)), BackColor = Color.FromArgb(54, 81, 212), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            anaDugme.FlatAppearance.BorderSize = 0;
            ikinciDugme = new Button { Text = "Vazgeç", Size = new Size(O(110), O(38)), Location = new Point(O(246), O(270)), FlatStyle = FlatStyle.Flat };
            ikinciDugme.FlatAppearance.BorderColor = Color.FromArgb(213, 222, 234);
            Controls.AddRange(new Control[] { ust, metin, masaustuKutusu, cubuk, anaDugme, ikinciDugme });
            AcceptButton = anaDugme;
            // Awaiting keeps exceptions inside AnaTiklandi, which catches them itself.
            anaDugme.Click += async delegate { await AnaTiklandi(); };
            ikinciDugme.Click += delegate { Close(); };
        }

        /// <summary>
        /// Runs the install steps, or opens the app and closes the window when installation already
        /// succeeded.
        /// </summary>
        async Task AnaTiklandi()
        {
            string exe = Path.Combine(Kurulum.ProgramKlasoru, Kurulum.Exe);
            if (kuruldu) { try { Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Kurulum.ProgramKlasoru }); } catch (Exception) { } Close(); return; }
            // Controls stay disabled during the work so a second click cannot start a parallel
            // install; the finally block re-enables them.
            anaDugme.Enabled = ikinciDugme.Enabled = masaustuKutusu.Enabled = false; cubuk.Visible = true;
            // Read before the await so the choice made at click time is used.
            bool masaustu = masaustuKutusu.Checked;
            try
            {
                metin.Text = "Kuruluyor…";
                await Task.Run(delegate
                {
                    Kurulum.CalisaniKapat();
                    Kurulum.DosyalariAc(Kurulum.ProgramKlasoru, kaçta => BeginInvoke(new Action(delegate { cubuk.Value = Math.Min(100, kaçta); })));
                });
                Kurulum.Kisayol(Kurulum.BaslatMenusu, exe, "e-Arşiv fatura");
                if (masaustu) Kurulum.Kisayol(Kurulum.Masaustu, exe, "e-Arşiv fatura");
                else if (File.Exists(Kurulum.Masaustu)) File.Delete(Kurulum.Masaustu);
                Kurulum.WindowsKaydi();
                kuruldu = true;
                metin.Text = "PRITELIN e-Arşiv kuruldu. Başlat menüsünden" + (masaustu ? " ya da masaüstündeki kısayoldan" : "") + " açabilirsiniz.\n\nİlk açılışta GİB e-Arşiv portalı kullanıcı kodunuz ve şifrenizle girin.";
                anaDugme.Text = "Aç"; ikinciDugme.Text = "Kapat";
            }
            catch (Exception hata)
            {
                metin.Text = "Kurulum tamamlanamadı: " + hata.Message + "\n\nUygulama açıksa kapatıp yeniden deneyin.";
                // kuruldu remains false, so the next click repeats the whole sequence from closing
                // the running copy onward.
                anaDugme.Text = "Yeniden dene";
            }
            finally { anaDugme.Enabled = ikinciDugme.Enabled = true; cubuk.Visible = false; }
        }
    }
}
