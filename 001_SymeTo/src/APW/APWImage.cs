/*
 * One page image: pixel size and DPI, data address, length and format, tif_ sizes, and the loaded
 * bytes.
 */
namespace SymeTo.APW
{
    public class APWImage
    {
        public ushort imgWPx;
        public ushort imgHPx;
        public ushort imgDPI;
        public uint addrImgData;
        public uint lenImgSize;
        public ushort imgFormat;
        public uint tif_Xpix;
        public uint tif_Ypix;
        public byte[] imgData;
    }
}
