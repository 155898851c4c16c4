using System.Runtime.InteropServices;

namespace BribeDor.Public.EvtStruct
{
    /// <summary>
    /// With Pack = 1 this struct is 21 bytes: 2+2+4+2+2+2+4+1+2. The field order must not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct AFEDot_
    {

        /// unsigned short
        public ushort X;

        /// unsigned short
        public ushort Y;

        /// unsigned int
        public uint page;

        /// unsigned short
        public ushort book_no;

        /// unsigned short
        public ushort book_width;

        /// unsigned short
        public ushort book_height;

        /// unsigned int
        public uint reserved1;

        /// unsigned char
        public byte type;

        /// unsigned short
        public ushort pr;
    }
}
