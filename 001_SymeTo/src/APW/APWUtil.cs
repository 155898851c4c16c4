/*
 * Reads APW files into pages made of frames, shapes, images and actions. LoadAPW moves between
 * tables by the absolute file offsets each table stores: the header points to the page table, each
 * page entry points to a frame table and an image table, and each frame points to a shape block
 * and an action record. Every multi-byte number is big-endian and goes through ToUInt16 or
 * ToUInt32, while action texts are decoded as UTF-16 little-endian. Lengths that size the page
 * table, frame tables, image data or texts pass through ReadBlock, so a length running past the
 * end of the file stops loading with InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Drawing;

namespace SymeTo.APW
{
    public class APWUtil
    {
        /// <summary>
        /// Gives the same tif_ sizes as APWFile.getPaperSize, but for any page; it throws if images
        /// is null or empty.
        /// </summary>
        public static Size paperSize(APWPageInfo mAPWPageInfo)
        {
            APWImage mAPWImage = mAPWPageInfo.images.First();
            return new Size((int)mAPWImage.tif_Xpix, (int)mAPWImage.tif_Ypix);
        }

        /// <summary>
        /// Reads the two bytes at offset as a big-endian number whatever the host's byte order. On
        /// a little-endian host the bytes are copied, reversed and converted, so 0x01 0x02 gives
        /// 0x0102, which is 258. If fewer than two bytes remain at offset, BitConverter throws.
        /// </summary>
        public static UInt16 ToUInt16(byte[] data, int offset)
        {
            if (BitConverter.IsLittleEndian)
            {
                return BitConverter.ToUInt16(data.Skip(offset).Take(2).Reverse().ToArray(), 0);
            }
            else
            {
                return BitConverter.ToUInt16(data, offset);
            }
        }

        /// <summary>
        /// Works the same way as ToUInt16 but over four bytes, so 00 00 01 00 gives 256.
        /// </summary>
        public static UInt32 ToUInt32(byte[] data, int offset)
        {
            if (BitConverter.IsLittleEndian)
            {
                return BitConverter.ToUInt32(data.Skip(offset).Take(4).Reverse().ToArray(), 0);
            }
            else
            {
                return BitConverter.ToUInt32(data, offset);
            }
        }

        /// <summary>
        /// Uses the same pattern over eight bytes, read as a signed value.
        /// </summary>
        public static Int64 ToInt64(byte[] data, int offset)
        {
            if (BitConverter.IsLittleEndian)
            {
                return BitConverter.ToInt64(data.Skip(offset).Take(8).Reverse().ToArray(), 0);
            }
            else
            {
                return BitConverter.ToInt64(data, offset);
            }
        }

        /// <summary>
        /// Reads count bytes from the current position only if that many remain. A negative count,
        /// or one that runs past the end, throws InvalidDataException, whereas ReadBytes alone
        /// would just return a shorter array. Math.Max keeps the remaining length at 0 after a seek
        /// past the end. Callers widen counts to long before multiplying, so a large count cannot
        /// wrap around before this check.
        /// </summary>
        private static byte[] ReadBlock(BinaryReader br, long count)
        {
            Stream s = br.BaseStream;
            if (count < 0 || count > Math.Max(0, s.Length - s.Position))
            {
                throw new InvalidDataException("APW block exceeds file length");
            }
            return br.ReadBytes((int)count);
        }

        /// <summary>
        /// Returns one FPage per page-table entry, numbered from 1. The file is opened read-only
        /// and closed when the method ends, including on an error. Nothing is caught here, so any
        /// exception from a short or malformed file reaches the caller.
        /// </summary>
        public static List<FPage> LoadAPW(string path)
        {
            List<FPage> APWPageList = new List<FPage>();

            using FileStream fs = File.OpenRead(path);
            BinaryReader br = new BinaryReader(fs);
            Stream stream = br.BaseStream;

            byte[] bufferRaw;

            // The header is the first 0x200 bytes: the page count is the four bytes at offset 100
            // and the page table's address is the four bytes at 104. On a file shorter than 108
            // bytes, ReadBytes returns too few bytes and ToUInt32 then throws.
            bufferRaw = br.ReadBytes(0x200);

            // A count of 2^31 or more turns negative through the int cast, and ReadBlock then
            // rejects it.
            int pageCount = (int)ToUInt32(bufferRaw, 100);
            uint pageInfoBaseAddr = ToUInt32(bufferRaw, 104);

            // fetch addr page info
            stream.Seek(pageInfoBaseAddr, SeekOrigin.Begin);
            // Each page entry is 16 bytes: page offset, frame count, frame table address and image
            // table address, four bytes each.
            bufferRaw = ReadBlock(br, (long)pageCount * 16);

            List<APWPageInfo> mInfoPages = new List<APWPageInfo>();

            // transform binary info to struct
            int infoPageLength = 16;
            // The whole table is decoded in this first pass because bufferRaw is reused for every
            // later read.
            for (int i = 0; i < pageCount; i++)
            {
                FPage mAPWPage = new FPage();
                mAPWPage.pagenum = (uint) i + 1;
                APWPageList.Add(mAPWPage);
                
                APWPageInfo mInfoPage = new APWPageInfo();
                mInfoPage.pageOffset = ToUInt32(bufferRaw, infoPageLength * i);
                mInfoPage.frameCnt = ToUInt32(bufferRaw, infoPageLength * i + 4);
                mInfoPage.addrFrameInfo = ToUInt32(bufferRaw, infoPageLength * i + 8);
                mInfoPage.addrImgAction = ToUInt32(bufferRaw, infoPageLength * i + 12);

                mInfoPages.Add(mInfoPage);
            }

            //  transform page info to targetPageInfo
            for (int i = 0; i < mInfoPages.Count; i ++)
            {
                // In the second pass each page follows its own table addresses; the FPage and the
                // page info at index i both come from entry i.
                FPage mAPWPage = APWPageList[i];

                List<APWFrameInfo> infoFrames = new List<APWFrameInfo>();
                APWPageInfo mInfoPage = mInfoPages[i];
                mAPWPage.mAPWPageInfo = mInfoPage;


                //  set page info
                {
                    // fetch addr frame
                    stream.Seek(mInfoPage.addrFrameInfo, SeekOrigin.Begin);

                    int frameInfoLength = 10;
                    // Each frame record is 10 bytes: a 4-byte shape block address, a 2-byte shape
                    // block length and a 4-byte action record address, so three frames take 30
                    // bytes.
                    bufferRaw = ReadBlock(br, (long)mInfoPage.frameCnt * frameInfoLength);

                    // transfrom binary info to struct
                    byte[] frameInfo = bufferRaw;
                    for (int j = 0; j < mInfoPage.frameCnt; j++)
                    {

                        APWFrameInfo mFrameInfo = new APWFrameInfo();
                        mFrameInfo.addrImageInfo = APWUtil.ToUInt32(frameInfo, frameInfoLength * j);
                        mFrameInfo.lenImage = APWUtil.ToUInt16(frameInfo, frameInfoLength * j + 4);
                        mFrameInfo.addrActionInfo = APWUtil.ToUInt32(frameInfo, frameInfoLength * j + 6);

                        infoFrames.Add(mFrameInfo);
                    }

                    // trasform frame info to targe page shape info
                    mInfoPage.infoFrames = infoFrames;


                    // parse shape info
                    List<APWShape> mShapes = new List<APWShape>();
                    // Shapes from all frames go into one list, in frame order and then block
                    // order, so a block holding two shapes adds two entries and an empty block
                    // adds none.
                    for (int j = 0; j < mInfoPage.infoFrames.Count; j++)
                    {
                        APWFrameInfo mFrameInfo = mInfoPage.infoFrames[j];
                        // fetch addr frameImg
                        stream.Seek(mFrameInfo.addrImageInfo, SeekOrigin.Begin);
                        // This block is read with ReadBytes rather than ReadBlock, so a block
                        // running past the end of the file is cut short instead of rejected.
                        bufferRaw = br.ReadBytes(mFrameInfo.lenImage);

                        // transfrom binary info to struct
                        uint frameImgPos = 0;
                        // Each shape is a 2-byte type, a 2-byte point count and then four bytes
                        // per point; if fewer than four bytes are left at the start of a shape,
                        // ToUInt16 throws.
                        while (frameImgPos < bufferRaw.Length)
                        {
                            APWShape mShape = new APWShape();
                            ushort shape = APWUtil.ToUInt16(bufferRaw, (int)frameImgPos);
                            frameImgPos += 2;
                            ushort size = APWUtil.ToUInt16(bufferRaw, (int)frameImgPos);
                            frameImgPos += 2;
                            // size points of 4 bytes follow, whatever the shape
                            uint nextShapePos = frameImgPos + (uint)size * 4;

                            // 2 p矩形
                            if (shape == (ushort)APWPageInfo.APWShapeType.APWShapeTypeRect)    //  action by shape
                            {
                                // Only a rectangle with exactly two points gets a points list;
                                // every other shape keeps points null, and APWFile.Create checks
                                // for that null.
                                if (size == 2)   //  step: 2 point
                                {
                                    ushort x0 = 0;
                                    ushort y0 = 0;

                                    ushort x1 = 0;
                                    ushort y1 = 0;

                                    for (int z = 0; z < size; z++)
                                    {

                                        ushort x = APWUtil.ToUInt16(bufferRaw, (int)frameImgPos);
                                        frameImgPos += 2;
                                        ushort y = APWUtil.ToUInt16(bufferRaw, (int)frameImgPos);
                                        frameImgPos += 2;

                                        if (z == 0)
                                        {
                                            x0 = x;
                                            y0 = y;

                                        }
                                        else if (z == 1)
                                        {
                                            x1 = x;
                                            y1 = y;
                                        }
                                    }


                                    mShape.points = new List<Point>();
                                    mShape.points.Add(new Point(x0, y0));
                                    mShape.points.Add(new Point(x1, y1));
                                }
                            }

                            // The raw type code is stored even when it matches no APWShapeType
                            // member.
                            mShape.shapeType = shape;
                            mShapes.Add(mShape);
                            // Jumping to the position computed from the point count also skips the
                            // points of any shape that was not read, so a two-point rectangle
                            // takes 12 bytes and a five-point shape takes 24.
                            frameImgPos = nextShapePos;
                        }
                    }

                    // trasform frame info to targe page shape info
                    mInfoPage.shapes = mShapes;
                }


                //  set image action info
                {
                    // parse image info
                    List<APWImage> mImages = new List<APWImage>();

                    // fetch addr shape info
                    stream.Seek(mInfoPage.addrImgAction, SeekOrigin.Begin);

                    // parse version & imgCount
                    byte[] imgAction = br.ReadBytes(4);

                    // The image table starts with a 2-byte version and a 2-byte image count. Only
                    // version 0x0f is parsed; for any other version, images stays unset for this
                    // page.
                    ushort version = APWUtil.ToUInt16(imgAction, 0);
                    if (version == 0x0f)
                    {
                        ushort imgCount = APWUtil.ToUInt16(imgAction, 2);

                        // parse Image action
                        //  set image list
                        int imgActionLength = 16;
                        int tif_size = 8;

                        int headerSize = 0x06;
                        // After the count come a 6-byte header, one 16-byte record per image and
                        // then one 8-byte pair of tif_ sizes per image, so two images take 6 + 32
                        // + 16 = 54 bytes.
                        imgAction = br.ReadBytes(headerSize + imgActionLength * imgCount + imgCount * tif_size);

                        // parse header info
                        ushort def1 = APWUtil.ToUInt16(imgAction, 0);
                        ushort def2 = APWUtil.ToUInt16(imgAction, 2);
                        ushort reserve1 = APWUtil.ToUInt16(imgAction, 4);

                        // image info
                        imgAction = imgAction.Skip(headerSize).ToArray();
                        // Each 16-byte record holds width, height and DPI (2 bytes each), then
                        // data address and data length (4 bytes each), then a 2-byte format code.
                        for (int j = 0; j < imgCount; j++)
                        {
                            APWImage mAPWImage = new APWImage();
                            mAPWImage.imgWPx = APWUtil.ToUInt16(imgAction, j * imgActionLength);
                            mAPWImage.imgHPx = APWUtil.ToUInt16(imgAction, j * imgActionLength + 2);
                            mAPWImage.imgDPI = APWUtil.ToUInt16(imgAction, j * imgActionLength + 4);
                            mAPWImage.addrImgData = APWUtil.ToUInt32(imgAction, j * imgActionLength + 6);
                            mAPWImage.lenImgSize = APWUtil.ToUInt32(imgAction, j * imgActionLength + 10);
                            mAPWImage.imgFormat = APWUtil.ToUInt16(imgAction, j * imgActionLength + 14);
                            mImages.Add(mAPWImage);
                        }

                        // tif_ pix image
                        imgAction = imgAction.Skip(imgCount * imgActionLength).ToArray();
                        // The tif_ pairs follow all the image records, so those records are
                        // skipped first; pair j belongs to image j.
                        for (int j = 0; j < imgCount; j++)
                        {
                            APWImage mImg = mImages[j];
                            mImg.tif_Xpix = APWUtil.ToUInt32(imgAction, j * tif_size);
                            mImg.tif_Ypix = APWUtil.ToUInt32(imgAction, j * tif_size + 4);
                        }

                        //  fetch image form addr read
                        for (int j = 0; j < mImages.Count; j++)
                        {
                            APWImage mAPWImage = mImages[j];

                            stream.Seek(mAPWImage.addrImgData, SeekOrigin.Begin);

                            // Image bytes go through ReadBlock, so a stored length past the end of
                            // the file fails the whole load.
                            mAPWImage.imgData = ReadBlock(br, mAPWImage.lenImgSize);
                        }


                        mInfoPage.images = mImages;
                    }


                    // parse infoFrames string
                    List<APWAction> actions = new List<APWAction>();

                    // Exactly one action is added per frame, read at that frame's action address,
                    // so actions and infoFrames have the same count and order.
                    for (int j = 0; j < mInfoPage.infoFrames.Count; j++)
                    {
                        APWFrameInfo mFrameInfo = mInfoPage.infoFrames[j];
                        APWAction mAPWAction = new APWAction();
                        mAPWAction.actionTextContent = "";

                        // fetch addr shape info
                        stream.Seek(mFrameInfo.addrActionInfo, SeekOrigin.Begin);

                        // fetch shape_info_type
                        byte[] actionBy = br.ReadBytes(2);
                        // What follows the 2-byte type depends on the type; AnswerEnd and any
                        // unlisted type read nothing more and keep an empty text.
                        mAPWAction.actionType = APWUtil.ToUInt16(actionBy, 0);

                        if (mAPWAction.actionType == (ushort)APWFile.APWActionType.APWActionTypeTextOld)
                        {
                            // TextOld carries 14 bytes: audio count, play type, play times, score
                            // and text property (2 bytes each), then a 4-byte text length in
                            // bytes.
                            byte[] actionTextAll = br.ReadBytes(14);

                            mAPWAction.actionTextAudioCnt = APWUtil.ToUInt16(actionTextAll, 0);
                            mAPWAction.actionTextPlayType = APWUtil.ToUInt16(actionTextAll, 2);
                            mAPWAction.actionTextPlayTimes = APWUtil.ToUInt16(actionTextAll, 4);
                            mAPWAction.actionScore = APWUtil.ToUInt16(actionTextAll, 6);
                            mAPWAction.actionTextProperty = (APWPageInfo.APWActionTextProperty)APWUtil.ToUInt16(actionTextAll, 8);
                            mAPWAction.actionTextLen = APWUtil.ToUInt32(actionTextAll, 10);

                            byte[] actionText = ReadBlock(br, mAPWAction.actionTextLen);
                            // Text bytes are decoded as UTF-16 little-endian, unlike the
                            // big-endian numbers around them. The first character is then dropped
                            // unless the text has one character or none, so a decoded XABC is
                            // stored as ABC.
                            string actionStr = Encoding.Unicode.GetString(actionText);
                            if (actionStr.Length > 1)
                            {
                                actionStr = actionStr.Remove(0, 1);
                            }

                            mAPWAction.actionTextContent = actionStr;
                        }
                        else if (mAPWAction.actionType == (ushort)APWFile.APWActionType.APWActionTypeExamId
                            || mAPWAction.actionType == (ushort)APWFile.APWActionType.APWActionTypeExamName)
                        {
                            // ExamId and ExamName carry only a 4-byte text length before their
                            // text, and ExamId is also marked as a number.
                            byte[] actionTextAll = br.ReadBytes(4);
                            mAPWAction.actionTextLen = APWUtil.ToUInt32(actionTextAll, 0);

                            byte[] actionText = ReadBlock(br, mAPWAction.actionTextLen);
                            string actionStr = Encoding.Unicode.GetString(actionText);
                            if (actionStr.Length > 1)
                            {
                                actionStr = actionStr.Remove(0, 1);
                            }

                            if (mAPWAction.actionType == (ushort)APWFile.APWActionType.APWActionTypeExamId)
                            {
                                mAPWAction.actionTextProperty = APWPageInfo.APWActionTextProperty.APWActionTextPropertyNumber;
                            }
                            
                            mAPWAction.actionTextContent = actionStr;
                        }
                        else if(mAPWAction.actionType == (ushort)APWFile.APWActionType.APWActionTypeScoreWeight)
                        {
                            // ScoreWeight carries a 2-byte group number and a 2-byte score and no
                            // text; APWFile.scoreForResult uses these as the worth of each correct
                            // Text action in that group.
                            byte[] actionTextAll = br.ReadBytes(4);
                            mAPWAction.actionTextProperty = APWPageInfo.APWActionTextProperty.APWActionTextPropertyNumber;

                            mAPWAction.actionGroupNum = APWUtil.ToUInt16(actionTextAll, 0);
                            mAPWAction.actionScore = APWUtil.ToUInt16(actionTextAll, 2);
                        }
                        else if (mAPWAction.actionType == (ushort)APWFile.APWActionType.APWActionTypeText)
                        {
                            // Text uses the same 14-byte layout as TextOld, except that its first
                            // three fields are group number, question number and question type.
                            byte[] actionTextAll = br.ReadBytes(14);

                            mAPWAction.actionGroupNum = APWUtil.ToUInt16(actionTextAll, 0);
                            mAPWAction.actionQuesNum = APWUtil.ToUInt16(actionTextAll, 2);
                            mAPWAction.actionQuesType = APWUtil.ToUInt16(actionTextAll, 4);
                            mAPWAction.actionScore = APWUtil.ToUInt16(actionTextAll, 6);
                            mAPWAction.actionTextProperty = (APWPageInfo.APWActionTextProperty)APWUtil.ToUInt16(actionTextAll, 8);
                            mAPWAction.actionTextLen = APWUtil.ToUInt32(actionTextAll, 10);

                            byte[] actionText = ReadBlock(br, mAPWAction.actionTextLen);
                            string actionStr = Encoding.Unicode.GetString(actionText);
                            if (actionStr.Length > 1)
                            {
                                actionStr = actionStr.Remove(0, 1);
                            }

                            mAPWAction.actionTextContent = actionStr;
                        }

                        actions.Add(mAPWAction);
                    }

                    // set action page
                    mInfoPage.actions = actions;
                }
            }
            stream.Close();

            return APWPageList;
        }
    }
}
