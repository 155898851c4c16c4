/*
 * Checks the answer-sheet reader against a file that SheetWriter builds from the sample boxes, so
 * every expected value can be traced back to a box. The constructor writes that file, and each
 * test reads it through APWUtil.LoadAPW or APWFile.Create. The tests then compare what comes back
 * with the boxes: the parsed fields, the thumbnail and the normalised rectangles, hits from
 * strokes and shapes, and the scores and upload records built from a set of answers.
 */
using global::SymeTo;
using global::SymeTo.APW;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Xunit;

namespace Tests.SymeTo
{
    public class SheetTests
    {
        const string Path = "sheet_rules.apw";
        /// <summary>
        /// Shares the Sample array, so expected values here follow its box order: group score box,
        /// question, blank, number, path box, answer end.
        /// </summary>
        static readonly SheetBox[] Box = SheetWriter.Sample;

        /// <summary>
        /// xUnit makes a new instance for each test, so the file is rewritten before every test.
        /// </summary>
        public SheetTests() => SheetWriter.Write(Path, Box);

        [Fact]
        public void LoadAPWReadsThePageItsPictureShapesAndActions()
        {
            var page = APWUtil.LoadAPW(Path).Single();
            Assert.Equal(1u, page.pagenum);
            var image = page.mAPWPageInfo.images.Single();
            // These are the width, height and dpi written in the picture record, followed by the
            // paper size 4961 x 7016.
            Assert.Equal(new[] { 620, 877, 75, 4961, 7016 }, new[] { image.imgWPx, image.imgHPx, image.imgDPI, (int)image.tif_Xpix, (int)image.tif_Ypix });
            // The picture bytes start with the PNG signature, so the embedded image is read out
            // unchanged.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, image.imgData.Take(4));
            // Each box should come back as a shape of type 1 with its two corners in image pixels,
            // in the order the boxes were written.
            Assert.Equal(Box.Select(b => (1, b.X0, b.Y0, b.X1, b.Y1)),
                page.mAPWPageInfo.shapes.Select(s => ((int)s.shapeType, (int)s.points[0].x, (int)s.points[0].y, (int)s.points[1].x, (int)s.points[1].y)));
            var actions = page.mAPWPageInfo.actions;
            Assert.Equal(Box.Select(b => (b.Type, b.Group, b.Text)), actions.Select(a => (a.actionType, a.actionGroupNum, a.actionTextContent)));
            // The question reads 0 because its box leaves Score unset, and the answer-end record
            // carries only its type, so it also reads 0.
            Assert.Equal(new[] { 5, 0, 2, 4, 3, 0 }, actions.Select(a => (int)a.actionScore));
            // a score box is read as a number box
            Assert.Equal(new[] { 1, 4, 3, 1, 4, 0 }, actions.Select(a => (int)a.actionTextProperty));

            // an oval's corners are skipped whole, and it gets no drawn box
            SheetWriter.Write("oval.apw", new[] { new SheetBox { X0 = 60, Y0 = 200, X1 = 300, Y1 = 260, Shape = 3, Type = 0x01 }, Box[3] });
            var oval = APWFile.Create("oval.apw");
            // Nothing is read for the oval's corners, so its points are null. The following box
            // still gets its own bottom edge of 360, which shows the reader stayed aligned after
            // skipping them.
            Assert.Equal(new[] { (3, 0), (1, 360) }, oval.APWPageList[0].mAPWPageInfo.shapes.Select(s => ((int)s.shapeType, s.points == null ? 0 : (int)s.points[1].y)));
            Assert.Single(oval.listDrawRects);
        }

        [Fact]
        public void CreateGivesPageThumbnailRectsAndPaperSize()
        {
            var file = APWFile.Create(Path);
            Assert.Equal((1, 620, 877), (file.pageNum, file.thumbnail.Width, file.thumbnail.Height));
            Assert.Equal(new Size(4961, 7016), file.getPaperSize());
            Assert.Equal(APWFile.APWActionType.APWActionTypeText, file.listDrawRects[1].ActionType);
            // The rectangle is Box[1] as fractions of the 620 x 877 image: 60/620 across, 100/877
            // down, 240 wide and 60 high.
            Assert.Equal(new RectangleF(60f / 620, 100f / 877, 240f / 620, 60f / 877), file.listDrawRects[1].rectF);
            Assert.Equal("sheet_rules_edited.apw", file.PathAnswerFile());
            file.fullPath = "apws/sheet.apw";
            // The answer path puts "_edited" before the extension and keeps the directory.
            Assert.Equal("apws/sheet_edited.apw", file.PathAnswerFile());
            file.fullPath = "apws/sheet_edited.apw";
            // A path that already ends in "_edited" is returned as it is, not edited twice.
            Assert.Equal("apws/sheet_edited.apw", file.PathAnswerFile());
        }

        [Fact]
        public void AnswerEndMarkAndShapesHitOnlyTheirBoxes()
        {
            var file = APWFile.Create(Path);
            // Stroke coordinates are in paper units, 8 a pixel.
            Stroke At(int x0, int y0, int x1, int y1) => new Stroke { xStart = x0, yStart = y0, xEnd = x1, yEnd = y1 };
            Assert.True(file.isAnsEndMark(At(3700, 6500, 4200, 6510)));   // in the answer-end box (3600..4800, 6240..6880)
            // The question box spans 480..2400 by 800..1280 in paper units, so this stroke at y
            // 900 lies inside it.
            Assert.False(file.isAnsEndMark(At(500, 900, 2000, 910)));     // in the question box
            var info = file.APWPageList[0].mAPWPageInfo;
            Assert.True(info.isInAnyShape(new System.Windows.Rect(1000, 1000, 10, 10)));
            Assert.False(info.isInAnyShape(new System.Windows.Rect(4000, 4000, 10, 10)));
        }

        [Fact]
        public void ScoresAndUploadFollowTheAnswers()
        {
            var file = APWFile.Create(Path);
            // There is one answer for each action in box order. The null entries stand for boxes
            // with no recognised text.
            string[] answers = { "", "A", null, "11", "x", null };
            var results = file.APWPageList[0].mAPWPageInfo.actions.Select((a, i) =>
                new APWRecogResult { actionType = (APWFile.APWActionType)a.actionType, recogResult = answers[i] }).ToList();
            // the question earns its group's 5, the old-style number box its own 4
            Assert.Equal(9f, file.scoreForResult(results));
            // Only "A" against the question's text "A" and "11" against the number box's "11"
            // pass.
            Assert.Equal(new[] { false, true, false, true, false, false }, results.Select(r => r.bPass));

            var upload = file.getUploadExtFormat(results);
            // The results are grouped into group 1 and the ungrouped boxes. The score box and the
            // answer end appear in neither group.
            Assert.Equal(new[] { "1", "0" }, upload.Select(u => u.name));
            Assert.Equal(new[] { ("A", true, 5) }, upload[0].detail.Select(d => (d.content, d.correct, d.score)));
            // The null answer for the blank comes out as empty content. The path box's "x" earns
            // nothing.
            Assert.Equal(new[] { ("", false, 0), ("11", true, 4), ("x", false, 0) }, upload[1].detail.Select(d => (d.content, d.correct, d.score)));
        }
    }
}
