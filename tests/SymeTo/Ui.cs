using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using BribeDor.Public;
using global::SymeTo;

namespace Tests.SymeTo
{
    /// <summary>One UI thread for every window the tests open, with its message loop.</summary>
    public static class Ui
    {
        static Control marshal;

        static Ui()
        {
            var ready = new ManualResetEvent(false);
            Control control = null;
            var thread = new Thread(() =>
            {
                control = new Control();
                control.Handle.ToString(); // the handle that Invoke posts to
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Xunit.Assert.True(ready.WaitOne(20000));
            marshal = control;
        }

        public static T Run<T>(Func<T> f) => (T)marshal.Invoke(f);

        public static void Run(Action a) => marshal.Invoke(a);

        public static List<string> Log(Form1 form) => Run(() => ((ListBox)form.Controls["listBoxLog"]).Items.Cast<string>().ToList());

        public static void WaitLog(Form1 form, string line) =>
            Tests.PenHarness.Until(() => Log(form).Contains(line), 8000);

        /// <summary>A window as the program opens it, with a teacher pen and an exam typed in.</summary>
        public static Form1 Open(string teacherMac, string examId, bool show)
        {
            return Run(() =>
            {
                var form = new Form1();
                form.Controls["textBoxTeacherMac"].Text = teacherMac;
                form.Controls["textBoxExamId"].Text = examId;
                if (show) form.Show();
                return form;
            });
        }

        /// <summary>A three-dot stroke across the middle of a sheet box, in pen paper units (8 a pixel).</summary>
        public static IEnumerable<(ushort x, ushort y, byte type)> Stroke(SheetBox box, int offset = 0)
        {
            int y = (box.Y0 + box.Y1) / 2 * 8 + offset, x0 = box.X0 * 8 + 80, x1 = box.X1 * 8 - 80;
            yield return ((ushort)x0, (ushort)y, 0);
            yield return ((ushort)((x0 + x1) / 2), (ushort)y, 1);
            yield return ((ushort)x1, (ushort)y, 2);
        }
    }
}
