/*
 * Drives EditAPWPopForm on the UI thread through Ui.Run, with the test class itself acting as the
 * close callback. Each Show overload, the close box and the modal ShowDialog each add one result
 * to answers, in order. A second test captures console output while Form2 opens and closes.
 */
using global::SymeTo;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Tests.SymeTo
{
    public class DialogTests : EditAPWPopForm.PopWindowCallback
    {
        readonly List<bool> answers = new List<bool>();
        public void PopWindowCallbackOnClose(bool b) => answers.Add(b);

        /// <summary>
        /// Single throws unless exactly one dialog is open, so each dialog must close before the
        /// next Show.
        /// </summary>
        static EditAPWPopForm Open() => Application.OpenForms.OfType<EditAPWPopForm>().Single();

        [Fact]
        public void ConfirmDialogReportsTheChoice()
        {
            var owner = Ui.Run(() => { var f = new Form(); f.Show(); return f; });
            var titles = new List<string>();
            Ui.Run(() =>
            {
                EditAPWPopForm.Show("report", "Title", this);
                titles.Add(Open().Text);
                ((Button)Open().Controls["button1"]).PerformClick();   // confirm
                // The overload without a title leaves Text empty, which is the second entry the
                // test expects.
                EditAPWPopForm.Show("report", owner, this);
                titles.Add(Open().Text);
                ((Button)Open().Controls["button2"]).PerformClick();   // cancel
                EditAPWPopForm.Show("report", this);
                Open().Close();                                         // the close box
                EditAPWPopForm.Show("report", "Title", owner, this);
                Assert.Equal("report", Open().Controls["txtReportContents"].Text);
                ((Button)Open().Controls["button1"]).PerformClick();
                // ShowDialog blocks this thread, so a timer fires inside the modal loop after 100
                // ms, disposes itself and clicks confirm.
                new Timer { Interval = 100, Enabled = true }.Tick += (s, e) => { ((Timer)s).Dispose(); ((Button)Open().Controls["button1"]).PerformClick(); };
                EditAPWPopForm.ShowDialog("report", "Modal", owner, this);
                owner.Close();
            });
            Assert.Equal(new[] { "Title", "" }, titles);
            // The results come from confirm, cancel, close box, confirm and modal confirm, in that
            // order.
            Assert.Equal(new[] { true, false, false, true, true }, answers);
            // The parameterless constructor must throw.
            Ui.Run(() => Assert.Throws<InvalidOperationException>(() => new EditAPWPopForm()));
        }

        [Fact]
        public void DemoFormPrintsTheSumAndThePoolThreadsLine()
        {
            var output = new StringWriter();
            var console = Console.Out;
            // Console output is redirected to capture what Form2 prints; the finally block
            // restores it even when Until fails.
            Console.SetOut(output);
            try
            {
                Ui.Run(() => { var form = new Form2(); form.Show(); form.Close(); });
                // The output may arrive after Close returns, so the test polls for the "1" line
                // before checking for the "4" line.
                PenHarness.Until(() => output.ToString().Contains("1" + Environment.NewLine));
            }
            finally { Console.SetOut(console); }
            Assert.Contains("4" + Environment.NewLine, output.ToString());
        }
    }
}
