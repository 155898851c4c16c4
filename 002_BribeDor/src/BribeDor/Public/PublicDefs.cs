/*
 * Constants and helpers for talking to the pen and its native library. AFA_ACTION_TYPE numbers the
 * actions, and the ActStructure classes turn action arguments into byte arrays in a fixed field
 * order. BribeDorUtil declares the Windows loader imports and the Cdecl delegate types used with
 * the native DLL named in xadll. AFPortMsgType lists the connection messages handed to
 * AF_IPortMsg.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace BribeDor.Public
{
    // Contants 
    public enum MSG_MAIN_TYPE
    {
        /// MAIN_TYPE_BLE -> 1
        MAIN_TYPE_BLE = 1,

        /// MAIN_TYPE_PEN -> 2
        MAIN_TYPE_PEN = 2,
    }

    /// <summary>
    /// Action codes run 1 to 18 with no gaps; the enum is internal, so only code inside this
    /// assembly can name them.
    /// </summary>
    internal enum AFA_ACTION_TYPE
    {

        /// AFA_GetID -> 1
        AFA_GetID = 1,

        /// AFA_SetID -> 2
        AFA_SetID = 2,

        /// AFA_GetVersion -> 3
        AFA_GetVersion = 3,

        /// AFA_GetBattery -> 4
        AFA_GetBattery = 4,

        /// AFA_GetStorageSize -> 5
        AFA_GetStorageSize = 5,

        /// AFA_ClearStorage -> 6
        AFA_ClearStorage = 6,

        /// AFA_GetDotsCount -> 7
        AFA_GetDotsCount = 7,

        /// AFA_GetDots -> 8
        AFA_GetDots = 8,

        /// AFA_SetPaperSize -> 9
        AFA_SetPaperSize = 9,
        /// AFA_GetBLEVersion -> 10
        AFA_GetBLEVersion = 10,
        /// AFA_GetOTASize -> 11
        AFA_GetOTASize = 11,
        /// AFA_StartUpdateFW -> 12
        AFA_StartUpdateFW = 12,
        /// AFA_Do -> 13
        AFA_Do = 13,
        /// AFA_GetCalibPara -> 14
        AFA_GetCalibPara = 14,
        /// AFA_ReadADCValue -> 15
        AFA_ReadADCValue = 15,
        /// AFA_GetStandbyTime -> 16
        AFA_GetStandbyTime = 16,
        /// AFA_SetStandbyTime -> 17
        AFA_SetStandbyTime = 17,
        /// AFA_SetPowndownTime -> 18
        AFA_SetPowndownTime = 18,
    }
}

namespace BribeDor.Public.ActStructure
{
    /// <summary>
    /// mode is a plain int; the nested WorkingMode enum names the values 3, 4 and 5, so a caller
    /// casts one of them to int when setting it.
    /// </summary>
    internal class AFASetWorkingMode
    {
        public int mode;
        public byte[] getBytes()
        {
            return null;
        }

        public enum WorkingMode
        {
            Calib = 3,
            Normal = 4,
            StartCalib = 5,
        }
    }

    public class AFPaperSize
    {
        public uint pageFrom;
        public uint pageTo;
        public ushort width;
        public ushort height;
        public ushort bookNum;
        /// <summary>
        /// Not a constructor parameter: the constructor sets it to 0, so a caller wanting another
        /// value assigns this public field before calling getBytes.
        /// </summary>
        public UInt32 flipmode;

        public AFPaperSize(uint pageFrom, uint pageTo, ushort width, ushort height, ushort bookNum) {
            this.pageFrom = pageFrom;
            this.pageTo = pageTo;
            this.width = width;
            this.height = height;
            this.bookNum = bookNum;
            this.flipmode = 0;
        }

        /// <summary>
        /// Writes the fields in a fixed order, pageFrom (4 bytes), pageTo (4), width (2), height
        /// (2), bookNum (2) and flipmode (4), for 18 bytes in all. BitConverter uses host byte
        /// order, so on a little-endian machine pageFrom = 1 becomes 01 00 00 00 and width = 0x0102
        /// becomes 02 01. Reordering these writes changes the byte layout.
        /// </summary>
        public byte[] getBytes()
        {
            MemoryStream outputStream = new MemoryStream();
            outputStream.Write(BitConverter.GetBytes(this.pageFrom), 0, 4);
            outputStream.Write(BitConverter.GetBytes(this.pageTo), 0, 4);
            outputStream.Write(BitConverter.GetBytes(this.width), 0, 2);
            outputStream.Write(BitConverter.GetBytes(this.height), 0, 2);
            outputStream.Write(BitConverter.GetBytes(this.bookNum), 0, 2);
            outputStream.Write(BitConverter.GetBytes(this.flipmode), 0, 4);
            // ToArray copies the written bytes out before Close releases the stream.
            byte[] bytes = outputStream.ToArray();
            outputStream.Close();
            return bytes;

        }
    };

    /// <summary>
    /// getBytes packs offset then count as two 4-byte host-order integers, an 8-byte payload:
    /// offset = 10, count = 5 gives 0A 00 00 00 05 00 00 00 on a little-endian machine.
    /// </summary>
    internal class AFAGetDots
    {
        public uint offset;
        public uint count;
        public byte[] getBytes()
        {
            MemoryStream outputStream = new MemoryStream();
            outputStream.Write(BitConverter.GetBytes(this.offset), 0, 4);
            outputStream.Write(BitConverter.GetBytes(this.count), 0, 4);
            byte[] bytes = outputStream.ToArray();
            outputStream.Close();
            return bytes;

        }
    };
}

namespace BribeDor.Public
{
    // Function 
    internal class BribeDorUtil
    {
        /// <summary>
        /// Declared const, so the name can appear in attribute arguments such as DllImport as well
        /// as in ordinary calls.
        /// </summary>
        public const string xadll = @"xa.dll";

        [DllImport("kernel32.dll")]
        public static extern uint GetLastError();

        [DllImport("kernel32.dll")]
        public static extern IntPtr LoadLibrary(string dllToLoad);

        /// <summary>
        /// procedureName is an int, so lookups pass an export ordinal in the low word instead of a
        /// name string; the result is IntPtr.Zero when no such export exists.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        public static extern IntPtr GetProcAddress(IntPtr hModule, int procedureName);

        /// <summary>
        /// LoadLibrary counts references per module, so each successful load needs one matching
        /// FreeLibrary before the DLL is unloaded.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern bool FreeLibrary(IntPtr hModule);
        /// <summary>
        /// Every delegate type below is declared Cdecl, where the caller removes the arguments from
        /// the stack; wrapping a native pointer with a mismatched convention corrupts the stack in
        /// a 32-bit process.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate IntPtr _R15(int type);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int _R14(UInt64 deviceId, int type, IntPtr data);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int _R1(Int64 func);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int _R2(IntPtr func);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int _R3(IntPtr deviceId, int len, IntPtr data);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int _R4(UInt64 deviceId, int action, IntPtr extradata, int legnth);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int _DR100(UInt64 deviceId, int x, int y, int page, int type, int pr);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int _R5();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int _R6();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int _R7();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int _R8(UInt64 deviceId);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int _R9(UInt64 deviceId);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int _R10(UInt64 deviceId);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int _R11();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int _R12();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int _R13();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int _R16(UInt64 deviceId, IntPtr extradata, int len);
    }

    // AFPortMsgType
    public enum AFPortMsgType
    {
        /// <summary>
        /// These values 0–3 are the msgType that AF_IPortMsg.OnReceivedPortMessage receives
        /// alongside its JSON string.
        /// </summary>
        PEN_CONNECTION_SUCCESS = 0,
        PEN_CONNECTION_FAILURE = 1,
        PEN_DISCONNECTED = 2,
        FIND_DEVICE = 3
    }
}
