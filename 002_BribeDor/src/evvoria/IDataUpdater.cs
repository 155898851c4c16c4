/*
 * Callback contract: a post-write timeout notice and status-with-progress reports per 64-bit id.
 */
using System;

namespace evvoria
{
    public interface IDataUpdater
    {
        void timeoutAfterWrited();

        void reportStatus(UInt64 id, BLEDataSessionStatus status, int progress);
    }
}
