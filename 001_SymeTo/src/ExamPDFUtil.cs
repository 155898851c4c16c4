using MyScript.IInk;
using iText.Kernel.Pdf;
using iText.Layout;
using iText.Layout.Element;
using iText.IO.Image;
using iText.IO;
using System.Windows.Forms;
using iText.Kernel.Events;

namespace SymeTo
{
    /// <summary>
    /// Holds no state or behaviour; instances are interchangeable.
    /// </summary>
    public class ExamPDFUtil
    {
		public ExamPDFUtil()
		{
		}
	}
}
