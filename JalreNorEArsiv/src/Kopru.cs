/*
 * Exposes a PDF call to page script. The method is async void, so the script gets no return value;
 * the window reports the result or the error message under the caller's kimlik.
 */
using System;
using System.Runtime.InteropServices;

namespace JalreNor.EArsiv
{
    /// <summary>Sayfanin "ana" konak nesnesi: cevaplar pencere uzerinden doner.</summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class Kopru
    {
        private readonly AnaPencere pencere;

        internal Kopru(AnaPencere pencere)
        {
            this.pencere = pencere;
        }

        public async void PdfOlustur(string kimlik, string html, string dosyaAdi, string firma)
        {
            try { pencere.Sonuc(kimlik, await Pdf.Olustur(pencere.Ortam, html, dosyaAdi, firma)); }
            catch (Exception ex) { pencere.Hata(kimlik, ex.Message, false); }
        }
    }
}
