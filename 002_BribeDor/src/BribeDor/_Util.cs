/*
 * Static settings plus byte and address conversions for the pen connection code.
 * getSupportDeviceSetting builds, for each accepted device name prefix, the service and
 * characteristic UUIDs to try. The hex helpers convert between byte arrays and hex text.
 * LongMac2String and StringMac2Long convert 48-bit addresses to and from colon-separated text,
 * each undoing the other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace BribeDor 
{
    class _Util
    {
        public static int WSServerPort = 8080;
        /// <summary>
        /// Built from WSServerPort during static initialization, which runs in declaration order;
        /// assigning WSServerPort later leaves this string unchanged.
        /// </summary>
        public static String WSServerPath = "ws://192.168.0.106:"+WSServerPort.ToString()+ "/Echo";
        protected static String DevicePrefix = "60HW-";
        // for test special device name
        protected static String DevicePrefix60WS = "60WS-";
        protected static String ServiceUuidV2 = "0783B03E-8535-B5A0-7140-A304D2495CB7";
        protected static String WriteCharacteristicsUuidV2 = "0783B03E-8535-B5A0-7140-A304D2495CBA";
        protected static String IndicateCharacteristicsUuidV2 = "0783B03E-8535-B5A0-7140-A304D2495CB8";

        protected static String ServiceUuidV2_2 = "69400001-B5A3-F393-E0A9-E50E24DCCA99";
        protected static String WriteCharacteristicsUuidV2_2 = "69400003-B5A3-F393-E0A9-E50E24DCCA99";
        protected static String IndicateCharacteristicsUuidV2_2 = "69400002-B5A3-F393-E0A9-E50E24DCCA99";

        /// <summary>
        /// The _2 and _3 sets share one service UUID but swap the write and indicate characteristic
        /// UUIDs between them.
        /// </summary>
        protected static String ServiceUuidV2_3 = "69400001-B5A3-F393-E0A9-E50E24DCCA99";
        protected static String WriteCharacteristicsUuidV2_3 = "69400002-B5A3-F393-E0A9-E50E24DCCA99";
        protected static String IndicateCharacteristicsUuidV2_3 = "69400003-B5A3-F393-E0A9-E50E24DCCA99";
        /// <summary>
        /// Returns a new dictionary keyed by the two prefixes. Each entry gets its own lists,
        /// holding the same three service, read and write UUIDs, and every list follows the order
        /// V2, V2_2, V2_3. Editing one entry's lists leaves the other unchanged. Add would throw if
        /// the two prefixes were ever equal.
        /// </summary>
        public static Dictionary<String, AFPeripheralSetting> getSupportDeviceSetting()
        {
            Dictionary<String, AFPeripheralSetting> settings = new Dictionary<String, AFPeripheralSetting>();
            AFPeripheralSetting setting = new AFPeripheralSetting();
            setting.namePrefix = DevicePrefix;
            setting.serviceUUID = new List<String>();
            setting.serviceUUID.Add(ServiceUuidV2);
            setting.serviceUUID.Add(ServiceUuidV2_2);
            setting.serviceUUID.Add(ServiceUuidV2_3);
            setting.readCharacteristic = new List<String>();
            setting.readCharacteristic.Add(IndicateCharacteristicsUuidV2);
            setting.readCharacteristic.Add(IndicateCharacteristicsUuidV2_2);
            setting.readCharacteristic.Add(IndicateCharacteristicsUuidV2_3);
            setting.writeCharacteristic = new List<String>();
            setting.writeCharacteristic.Add(WriteCharacteristicsUuidV2);
            setting.writeCharacteristic.Add(WriteCharacteristicsUuidV2_2);
            setting.writeCharacteristic.Add(WriteCharacteristicsUuidV2_3);
            AFPeripheralSetting setting2 = new AFPeripheralSetting();
            setting2.namePrefix = DevicePrefix60WS;
            setting2.serviceUUID = new List<String>();
            setting2.serviceUUID.Add(ServiceUuidV2);
            setting2.serviceUUID.Add(ServiceUuidV2_2);
            setting2.serviceUUID.Add(ServiceUuidV2_3);
            setting2.readCharacteristic = new List<String>();
            setting2.readCharacteristic.Add(IndicateCharacteristicsUuidV2);
            setting2.readCharacteristic.Add(IndicateCharacteristicsUuidV2_2);
            setting2.readCharacteristic.Add(IndicateCharacteristicsUuidV2_3);
            setting2.writeCharacteristic = new List<String>();
            setting2.writeCharacteristic.Add(WriteCharacteristicsUuidV2);
            setting2.writeCharacteristic.Add(WriteCharacteristicsUuidV2_2);
            setting2.writeCharacteristic.Add(WriteCharacteristicsUuidV2_3);
            settings.Add(DevicePrefix, setting);
            settings.Add(DevicePrefix60WS, setting2);
            return settings;
        }

        /// <summary>
        /// Copies src[start..end) with end exclusive: start = 2, end = 5 gives 3 bytes, src[2],
        /// src[3] and src[4]. An end below start makes len negative and the allocation throws; a
        /// range past the end of src makes Array.Copy throw.
        /// </summary>
        public static byte[] copyOfRange(byte[] src, int start, int end)
        {
            int len = end - start;
            byte[] dest = new byte[len];
            Array.Copy(src, start, dest, 0, len);
            return dest;
        }

        /// <summary>
        /// Reads two characters at every even index, so "0aFF" yields { 0x0A, 0xFF } whatever the
        /// letter case; an odd length makes the last Substring throw, and a non-hex pair makes
        /// Convert.ToByte throw FormatException.
        /// </summary>
        public static byte[] StringToByteArray(String hex)
        {
            return Enumerable.Range(0, hex.Length)
                             .Where(x => x % 2 == 0)
                             .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                             .ToArray();
        }

        /// <summary>
        /// Writes each byte as two lowercase hex digits, so { 0x0A, 0xFF } becomes "0aff", which
        /// StringToByteArray turns back into the same bytes; an empty array gives an empty string.
        /// </summary>
        public static String ByteArrayToString(byte[] ba)
        {
            StringBuilder hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
                hex.AppendFormat("{0:x2}", b);
            return hex.ToString();
        }
        /// <summary>
        /// Appends each decimal value followed by ", ", so { 1, 255 } logs "new byte[] { 1, 255,
        /// }".
        /// </summary>
        public static void PrintByteArray(byte[] bytes)
        {
            var sb = new StringBuilder("new byte[] { ");
            foreach (var b in bytes)
            {
                sb.Append(b + ", ");
            }
            sb.Append("}");
            DebugMsg(sb.ToString());
        }

        public static void DebugMsg(String msg)
        {
            System.Console.Out.WriteLine(msg);
        }
        /// <summary>
        /// Formats as at least 12 uppercase hex digits, then inserts colons at 2, 5, 8, 11 and 14,
        /// each index counting the colons already added: 0x1A2B3C4D5E6F gives "1A:2B:3C:4D:5E:6F".
        /// A value wider than 48 bits yields more digits, and the extra ones stay unseparated at
        /// the end.
        /// </summary>
        public static String LongMac2String(ulong mac)
        {
            string macstr = null;
            try
            {
                macstr = mac.ToString("X12");
                macstr = macstr.Insert(2, ":");
                macstr = macstr.Insert(5, ":");
                macstr = macstr.Insert(8, ":");
                macstr = macstr.Insert(11, ":");
                macstr = macstr.Insert(14, ":");
            }
            catch (FormatException e)
            {
                System.Console.WriteLine(e.Message);
            }
            return macstr;
        }
		
		/// <summary>
		/// Strips the colons and parses the rest as hex, so "1A:2B:3C:4D:5E:6F" gives
		/// 0x1A2B3C4D5E6F. Any exception returns 0, whether from null, empty or non-hex input or
		/// from a value wider than 64 bits, so 0 also marks a failed parse.
		/// </summary>
		public static UInt64 StringMac2Long(String mac)
        {
            try
            {
                // remove the separators so we can parse this as a hex number
                String converted = mac.Replace(":", "");
                ulong result = ulong.Parse(converted, System.Globalization.NumberStyles.HexNumber);
                return result;
            }
            catch (Exception )
            {
                return 0L;
            }
        }

    }   
}
