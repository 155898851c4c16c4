/*
 * Loads an APW file through APWUtil.LoadAPW and works on one page of it, the page at the static
 * targetPageIndex, which is 0 and is never changed here. Create decodes that page's first image as
 * a thumbnail and turns each action's two-corner box into a rectangle relative to the image size.
 * isAnsEndMark compares a pen stroke with the answer-end boxes after scaling them to paper pixels.
 * scoreForResult writes each recognised answer's expected text, pass flag and score into the
 * results. getUploadExtFormat reads those same fields to group per-question details by action
 * group number, so scoring should run before the upload list is built.
 */
using SymeTo.NetworkModel;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace SymeTo.APW
{
    public class APWFile
    {
        /// <summary>
        /// Action type codes as stored in the file's action records; a code not listed here still
        /// casts to this enum without error.
        /// </summary>
        public enum APWActionType
        {
            APWActionTypeTextOld = 0x01,
            APWActionTypeText = 0x11,
            APWActionTypeScoreWeight = 0x12,
            APWActionTypeExamId = 0x13,
            APWActionTypeExamName = 0x14,
            APWActionTypeAnswerEnd = 0x15
        }

        /// <summary>
        /// One action's box on the target page, built by Create, with its coordinates divided by
        /// the first image's pixel width and height.
        /// </summary>
        public struct APWDrawRect
        {
            public APWActionType ActionType;
            public RectangleF rectF;
        };

        public string name;
        public string fullPath;
        public Image thumbnail;
        public List<FPage> APWPageList;
        public int pageNum;

        /// <summary>
        /// Index of the page that every per-page method here works on; getPaperSize and getImgData
        /// read page 0 directly instead.
        /// </summary>
        private static int targetPageIndex = 0;

        /// <summary>
        /// Filled only by Create, and only when the file has at least one page; otherwise it stays
        /// null.
        /// </summary>
        public List<APWDrawRect> listDrawRects;

        /// <summary>
        /// Needs the target page to carry at least one image, because images[0] supplies both the
        /// thumbnail bytes and the width and height that scale each box. With no pages, thumbnail
        /// and listDrawRects stay null and pageNum stays 0.
        /// </summary>
        public static APWFile Create(string fullPath)
        {
            APWFile file = new APWFile();
            file.APWPageList = APWUtil.LoadAPW(fullPath);
            file.fullPath = fullPath;
            if (file.APWPageList.Count > 0)
            {
                // The stream is not disposed: an Image made by Image.FromStream needs its stream
                // kept open for as long as the image is used.
                MemoryStream stream = new MemoryStream(file.APWPageList[targetPageIndex].mAPWPageInfo.images[0].imgData);
                file.thumbnail = Image.FromStream(stream);
                file.pageNum = (int)file.APWPageList[targetPageIndex].pagenum;

                file.listDrawRects = new List<APWDrawRect>();
                APWImage mAPWImage = file.APWPageList[targetPageIndex].mAPWPageInfo.images[0];
                // Action i is paired with shape i by index, so the two lists must line up; LoadAPW
                // adds one action per frame but as many shapes as each frame's shape block holds.
                for (int i = 0; i < file.APWPageList[targetPageIndex].mAPWPageInfo.actions.Count; i++)
                {
                    APWAction mAPWAction = file.APWPageList[targetPageIndex].mAPWPageInfo.actions[i];
                    APWShape mAPWShape = file.APWPageList[targetPageIndex].mAPWPageInfo.shapes[i];
                    if (mAPWShape.points == null) continue;   // a shape that is not a two-corner box
                    Point point1 = mAPWShape.points[0];
                    Point point2 = mAPWShape.points[1];

                    APWDrawRect actionRect;
                    actionRect.ActionType = (APWActionType)mAPWAction.actionType;
                    // With corners (100, 50) and (300, 150) on a 1000 by 500 image, floating-point
                    // division gives X 0.1, Y 0.1, width 0.2 and height 0.2.
                    actionRect.rectF = new RectangleF(
                        point1.x / mAPWImage.imgWPx,
                        point1.y / mAPWImage.imgHPx,
                        (point2.x - point1.x) / mAPWImage.imgWPx,
                        (point2.y - point1.y) / mAPWImage.imgHPx);
                    file.listDrawRects.Add(actionRect);
                }
            }

            return file;
        }

        /// <summary>
        /// Scales a rectangle shape from image pixels to paper pixels at APWPageInfo.PAPER_DPI.
        /// width is the image width in paper pixels and ratio is image pixels per paper pixel, so
        /// dividing by ratio scales up: a 1200-pixel image at 150 DPI gives width 4800 and ratio
        /// 0.25, and a corner at x 100 lands at 400. A shape that is not a two-point rectangle
        /// gives an empty rectangle.
        /// </summary>
        private RectangleF getShapeRect(APWShape mAPWShape)
        {
            APWImage mAPWImage = this.APWPageList[targetPageIndex].mAPWPageInfo.images[0];
            int width = (int)((float)mAPWImage.imgWPx / mAPWImage.imgDPI * APWPageInfo.PAPER_DPI);

            // [ratio converting value from image scale to paper scale]
            float ratio = mAPWImage.imgWPx / (float)width;

            if (mAPWShape.shapeType == (ushort) APWPageInfo.APWShapeType.APWShapeTypeRect && mAPWShape.points.Count == 2)
            {
                Point point1 = mAPWShape.points[0];
                Point point2 = mAPWShape.points[1];

                return new RectangleF(point1.x / ratio, point1.y / ratio, (point2.x - point1.x) / ratio, (point2.y - point1.y) / ratio);
            }
            else
            {
                return new RectangleF();
            }
        }

        /// <summary>
        /// Uses the tif_ sizes of page 0's first image, not those of the target page.
        /// </summary>
        public Size getPaperSize()
        {
            return new Size((int)this.APWPageList[0].mAPWPageInfo.images[0].tif_Xpix, (int)this.APWPageList[0].mAPWPageInfo.images[0].tif_Ypix);
        }
        public byte[] getImgData()
        {
            return this.APWPageList[0].mAPWPageInfo.images[0].imgData;
        }

        /// <summary>
        /// Returns true as soon as the box spanned by the stroke's start and end points overlaps
        /// the paper-scaled shape of any answer-end action, with each shape looked up by its
        /// action's index. The stroke's coordinates are compared as they are, so they must already
        /// be in the same paper-pixel units.
        /// </summary>
        public bool isAnsEndMark(Stroke stroke)
        {
            for (int i = 0; i < APWPageList[targetPageIndex].mAPWPageInfo.actions.Count; i++)
            {
                if (APWPageList[targetPageIndex].mAPWPageInfo.actions[i].actionType == (ushort)APWFile.APWActionType.APWActionTypeAnswerEnd)
                {
                    RectangleF swipeRectf = new RectangleF(stroke.xStart, stroke.yStart, stroke.xEnd - stroke.xStart, stroke.yEnd - stroke.yStart);

                    if (this.getShapeRect(APWPageList[targetPageIndex].mAPWPageInfo.shapes[i]).IntersectsWith(swipeRectf))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Inserts _edited before the extension, so exam.apw becomes exam_edited.apw in the same
        /// folder. A path that already contains _edited anywhere, folder names included, is
        /// returned unchanged.
        /// </summary>
        public string PathAnswerFile()
        {
            if (!fullPath.Contains("_edited"))
            {
                return Path.Combine(Path.GetDirectoryName(fullPath), Path.GetFileNameWithoutExtension(fullPath) + "_edited" + Path.GetExtension(fullPath));
            }
            else
            {
                return fullPath;
            }
        }

        /// <summary>
        /// Result i belongs to action i, so recogResult must not be longer than the target page's
        /// action list. Every action that is reached gets a group entry named by its group number,
        /// even when its result is not a question, so a group can end up with no details. ans and
        /// score are read as they stand, and scoreForResult is the method here that fills both.
        /// </summary>
        public List<ExamUploadExt> getUploadExtFormat(List<APWRecogResult> recogResult)
        {
            List<ExamUploadExt> uploadExtList = new List<ExamUploadExt>();
            Dictionary <int, ExamUploadExt> uploadExtSetDic = new Dictionary<int, ExamUploadExt>();

            FPage mFPage = APWPageList[targetPageIndex];

            Dictionary<uint, uint> weightDic = new Dictionary<uint, uint>();
            weightDic.Add(0, 0);

            // get score weight for everall group, and push score weight ino Dectionary [int:groupId, int:score]
            for(int i = 0; i < mFPage.mAPWPageInfo.shapes.Count; i++)
            {
                if (mFPage.mAPWPageInfo.actions[i].actionType == (ushort)APWFile.APWActionType.APWActionTypeScoreWeight)
                {
                    weightDic.Add(mFPage.mAPWPageInfo.actions[i].actionGroupNum, mFPage.mAPWPageInfo.actions[i].actionScore);
                }   
            }

            for (int i = 0; i < recogResult.Count; i++)
            {
                APWAction mAPWAction = mFPage.mAPWPageInfo.actions[i];

                // init ExamUploadExt for everall group
                if (!uploadExtSetDic.ContainsKey(mAPWAction.actionGroupNum))
                {
                    ExamUploadExt ext = new ExamUploadExt();
                    ext.name = mAPWAction.actionGroupNum.ToString();
                    ext.detail = new List<ExamUploadExtDetail>();

                    uploadExtSetDic.Add(mAPWAction.actionGroupNum, ext);
                }
                

                // if schedule to send result, push result to ExamUploadExt.
                if (recogResult[i].IsQuestionType())
                {
                    // A missing expected answer counts as a fail, and the comparison is exact and
                    // case-sensitive.
                    bool bPass = recogResult[i].ans != null && recogResult[i].ans.Equals(recogResult[i].recogResult);

                    // A null recognised text is sent as an empty string.
                    string recogResultNullIsUnknow = recogResult[i].recogResult ?? "";
                    int score = recogResult[i].score;

                    ExamUploadExtDetail detail = new ExamUploadExtDetail(recogResultNullIsUnknow, bPass, score);

                    uploadExtSetDic[mAPWAction.actionGroupNum].detail.Add(detail);
                }
            }

            foreach (ExamUploadExt upLoadExt in uploadExtSetDic.Values)
            {
                uploadExtList.Add(upLoadExt);
            }

            return uploadExtList;
        }

        /// <summary>
        /// Overwrites each result's ans with its action's text, marks matching question answers as
        /// passed and returns the sum of their scores, again pairing result i with action i. A Text
        /// action is worth its group's ScoreWeight value and a TextOld action is worth its own
        /// stored score, so two correct Text answers in a group weighted 5 give 10. Non-matching
        /// results keep whatever bPass and score they already had.
        /// </summary>
        public float scoreForResult(List<APWRecogResult> recogResult)
        {
            float recogScore = 0;

            FPage mFPage = APWPageList[targetPageIndex];

            // init basic info in targetpage [0, 0]
            Dictionary<uint, uint> weightDic = new Dictionary<uint, uint>();
            // Because group 0 starts with weight 0, Text actions in group 0 score nothing. A
            // ScoreWeight action for group 0, or two for the same group, make Add throw
            // ArgumentException.
            weightDic.Add(0, 0);

            // get score weight for everall group, and push score weight ino Dectionary [int:groupId, int:score]
            for (int i = 0; i < mFPage.mAPWPageInfo.shapes.Count; i++)
            {
                if (mFPage.mAPWPageInfo.actions[i].actionType == (ushort)APWFile.APWActionType.APWActionTypeScoreWeight)
                {
                    weightDic.Add(mFPage.mAPWPageInfo.actions[i].actionGroupNum, mFPage.mAPWPageInfo.actions[i].actionScore);
                }
            }

            for (int i = 0; i < recogResult.Count; i++)
            {
                APWRecogResult recog = recogResult[i];
                APWAction mAPWAction = mFPage.mAPWPageInfo.actions[i];
                
                // recogResult.ans not set bPass before
                recogResult[i].ans = mAPWAction.actionTextContent;

                // set Pass
                if (recogResult[i].IsQuestionType() && recogResult[i].ans != null && recogResult[i].ans.Equals(recogResult[i].recogResult))
                {
                    recogResult[i].bPass = true;

                    if(mAPWAction.actionType == (ushort)APWFile.APWActionType.APWActionTypeText)
                    {
                        // A Text action whose group is not 0 and has no ScoreWeight action makes
                        // this lookup throw KeyNotFoundException.
                        recog.score = (ushort)weightDic[mAPWAction.actionGroupNum];
                    }
                    else if (mAPWAction.actionType == (ushort)APWFile.APWActionType.APWActionTypeTextOld)
                    {
                        recog.score = mAPWAction.actionScore;
                    }

                    // recog and recogResult[i] are the same object, so this adds the score set
                    // just above.
                    recogScore += recog.score;
                }
            }

            return recogScore;
        }
    }
}
