/*
 * Holds one success flag for a clear-storage result payload.
 */
using System.Runtime.InteropServices;

namespace BribeDor.Public.EvtStruct
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct AFEClearStorage_
    {
        public bool bSuccess;
    }
}
