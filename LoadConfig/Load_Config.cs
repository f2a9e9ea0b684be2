/*
 * Reads the installed .NET Framework 4.x release number from the registry and turns it into a
 * version label, and converts configuration strings to and from a wrapped Base64 form. Save_config
 * encodes text as UTF-8 Base64, cuts it after two characters and splices it between fixed marker
 * strings chosen by the mode in dong. unlock_config deletes every known marker and Base64-decodes
 * what remains. Serial builds a similar wrapped string with its own key strings.
 */
using System;
using System.Text;
using System.Security.Cryptography.X509Certificates;

namespace LoadConfig
{
    public class Load_Config
    {
        /// <summary>
        /// Thresholds are checked from highest to lowest, so the first match wins; for example,
        /// 461310 fails the 528040 and 461808 checks and returns "4.7.1".
        /// </summary>
        static string CheckFor45DotVersion(int releaseKey)
        {
            if (releaseKey >= 528040)
            {
                return "4.8";
            }
            if (releaseKey >= 461808)
            {
                return "4.7.2";
            }
            if (releaseKey >= 461308)
            {
                return "4.7.1";
            }
            if (releaseKey >= 460798)
            {
                return "4.7";
            }
            if (releaseKey >= 394802)
            {
                return "4.6.2";
            }
            if (releaseKey >= 394254)
            {
                return "4.6.1";
            }
            if (releaseKey >= 393295)
            {
                return "4.6";
            }
            if (releaseKey >= 393273)
            {
                return "4.6 RC";
            }
            if (releaseKey >= 379893)
            {
                return "4.5.2";
            }
            if (releaseKey >= 378675)
            {
                return "4.5.1";
            }
            if (releaseKey >= 378389)
            {
                return "4.5";
            }
            // A non-null release key should mean that 4.5 or later is installed.
            return "Phiên bản thấp hơn 4.5";
        }
        public string Dotnet()
        {
            using (Microsoft.Win32.RegistryKey ndpKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32).OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full\\"))
            {
                // Convert.ToInt32 turns a missing Release value (null) into 0, which leads to the
                // fallback message.
                int releaseKey = Convert.ToInt32(ndpKey.GetValue("Release"));
                return "DotNet Version: " + CheckFor45DotVersion(releaseKey);
            }
        }

        /// <summary>
        /// The text and hide strings act as markers that unlock_config deletes, so they must not
        /// occur inside a real Base64 payload.
        /// </summary>
        private string text1 = "1: BS1HiSA1";
        private string text2 = "2: IU1HiS";
        private string text3 = "3: NP1FH2";
        private string text4 = "4: HDaTAHiS1";
        private string text5 = "S2AK1L1S2AK1L1";
        private string text6 = "U2AH5YHisA1";
        private string text7 = "P2S24hISB2";
        private string text8 = "DaTahisKtM3";
        private string text9 = "HiST3HJ8";

        private string hide1 = "SGFjayBsw6AgY2jDsw==";
        private string hide2 = "Q2jDsyBt4bubaSDEkWkgSGFjaw==";
        private string hide3 = "S2jDtG5nIGzDoG0gxJHDsmkgY8OzIMSDbiBjaOG7iSBjw7MgxINuIGPhu6l0";
        private string hide4 = "xJBNIHRo4bqxbmcgSEFDSw==";

        public string unlock_config(string data)
        {
            // Each marker is removed everywhere it occurs, and only then is the remainder decoded;
            // the remainder must be valid Base64 or FromBase64String throws.
            return Encoding.UTF8.GetString(Convert.FromBase64String(data.Replace(text1, "").Replace(text2, "").Replace(text3, "").Replace(text4, "").Replace(text5, "").Replace(text6, "").Replace(text7, "").Replace(text8, "").Replace(text9, "").Replace(hide1, "").Replace(hide2, "").Replace(hide3, "").Replace(hide4, "")));
        }
        public string Save_config(string data, string dong)
        {
            string text = "";
            // Empty data encodes to an empty string, and Substring(0, 2) then throws
            // ArgumentOutOfRangeException.
            string save_text = Convert.ToBase64String(Encoding.UTF8.GetBytes(data));


            // For "hi", the Base64 is "aGk=", which splits into "aG" and "k="; in mode "1" this
            // gives text1 + "aG" + hide2 + "k=" + hide1, and unlock_config recovers "aGk=".
            string save_text1 = save_text.Substring(0, 2);
            string save_text2 = save_text.Substring(2);


            // The checks are independent, and any dong value outside "1" to "9" leaves text empty.
            if (dong == "1")
            {
                text = text1 + save_text1 + hide2 + save_text2 + hide1;
            }
            if (dong == "2")
            {
                text = text2 + save_text1 + hide3 + save_text2 + hide2;
            }
            if (dong == "3")
            {
                text = text3 + save_text1 + hide1 + save_text2 + hide4;
            }
            if (dong == "4")
            {
                text = text4 + save_text1 + hide4 + save_text2 + hide3;
            }
            // Modes "5", "8" and "9" return the input unchanged, without Base64 encoding.
            if (dong == "5")
            {
                text = data;
            }
            // Modes "6" and "7" add a single prefix to the whole Base64 string with no split.
            if (dong == "6")
            {
                text = text6 + save_text;
            }
            if (dong == "7")
            {
                text = text7 + save_text;
            }
            if (dong == "8")
            {
                text = data;
            }
            if (dong == "9")
            {
                text = data;
            }
            return text;
        }

        private string key1 = "Hk6HJyvF4D2K";
        private string key2 = "3jgJk6VhtKY9";

        public string Serial(string data)
        {
            string text = "";
            string save_text = Convert.ToBase64String(Encoding.UTF8.GetBytes(data));


            // Substring(0, 6) needs at least 8 Base64 characters, which means data of at least 4
            // UTF-8 bytes; for example, "abcd" becomes "YWJjZA==" and splits into "YWJjZA" and
            // "==".
            string save_text1 = save_text.Substring(0, 6);
            string save_text2 = save_text.Substring(6);

            text = key1 + save_text1 + key2 + save_text2 + hide1;

            return text;
        }
    }
}
