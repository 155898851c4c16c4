using global::BribeDor.Public.EvtStruct;
using global::SymeTo;
using global::SymeTo.APW;
using global::SymeTo.LiteDB;
using LiteDB;
using MyScript.IInk;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests.SymeTo
{
    /// <summary>Scoring a page behind the licence: only a test makes the engine.</summary>
    public class RecognitionTests
    {
        static readonly SheetBox[] Box = SheetWriter.Sample;

        /// <summary>The pen writes strokes in boxes, in order, then one in the answer-end box.</summary>
        static void Write(Form1.PenPrensenter pen, params (SheetBox box, int strokes)[] writes)
        {
            Ui.Run(() =>
            {
                foreach (var (box, strokes) in writes.Concat(new[] { (Box[5], 1) }))
                    for (int k = 0; k < strokes; k++)
                        foreach (var d in Ui.Stroke(box, k * 40 - 120))
                            pen.onDot(new AFEDot_ { X = d.x, Y = d.y, page = 1, type = d.type, pr = 90 });
            });
        }

        [Fact]
        public void AnswerEndScoresEachBoxAndStoresThePage()
        {
            const string teacherMac = "0E:00:00:00:00:01", studentMac = "0E:00:00:00:00:02";
            Directory.CreateDirectory("apws");
            SheetWriter.Write("apws/1_sheet_0E0000000001_E3_1_a.apw", Box);
            File.Delete(GlobalVar.dbName);
            GlobalVar._engine = new Engine();
            try
            {
                var form = Ui.Open(teacherMac.ToLower(), "E3", show: false);
                var student = new Form1.PenPrensenter(form, studentMac);
                var teacher = new Form1.PenPrensenter(form, teacherMac);
                // A student's score box is read but overrides nothing; the number box's seven strokes
                // read "1111111", cut to the answer's length (6: its stored bytes).
                Write(student, (Box[0], 1), (Box[1], 1), (Box[3], 7), (Box[4], 1));
                Write(teacher, (Box[0], 2), (Box[1], 1), (Box[3], 2));

                var s = student.recogResults;
                Assert.Equal(new[] { false, true, true, false, true, false }, s.Select(r => r.bPass));
                Assert.Equal(new[] { 0, 5, 2, 0, 3, 0 }, s.Select(r => (int)r.score));
                Assert.Equal(new[] { 0, 5, 2, 4, 3, 0 }, s.Select(r => (int)r.scoreWeight));
                Assert.Equal(new[] { "1", null, "111111" }, new[] { s[0].recogResult, s[1].recogResult, s[3].recogResult });
                Assert.Equal(10u, student.totalScore);

                // The teacher's "11" in the score box is group 1's score; the blank box still passes, and
                // "11" in the number box is its answer.
                var t = teacher.recogResults;
                Assert.Equal(new[] { false, true, true, true, false, false }, t.Select(r => r.bPass));
                Assert.Equal(("11", 11, 4), (t[0].recogResult, (int)t[1].score, (int)t[3].score));
                Assert.Equal(17u, teacher.totalScore);
                Assert.Contains(teacherMac + " page 1: score 17", Ui.Log(form));
                Ui.Run(() => form.Dispose());
            }
            finally { GlobalVar._engine = null; }

            using (var db = new LiteDatabase(GlobalVar.dbName))
            {
                var stored = EntityPenSession.getCollection(db).FindAll().OrderBy(x => x.Mac).ToList();
                Assert.Equal(new[] { teacherMac, studentMac }, stored.Select(x => x.Mac));
                Assert.Equal(new[] { "11", "", "", "11", "", "|" }, stored[0].Answers.Select(a => a.AsString));
                Assert.Equal(11, stored[1].Boundary.Count);
                Assert.Equal(new[] { 90, 90, 90 }, stored[1].Boundary[0].Boundary.Select(p => p.pr));
            }
        }
    }
}
