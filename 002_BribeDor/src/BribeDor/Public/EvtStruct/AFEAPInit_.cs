/*
 * Sequential class, so marshalling treats it as a reference type holding one return code.
 */
using System.Runtime.InteropServices;

namespace BribeDor.Public.EvtStruct
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class AFEAPInit_
    {

        /// int
        public int retcode;
    }
}
