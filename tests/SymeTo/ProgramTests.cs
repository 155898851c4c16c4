/*
 * Runs the SymeTo program window against the shared pen server, with TestPen clients writing
 * strokes onto sheets saved in apws/. The tests check the window's log lines and the page image's
 * pixels, and the stored session is read back from GlobalVar.dbName. One test feeds dots straight
 * into a PenPrensenter to cover a page that has no sheet. Dispose gives the SDK listeners back to
 * the harness after each test.
 */
using BribeDor.Public;
using global::SymeTo;
using global::SymeTo.LiteDB;
using LiteDB;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Tests.SymeTo
{
    /// <summary>The program as it runs: its window, the pen server, a pen writing on a sheet from apws/.</summary>
    public class ProgramTests : IDisposable
    {
        public ProgramTests()
        {
            // Touching Instance makes sure the pen server is started before the window opens.
            PenHarness.Instance.ToString();
            Directory.CreateDirectory("apws");
        }

        /// <summary>
        /// The window takes the SDK listeners when it opens, so they are handed back for the other
        /// tests.
        /// </summary>
        public void Dispose() => PenHarness.Instance.Attach();

        /// <summary>
        /// Each dot of the stroke Ui.Stroke builds for the box is sent as one AFE_Dot on the given
        /// page.
        /// </summary>
        static void Write(TestPen pen, SheetBox box, uint page) 
        {
            foreach (var d in Ui.Stroke(box))
                pen.Send(AFE_EVENT_TYPE.AFE_Dot, TestPen.Dot(d.x, d.y, page, d.type));
        }

        [Fact]
        public void ProgramStartsAndServesPens()
        {
            var form = Ui.Open("", "", show: true);
            try
            {
                Assert.True(Ui.Run(() => form.Visible));
                // Without a licensed engine the program logs that pages are not scored.
                Assert.Contains("recognition not licensed: pages are not scored", Ui.Log(form));
                using (var pen = new TestPen("0D:00:00:00:00:01", hello: false))
                {
                    // The hello is sent only after the window is listening, so it logs the
                    // connection.
                    pen.SendHello();
                    Ui.WaitLog(form, "0D:00:00:00:00:01 connected");
                }
                // Leaving the using block closes the socket, which the window logs as a
                // disconnect.
                Ui.WaitLog(form, "0D:00:00:00:00:01 disconnected");
            }
            finally { Ui.Run(() => form.Close()); }
        }

        [Fact]
        public void PenStrokesAppearOverTheSheetAndTheAnswerEndStoresThePage()
        {
            const string mac = "0D:00:00:00:00:02";
            // The file name gives page 3, this pen's MAC, exam E2 and 7 in the number field.
            SheetWriter.Write("apws/3_sheet_0D0000000002_E2_7_a.apw", SheetWriter.Sample);
            // Deleting the database first means the single session read at the end comes from this
            // test.
            File.Delete(GlobalVar.dbName);
            var form = Ui.Open(mac, "E2", show: true);
            try
            {
                using (var pen = new TestPen(mac, hello: false))
                {
                    pen.SendHello();
                    Ui.WaitLog(form, mac + " connected");
                    Write(pen, SheetWriter.Sample[4], 3);
                    Ui.WaitLog(form, mac + " page 3: 3_sheet_0D0000000002_E2_7_a.apw");
                    // The sheet's red mark and the ink across the path box, on the picture box's image.
                    var image = Ui.Run(() => new Bitmap(((PictureBox)form.Controls["pictureBoxPage"]).Image));
                    Assert.Equal(Color.Red.ToArgb(), image.GetPixel(20, 20).ToArgb());
                    // Ink is drawn asynchronously, so the test polls until the pixel on the stroke
                    // turns dark.
                    PenHarness.Until(() => Ui.Run(() => new Bitmap(((PictureBox)form.Controls["pictureBoxPage"]).Image)).GetPixel(180, 430).R < 100);

                    Write(pen, SheetWriter.Sample[5], 3);
                    Ui.WaitLog(form, mac + " page 3: answer end");
                    Ui.WaitLog(form, mac + " page 3: recognition not licensed, not scored");
                    // Without the engine the page is stored with a score of 0.
                    Ui.WaitLog(form, mac + " page 3: score 0");
                }
            }
            finally { Ui.Run(() => form.Close()); }

            using (var db = new LiteDatabase(GlobalVar.dbName))
            {
                var session = EntityPenSession.getCollection(db).FindAll().Single();
                // No answers are recognised, so the session's answer list stays empty.
                Assert.Equal((mac, 3, "E2", 0), (session.Mac, session.Page, session.ExamID, session.Answers.Count));
                Assert.Equal(2, session.Boundary.Count);
                var first = Ui.Stroke(SheetWriter.Sample[4]).Select(d => (d.x, d.y, 100));
                // The stored points are the stroke's dots with pressure 100, Dot's default.
                Assert.Equal(first, session.Boundary[0].Boundary.Select(p => ((ushort)p.x, (ushort)p.y, p.pr)));
            }
        }

        [Fact]
        public void PageWithoutSheetIsStillInked()
        {
            const string mac = "0D:00:00:00:00:03";
            // The exam "none" has no sheet in apws/, and the window is not shown, so the test
            // disposes it itself.
            var form = Ui.Open(mac, "none", show: false);
            // The presenter is built directly, and its onDot is called on the UI thread.
            var presenter = new Form1.PenPrensenter(form, mac);
            Ui.Run(() =>
            {
                foreach (var d in Ui.Stroke(SheetWriter.Sample[4]))
                    presenter.onDot(new global::BribeDor.Public.EvtStruct.AFEDot_ { X = d.x, Y = d.y, page = 9, type = d.type });
            });
            Assert.Contains(mac + " page 9: no answer sheet", Ui.Log(form));
            var image = Ui.Run(() => new Bitmap(((PictureBox)form.Controls["pictureBoxPage"]).Image));
            Assert.True(image.GetPixel(180, 430).R < 100);
            // The stroke is kept under page 9 even though there is no sheet for it.
            Assert.Single(presenter.pageStrokes[9]);

            // a short stroke drawn dot by dot gets its three sides and no line back to its start
            Ui.Run(() =>
            {
                // Types 0, 1 and 2 mark the start, middle and end of one four-dot stroke.
                foreach (var (x, y, type) in new (ushort, ushort, byte)[] { (3600, 1600, 0), (4400, 1600, 1), (4400, 2400, 1), (3600, 2400, 2) })
                    presenter.onDot(new global::BribeDor.Public.EvtStruct.AFEDot_ { X = x, Y = y, page = 9, type = type });
            });
            image = Ui.Run(() => new Bitmap(((PictureBox)form.Controls["pictureBoxPage"]).Image));
            // The first pixel must be inked and the second must not be, which shows the stroke was
            // not closed.
            Assert.Equal((true, false), (image.GetPixel(550, 250).R < 100, image.GetPixel(500, 250).R < 100));
            Ui.Run(() => form.Dispose());
        }
    }
}
