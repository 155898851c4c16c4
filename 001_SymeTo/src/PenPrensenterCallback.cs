/*
 * Declares two callbacks that each take a Form1.PenPrensenter; implementers supply what happens at
 * each point.
 */
using SymeTo.APW;
using SymeTo.NetworkModel;
using Newtonsoft.Json;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace SymeTo
{
    // app presenter callback
    public interface PenPrensenterCallback
    {
        void willRecog(Form1.PenPrensenter mPenPrensenter);
        void RecogCompleteAfterAnswerEnd(Form1.PenPrensenter mPenPrensenter);
    }
}
