// Stand-in for NationalInstruments.Common, NI's licensed assembly that Licenser loads at run time.
// Encrypt is not NI's cipher: it returns the Base64 of the text's ASCII bytes, so a license file
// written with it licenses nothing real and can be read back.
using System;
using System.Text;

namespace NationalInstruments.Restricted
{
    public static class LicenserHelper
    {
        public static string Encrypt(string text)
        {
            return Convert.ToBase64String(Encoding.ASCII.GetBytes(text));
        }
    }
}
