/*
 * One ten-byte frame record: shape block address and length, action record address.
 */
namespace SymeTo.APW
{
    public class APWFrameInfo
    {
        public uint addrImageInfo;
        public ushort lenImage;
        public uint addrActionInfo;
    }
}
