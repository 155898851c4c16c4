/*
 * Defines the numeric codes that pen events carry and the byte-packed layouts used to read several
 * of their payloads. AFE_EVENT_TYPE is the full code list and is the type
 * AF_IPenEvent.OnReceivedMessage receives. AFEEVENT_TYPE repeats a subset of the same names with
 * identical numbers, so casting between the two by value keeps the meaning. Every payload struct
 * uses sequential layout with Pack = 1, so its fields sit back to back with no padding. The
 * structs that hold raw pointers can only be used in unsafe code.
 */
using System.Runtime.InteropServices;

namespace BribeDor.Public
{
    /// <summary>
    /// Each member has the same name and value as its counterpart in AFE_EVENT_TYPE; 108, 122, 123
    /// and every code from 132 up are absent, so casting one of those numbers here yields an
    /// unnamed value.
    /// </summary>
    public enum AFEEVENT_TYPE
    {
        AFE_Dot = 101,
        AFE_GetVersion = 102,
        AFE_GetBattery = 103,
        AFE_GetStorageSize = 104,
        AFE_ClearStorage = 105,
        AFE_GetDotsCount = 106,
        AFE_GetDots = 107,
        AFE_NotifyTimeout = 109,
        AFE_PenConnected = 120,
        AFE_PenDisConnected = 121,
        AFE_GetBLEVersion = 124,
        AFE_CalibResult = 125,
        AFE_GetWorkingMode = 126,
        AFE_DEvtBefDot = 127,
        AFE_SetWorkingModeResult = 128,
        AFE_ReadOTASize = 129,
        AFE_UpdatingOTA = 130,
        AFE_UpdateFW = 131
    }

    /// <summary>
    /// Assigned codes are 101–109, 120–138, 199 and 200; a received number in a gap such as 110–119
    /// has no member, and ToString returns just the digits.
    /// </summary>
    public enum AFE_EVENT_TYPE
    {
        /// AFE_Dot -> 101
        AFE_Dot = 101,

        /// AFE_GetVersion -> 102
        AFE_GetVersion = 102,

        /// AFE_GetBattery -> 103
        AFE_GetBattery = 103,

        /// AFE_GetStorageSize -> 104
        AFE_GetStorageSize = 104,

        /// AFE_ClearStorage -> 105
        AFE_ClearStorage = 105,

        /// AFE_GetDotsCount -> 106
        AFE_GetDotsCount = 106,

        /// AFE_GetDots -> 107
        AFE_GetDots = 107,

        /// AFE_GetDeviceName -> 108
        AFE_GetDeviceName = 108,

        /// AFE_NotifyTimeout -> 109
        AFE_NotifyTimeout = 109,

        /// AFE_PenConnected -> 120
        AFE_PenConnected = 120,

        /// AFE_PenDisConnected -> 121
        AFE_PenDisConnected = 121,

        /// AFE_AU1 -> 122
        AFE_AU1 = 122,

        /// AFE_AU2 -> 123
        AFE_AU2 = 123,

        /// AFE_GetBLEVersion -> 124
        AFE_GetBLEVersion = 124,

        /// AFE_CalibResult -> 125
        AFE_CalibResult = 125,

        /// AFE_GetWorkingMode -> 126
        AFE_GetWorkingMode = 126,

        /// AFE_DEvtBefDot -> 127
        AFE_DEvtBefDot = 127,

        /// AFE_SetWorkingModeResult -> 128
        AFE_SetWorkingModeResult = 128,

        /// AFE_ReadOTASize -> 129
        AFE_ReadOTASize = 129,

        /// AFE_UpdatingOTA -> 130
        AFE_UpdatingOTA = 130,

        /// AFE_UpdateFW -> 131
        AFE_UpdateFW = 131,

        /// AFE_UpdateFWProgress -> 132
        AFE_UpdateFWProgress = 132,

        /// AFE_GetCalibPara -> 133
        AFE_GetCalibPara = 133,

        /// AFE_ReadADCValue -> 134
        AFE_ReadADCValue = 134,

        /// AFE_DEvtBefDotPkt -> 135
        AFE_DEvtBefDotPkt = 135,

        /// AFE_ABCDNotify -> 136
        AFE_ABCDNotify = 136,

        /// AFE_GetStandbyTime -> 137
        AFE_GetStandbyTime = 137,

        /// AFE_SetStandbyTime -> 138
        AFE_SetStandbyTime = 138,

        /// AFE_APInit -> 199
        AFE_APInit = 199,

        /// AFE_RAWPKT_CSONLY -> 200
        AFE_RAWPKT_CSONLY = 200,
    }
}

namespace BribeDor.Public.EvtStruct
{
    /// <summary>
    /// With Pack = 1 the pointer starts at offset 2, right after count, so the struct takes 2 bytes
    /// plus the pointer size: 6 in a 32-bit process and 10 in a 64-bit one.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct AFEGetVersion_
    {
        /// USHORT->unsigned short
        public ushort count;

        /// char*
        public unsafe byte* version;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct AFEGetBattery_
    {
        /// unsigned char
        public byte val;

        /// unsigned char
        public byte status;
    }

    /// <summary>
    /// size is declared as a signed int although its comment says unsigned, so a value of 2^31 or
    /// more reads back as negative.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct AFEGetStorageSize_
    {
        /// unsigned int
        public int size;
    }

    /// <summary>
    /// Pack = 1 makes this 5 bytes, with type at offset 4; default packing would pad it to 8.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct AFEGetDotsCount_
    {
        /// unsigned int
        public uint count;
        public byte type;
    }

    /// <summary>
    /// The four ints fill offsets 0–15 and list follows at 16, so the struct is 20 bytes in a
    /// 32-bit process and 24 in a 64-bit one.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct AFEGetDots_
    {
        /// int
        public int readcnt;

        /// int
        public int readedcnt;

        /// int
        public int totalCnt;

        /// int
        public int dotCnt;

        /// AFEDot_*
        public unsafe AFEDot_* list;
    }

    /// <summary>
    /// Same shape as AFEGetVersion_: a ushort length at offset 0, then a pointer at offset 2.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct AFEGetDeviceName_
    {
        /// unsigned short
        public ushort Len;

        /// char*
        public unsafe byte* DeviceName;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct AFEGetWorkingMode_
    {
        /// unsigned char
        public byte res;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct AFE_SetWorkingModeResult_
    {
        /// unsigned char
        public byte result;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct AFE_ReadOTASize_
    {
        /// unsigned int
        public int size;
    }

    /// <summary>
    /// page is a 16-bit short despite its char comment, so the layout is 4 bytes: page at 0,
    /// success at 2, errcode at 3.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct AFEUpdatingOTA_
    {
        /// char
        public short page;

        /// char
        public byte success;

        /// char
        public byte errcode;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct AFEUpdateFW_
    {

        /// unsigned char
        public byte res;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct AFEGetID_
    {

        /// unsigned short
        public ushort count;

        /// char*
        public unsafe byte* ID;
    }

    /// <summary>
    /// A single unsigned byte, so progress can only range from 0 to 255.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct AFEUpdateFWProgress_
    {

        /// unsigned char
        public byte progress;
    }
}
