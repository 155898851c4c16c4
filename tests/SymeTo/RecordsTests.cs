/*
 * Round-trips the SymeTo LiteDB records through in-memory databases, including pen sessions with
 * their strokes, answer records and the single stored stroke. It also renders strokes to PDF
 * content and checks the exact path operators and the scaling.
 */
using global::SymeTo;
using global::SymeTo.LiteDB;
using iText.Kernel.Geom;
using iText.Kernel.Pdf.Canvas;
using LiteDB;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Tests.SymeTo
{
    public class RecordsTests
    {
        /// <summary>
        /// The flat list is read as (x, y, pr) triples; integer division drops any leftover values.
        /// </summary>
        static EntityPointCollection Points(params int[] xyp) =>
            new EntityPointCollection(Enumerable.Range(0, xyp.Length / 3).Select(i => new EntityPoint(xyp[3 * i], xyp[3 * i + 1], xyp[3 * i + 2])));

        [Fact]
        public void SessionsAndAnswerRecordsRoundTrip()
        {
            using (var db = new LiteDatabase(new MemoryStream()))
            {
                // Two strokes on page 3, with end timestamps 99 and 100, holding two points and
                // one point.
                var strokes = new EntityStrokeCollection { new EntityStroke(3, Points(1, 2, 3, 4, 5, 6), 99), new EntityStroke(3, Points(7, 8, 9), 100) };
                var session = new EntityPenSession("AA:BB:CC:DD:EE:FF", 3, "E1", 1234567890123, new BsonArray(), strokes);
                // The answers are stored as strings and read back through AsString.
                session.setAnswers(new List<string> { "12", "" });
                EntityPenSession.getCollection(db).Insert(session);
                var answers = new EntityAnswerCollection { new EntityAnswer(0.1, 0.2, 0.3, 0.4, "A", 0x11, 4, 5) };
                var record = new EntityAnswerRecord("AA:BB:CC:DD:EE:FF", "E1", 2, 42, 4961, 7016, answers);
                EntityAnswerRecord.getCollection(db).Insert(record);

                // each kind reads back whole from its own collection, with the other stored beside it
                var read = EntityPenSession.getCollection(db).FindAll().Single();
                Assert.Equal(("AA:BB:CC:DD:EE:FF", 3, "E1", 1234567890123L), (read.Mac, read.Page, read.ExamID, read.CreatedTs));
                Assert.Equal(new[] { "12", "" }, read.Answers.Select(a => a.AsString));
                Assert.Equal(new[] { (3, 99L, 2), (3, 100L, 1) }, read.Boundary.Select(s => (s.Page, s.StrokeEndTimestamp, s.Boundary.Count)));
                // Skip(1) picks the first stroke's second point, which was built from 4, 5, 6.
                Assert.Equal(new[] { (4, 5, 6) }, read.Boundary[0].Boundary.Skip(1).Select(p => (p.x, p.y, p.pr)));

                var back = EntityAnswerRecord.getCollection(db).FindAll().Single();
                Assert.Equal(("E1", 2, 42L, 4961, 7016), (back.ExamID, back.Page, back.CreatedTs, back.PaperWidth, back.PaperHeight));
                var a = back.Answers.Single();
                Assert.Equal((0.1, 0.2, 0.3, 0.4, "A", 0x11, 4, 5), (a.x, a.y, a.w, a.h, a.ans, a.actionType, a.actionTextProperty, a.score));
            }
        }

        [Fact]
        public void StrokeDataKeepsOneStroke()
        {
            using (var db = new LiteDatabase(new MemoryStream()))
            {
                // GetData returns null while the collection is empty.
                Assert.Null(EntityStroke.GetData(db));
                // The default stroke has page 0, timestamp 0 and no points.
                EntityStroke.CreateDefaultData(db);
                Assert.Equal((0, 0L, 0), (EntityStroke.GetData(db).Page, EntityStroke.GetData(db).StrokeEndTimestamp, EntityStroke.GetData(db).Boundary.Count));
                var stroke = new EntityStroke(4, Points(10, 20, 30), 7);
                EntityStroke.CreateData(db, stroke); // replaces the default
                // After CreateData the collection holds just the new stroke, so the default is
                // gone.
                Assert.Equal(stroke.Id, db.GetCollection<EntityStroke>(EntityStroke.DbCollectionName).FindAll().Single().Id);
                // Reusing the Id lets UpdateData replace the stored stroke in place.
                var changed = new EntityStroke(5, Points(1, 1, 1, 2, 2, 2), 8) { Id = stroke.Id };
                EntityStroke.UpdateData(db, changed);
                Assert.Equal((5, 8L, 2), (EntityStroke.GetData(db).Page, EntityStroke.GetData(db).StrokeEndTimestamp, EntityStroke.GetData(db).Boundary.Count));
            }
        }

        /// <summary>
        /// Builds a stroke from the dots and draws it from a 1000×1000 source onto a 500×500 page.
        /// It returns the raw content operators as ASCII.
        /// </summary>
        static string Pdf(params (ushort x, ushort y, byte type)[] dots)
        {
            var stroke = new Stroke();
            foreach (var d in dots)
                stroke.addDot(new global::BribeDor.Public.EvtStruct.AFEDot_ { X = d.x, Y = d.y, type = d.type }, 0);
            var content = new MemoryStream();
            stroke.drawpdf(new PdfCanvas(content), 1000, 1000, new PageSize(500, 500));
            return Encoding.ASCII.GetString(content.ToArray());
        }

        /// <summary>
        /// Every coordinate is halved (1000 to 500): the dot (100,200) becomes "50 100 m". In the
        /// five-dot stroke, the v segment takes the current point as its first control, then
        /// (200,200) to 100 100 and the end 150 150, and the c segment ends at 250 250.
        /// </summary>
        [Fact]
        public void StrokesGoIntoPdfPathsScaledToThePage()
        {
            // a short finished stroke is a polyline
            Assert.Equal("50 100 m\n100 150 l\n150 200 l\n", Pdf((100, 200, 0), (200, 300, 1), (300, 400, 2)));
            // a longer one curves: v with the current point as first control, c for the tail
            Assert.Equal("50 50 m\n100 100 150 150 v\n200 200 200 200 250 250 c\n",
                Pdf((100, 100, 0), (200, 200, 1), (300, 300, 1), (400, 400, 1), (500, 500, 2)));
        }
    }
}
