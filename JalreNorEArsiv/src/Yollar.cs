/*
 * Computes the app's addresses and folders once, when the type is first used, from environment
 * variables. With OAI_GELISTIRICI=1 and a non-empty OAI_VERI, the user, local and document folders
 * all move under that one root. Otherwise they sit under the standard roaming AppData, local
 * AppData and Documents folders. Json wraps one shared JavaScriptSerializer that turns reply
 * objects into JSON text and back.
 */
using System;
using System.IO;

namespace JalreNor.EArsiv
{
    internal static class Yollar
    {
        /// <summary>
        /// SanalAd is the virtual host mapped to the web folder, and Adres is the prefix
        /// NavigationStarting uses to decide what stays inside the view.
        /// </summary>
        public const string SanalAd = "earsiv.jalrenor.example";
        public const string Adres = "https://" + SanalAd + "/";

        public const string SurumDosyasi = "https://jalrenor.example/uygulama/surum.json";

        /// <summary>
        /// Only the exact value "1" turns developer mode on; any other value or an unset variable
        /// leaves it false.
        /// </summary>
        public static readonly bool Gelistirici
            = Environment.GetEnvironmentVariable("OAI_GELISTIRICI") == "1";

        /// <summary>
        /// Static initializers run in text order, so Gelistirici must stay above Kok and Kok above
        /// the paths that test it; moved below them, they would read false and null.
        /// </summary>
        private static readonly string Kok = Gelistirici
            && !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("OAI_VERI"))
                ? Environment.GetEnvironmentVariable("OAI_VERI") : null;

        public static readonly string Program
            = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string Web      = Path.Combine(Program, "web");

        public static readonly string Kullanici = Kok != null ? Path.Combine(Kok, "kullanici")
            : Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData), "JALRENOR e-Arsiv");
        public static readonly string Yerel = Kok != null ? Path.Combine(Kok, "yerel")
            : Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "JALRENOR e-Arsiv");

        public static readonly string Veri      = Path.Combine(Kullanici, "veri");
        public static readonly string Html      = Path.Combine(Kullanici, "fatura-html");
        public static readonly string Kasa      = Path.Combine(Kullanici, "kasa");
        public static readonly string Belgeler  = Kok != null
            ? Path.Combine(Kok, "belgeler")
            : Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.Personal), "PRITELIN e-Arşiv");

        /// <summary>
        /// GIB test adresi. KASTEN gelistirici kapisinin ardinda.
        /// </summary>
        public static readonly string TestGib
            = Gelistirici ? Environment.GetEnvironmentVariable("OAI_GIB_TEST") : null;
    }

    internal static class Json
    {
        /// <summary>
        /// Setting MaxJsonLength to int.MaxValue lifts the default size cap, and RecursionLimit 16
        /// makes more deeply nested objects fail to serialize.
        /// </summary>
        private static readonly System.Web.Script.Serialization.JavaScriptSerializer S
            = new System.Web.Script.Serialization.JavaScriptSerializer
                { MaxJsonLength = int.MaxValue, RecursionLimit = 16 };
        public static string Yaz(object o) { return S.Serialize(o); }
        public static T Oku<T>(string s) { return S.Deserialize<T>(s); }
    }
}
