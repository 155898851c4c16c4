/*
 * Holds one page's table entry and, once APWUtil.LoadAPW has filled them, the page's frames,
 * shapes, images and actions. isInAnyShape tells whether a rectangle overlaps any rectangle shape
 * on the page after scaling the shapes to paper pixels at PAPER_DPI, the same scaling that
 * APWFile.getShapeRect uses.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace SymeTo.APW
{
    public class APWPageInfo
    {
        /// <summary>
        /// The paper resolution that shape coordinates are scaled to; because it is a mutable
        /// static, changing it changes the scaling for every page.
        /// </summary>
        public static int PAPER_DPI = 600;

        public enum APWShapeType
        {
            PenActionTypeNone = 0x00,
            APWShapeTypeRect = 0x01,
            APWShapeTypeMulti = 0x02,
            APWShapeTypeOval = 0x03
        }

        public enum APWActionTextProperty
        {
            APWActionTextPropertyNone = 0x00,
            APWActionTextPropertyNumber = 0x01,
            APWActionTextPropertyEnglish = 0x02,
            APWActionTextPropertyBlank = 0x03,
            APWActionTextPropertyPath = 0x04,
            APWActionTextPropertyMultitype = 0x05,
            APWActionTextPropertyReserved1 = 0x06
        }

        public uint pageOffset;
        public uint frameCnt;
        public uint addrFrameInfo;
        public uint addrImgAction;

        public List<APWFrameInfo> infoFrames;
        public List<APWShape> shapes;
        public List<APWImage> images;
        public List<APWAction> actions;

        /// <summary>
        /// Needs at least one image, since First() throws on an empty list. Only rectangle shapes
        /// are tested, and the first overlap returns true. With imgWPx 1200 at 150 DPI, ratio is
        /// 0.25, so a corner at (100, 40) becomes (400, 160). The second corner must not lie left
        /// of or above the first, because System.Windows.Rect rejects a negative width or height.
        /// </summary>
        public bool isInAnyShape(Rect BLERect)
        {

            APWImage mAPWImage = this.images.First();
            int width = (int)(mAPWImage.imgWPx / (float)mAPWImage.imgDPI * PAPER_DPI);

            float ratio = mAPWImage.imgWPx / (float)width;


            for (int i = 0; i < this.shapes.Count; i++)
            {
                APWShape mAPWShape = this.shapes[i];
                
                if (mAPWShape.shapeType == (ushort)APWShapeType.APWShapeTypeRect)
                {
                    Point point1 = mAPWShape.points[0];
                    Point point2 = mAPWShape.points[1];

                    Point originPoint = new Point(point1.x/ ratio, point1.y / ratio);
                    Point endPoint = new Point(point2.x / ratio, point2.y / ratio);

                    var rect = new Rect(originPoint.x, originPoint.y ,endPoint.x - originPoint.x, endPoint.y - originPoint.y);

                    var match = rect.IntersectsWith(BLERect);

                    if (match)
                        return match;
                }
            }
            return false;
        }
    }
}
