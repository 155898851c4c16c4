/*
 * Declares a class holding no state, with only an empty parameterless constructor.
 */
using MyScript.IInk;
using iText.Kernel.Pdf;
using System.Windows.Forms;

namespace SymeTo
{
    public class ExamPDFUtil
    {
		public ExamPDFUtil()
		{
		}
	}
}
