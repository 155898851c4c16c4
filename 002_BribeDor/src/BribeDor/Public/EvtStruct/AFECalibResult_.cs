/*
 * Three consecutive bytes for a calibration result: the mode, a result code and a failure code.
 */
using System.Runtime.InteropServices;

namespace BribeDor.Public.EvtStruct
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct AFECalibResult_
    {

        /// unsigned char
        public byte mode;

        /// unsigned char
        public byte rescode;

        /// unsigned char
        public byte failcode;
    }
}
