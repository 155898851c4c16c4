// Stand-in for iText 7's PdfCanvas (iText is not served here): the path calls Stroke.drawpdf
// makes, written as PDF path operators into the content stream it is given.
using System.Globalization;
using System.IO;
using System.Text;

namespace iText.Kernel.Pdf.Canvas
{
    public class PdfCanvas
    {
        private readonly Stream content;

        public PdfCanvas(Stream content)
        {
            this.content = content;
        }

        public PdfCanvas MoveTo(double x, double y) => Write("m", x, y);

        public PdfCanvas LineTo(double x, double y) => Write("l", x, y);

        /// <summary>Bezier curve whose first control point is the current point (operator v).</summary>
        public PdfCanvas CurveTo(double x2, double y2, double x3, double y3) => Write("v", x2, y2, x3, y3);

        public PdfCanvas CurveTo(double x1, double y1, double x2, double y2, double x3, double y3) => Write("c", x1, y1, x2, y2, x3, y3);

        private PdfCanvas Write(string op, params double[] operands)
        {
            var line = new StringBuilder();
            foreach (double operand in operands)
                line.Append(operand.ToString("0.###", CultureInfo.InvariantCulture)).Append(' ');
            byte[] bytes = Encoding.ASCII.GetBytes(line.Append(op).Append('\n').ToString());
            content.Write(bytes, 0, bytes.Length);
            return this;
        }
    }
}
