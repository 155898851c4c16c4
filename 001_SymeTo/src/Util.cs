/*
 * Converts MAC addresses between colon-separated hex strings and 64-bit integers, and reads the
 * local clock in milliseconds.
 */
using System;
using System.Globalization;

namespace SymeTo
{
    class Util
    {
        public static long getCurrentTS()
        {
            // Ticks are 100 ns units, so dividing by 10000 yields milliseconds.
            return System.DateTime.Now.Ticks / 10000;
        }
        public static ulong StringMac2Long(string mac)
        {                           // FF:FF:FF:FF:FF:FF splitted by :
            return ulong.Parse(mac.Replace(":", ""), System.Globalization.NumberStyles.HexNumber);
        }
        public static string LongMac2String(ulong mac)
        {
            string strMac64 = null;
            try
            {
                // X12 pads to twelve hex digits. Each insert shifts the later positions, so
                // offsets 2, 5, 8, 11 and 14 turn 1A2B3C4D5E6F into 1A:2B:3C:4D:5E:6F.
                strMac64 = mac.ToString("X12");
                strMac64 = strMac64.Insert(2, ":");
                strMac64 = strMac64.Insert(5, ":");
                strMac64 = strMac64.Insert(8, ":");
                strMac64 = strMac64.Insert(11, ":");
                strMac64 = strMac64.Insert(14, ":");
            }
            catch (FormatException e)
            {
                Console.WriteLine(e.Message);
            }
            return strMac64;
        }
    }
}
