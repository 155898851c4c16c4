/*
 * Static helpers convert between a 64-bit MAC value and colon-separated hex text, and render byte
 * arrays as hex.
 */
using System;
using System.Text;

namespace BribeDor
{
    public class Util
    {
        /// <summary>
        /// Formats the value as twelve upper-case hex digits, then inserts colons at 2, 5, 8, 11
        /// and 14, each position counting the colons already added, so 0x1A2B3C4D5E6F becomes
        /// "1A:2B:3C:4D:5E:6F".
        /// </summary>
        public static string LongMac2String(UInt64 mac)
        {
            string str = null;
            try
            {
                str = mac.ToString("X12");
                str = str.Insert(2, ":");
                str = str.Insert(5, ":");
                str = str.Insert(8, ":");
                str = str.Insert(11, ":");
                str = str.Insert(14, ":");
            }
            catch (FormatException e)
            {
                Console.WriteLine(e.Message);
            }
            return str;
        }

        /// <summary>
        /// Emits two lower-case hex digits per byte with no separator, so {0x0A, 0xFF} gives
        /// "0aff".
        /// </summary>
        public static string ByteArrayToString(byte[] ba)
        {
            StringBuilder hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
                hex.AppendFormat("{0:x2}", b);
            return hex.ToString();
        }

        /// <summary>
        /// Strips colons and parses the rest as hex; a format error or null input returns 0, so a
        /// result of 0 cannot be told apart from a failed parse.
        /// </summary>
        public static UInt64 StringMac2Long(string mac)
        {
            UInt64 t = 0;
            try
            {
                string str = mac.Replace(":", "");
                t = UInt64.Parse(str, System.Globalization.NumberStyles.HexNumber);
            }
            catch (FormatException)
            {
            }
            catch (NullReferenceException)
            {

            }

            return t;
        }

    }
}
