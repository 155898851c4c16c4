/*
 * Computes a 16-bit CRC with polynomial 0x1021, starting from zero and processing bits
 * most-significant first, using a 256-entry table that the static constructor builds once.
 */
using System;
using System.Collections.Generic;

namespace evvoria
{
    public static class CRC16
    {
        const ushort Polynomial = 0x1021;
        static ushort[] table;

        #region constructor
        /// <summary>
        /// Each entry is the CRC remainder of one byte value placed in the high half, found by
        /// eight shift-and-conditional-XOR steps, so CheckSum can fold in a whole byte per lookup.
        /// </summary>
        static CRC16()
        {
            table = new ushort[256];
            ushort value, temp;
            for (ushort i = 0; i < table.Length; ++i)
            {
                value = 0;
                temp = (ushort)(i << 8);
                for (byte j = 0; j < 8; ++j)
                {
                    if (((value ^ temp) & 0x8000) != 0)
                    {
                        value = (ushort)((value << 1) ^ Polynomial);
                    }
                    else
                    {
                        value <<= 1;
                    }
                    temp <<= 1;
                }
                table[i] = value;
            }
        }
        #endregion

        #region 校验计算、检验
        /// <summary>
        /// 获得所给出字节数组的校验和
        /// </summary>
        /// <param name="data">需要计算校验和的字节数组</param>
        /// <returns>校验和</returns>
        public static byte[] CheckSum(List<byte> data)
        {
            ushort crc = 0;
            byte[] bys;

            for (int i = 0; i < data.Count; i++)
            {
                // Shifts the running CRC left one byte and XORs in the table entry indexed by the
                // old high byte combined with the new data byte; an empty list leaves crc at 0.
                crc = (ushort)((crc << 8) ^ table[(crc >> 8) ^ (data[i] & 0xff)]);
            }

            // Reverses the bytes on little-endian hosts so the result is always high byte first,
            // which is how DataUpdater appends it to packets.
            bys = BitConverter.GetBytes(crc);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(bys);
            }
            return bys;
        }


        /// <summary>
        /// 指定偏移长度的字节数组校验合
        /// </summary>
        /// <param name="data">数据</param>
        /// <param name="startIndex">偏移长度</param>
        /// <returns>校验合</returns>
        public static byte[] CheckSumRange(System.Collections.Generic.List<byte> data, int startIndex, int count)
        {
            // GetRange throws when startIndex and count fall outside the list.
            return CheckSum(data.GetRange(startIndex, count));
        }

        #endregion

    }
}
