/*
 * Exercises BribeDor's pen rules against an in-memory LiteDB and the shared PenHarness. The first
 * test feeds a series of dot counts and offline modes to one device and checks how its offline
 * section ranges merge. The second test checks that a disconnect tagged with an older session
 * leaves the pen listed. The third test checks the CRC16 helpers.
 */
using BribeDor;
using BribeDor.Public;
using evvoria;
using evvoria.LiteDB;
using LiteDB;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using static BribeDor.BLEDevice.PEN_OFFLINE_STORETYPE;

namespace Tests.BribeDor
{
    public class PenRulesTests
    {
        [Fact]
        public void SectionsAreMergedFromTheStoredOffset()
        {
            // A database on a MemoryStream starts empty on each run, so the single device record
            // always comes from this test.
            using (var db = new LiteDatabase(new MemoryStream()))
            {
                var col = db.GetCollection<EntityDeviceInfo>("devices");
                var device = BLEDevice.ByMac(0x0C0000000001, null, null);
                // Fetch can only be given storedOffset after an earlier afterFetchedCount has
                // written the device record, because Single throws when the collection is empty.
                // It overwrites onlineOffset before the device reads it, and returns the sections
                // as (start, end) pairs in list order.
                List<(int, int)> Fetch(int cnt, BLEDevice.PEN_OFFLINE_STORETYPE type, int? storedOffset = null)
                {
                    if (storedOffset.HasValue)
                    {
                        var record = col.FindAll().Single();
                        record.onlineOffset = storedOffset.Value;
                        col.Update(record);
                    }
                    device.offlineType = type;
                    device.afterFetchedCount(col, cnt);
                    return device.mEntitySectionCollection.Select(s => (s.startoffset, s.endoffset)).ToList();
                }

                Assert.Equal(new[] { (0, 50) }, Fetch(50, PenOfflineModeAll));               // first connect
                Assert.Equal(new[] { (0, 80) }, Fetch(80, PenOfflineModeAll));               // touching ranges join
                // The stored offset is 100 and the count is 120, so the new range (100,120) is
                // added. The gap from 80 to 100 keeps the two ranges apart.
                Assert.Equal(new[] { (0, 80), (100, 120) }, Fetch(120, PenOfflineModeAll, 100)); // a gap stays
                // The offset is 110 and the count is 130, so (110,130) overlaps (100,120) and the
                // two become (100,130).
                Assert.Equal(new[] { (0, 80), (100, 130) }, Fetch(130, PenOfflineModeAll, 110)); // overlapping ranges join
                // With a count of 20, only (10,20) is left: both (0,80) and (100,130) reach past
                // 20 and are removed, not clipped.
                Assert.Equal(new[] { (10, 20) }, Fetch(20, PenOfflineModeAll, 10));          // ranges past the count go
                // The new range is appended after the existing one, not sorted in front of it.
                Assert.Equal(new[] { (10, 20), (0, 5) }, Fetch(5, PenOfflineModeAll));       // fewer dots than before
                Assert.Empty(Fetch(0, PenOfflineModeAll));                                   // none left
                // Offline-only mode replaces every range with the whole count, and afterwards the
                // stored onlineOffset equals that count.
                Assert.Equal(new[] { (0, 60) }, Fetch(60, PenOfflineModeOfflineOnly));       // offline-only: all again
                Assert.Equal(60, col.FindAll().Single().onlineOffset);
            }
        }

        [Fact]
        public void DisconnectOfAnOlderSessionIsIgnored()
        {
            const string mac = "0C:00:00:00:00:02";
            var sdk = PenHarness.Instance;
            // The third argument tags the session: state 1 under "new" connects the pen.
            sdk.Ctrl.AFAP_ConnectionStateChanged(mac, 1, "new");
            // Waiting past the SDK's two-second post-connect step keeps a pending timer from
            // acting during the checks below.
            System.Threading.Thread.Sleep(2500); // settled: its timer is gone
            // A state-2 change tagged "old" does not match the current "new" session.
            sdk.Ctrl.AFAP_ConnectionStateChanged(mac, 2, "old");
            Assert.Contains(mac, sdk.Ctrl.AFAP_GetAllConnectedDevice());
            // With count 1 and 200 ms, Wait returns whatever arrived in that time; here it must be
            // nothing.
            Assert.Empty(sdk.Wait(mac, AFPortMsgType.PEN_DISCONNECTED, 1, 200));
            sdk.Ctrl.AFAP_ConnectionStateChanged(mac, 2, "new");
            Assert.Single(sdk.Wait(mac, AFPortMsgType.PEN_DISCONNECTED));
            Assert.DoesNotContain(mac, sdk.Ctrl.AFAP_GetAllConnectedDevice());
            // data that comes after the disconnect is still passed on
            sdk.Ctrl.AFAP_ReceivedData("0c0000000002", 22, new byte[] { (byte)AFE_EVENT_TYPE.AFE_Dot }.Concat(TestPen.Dot(5, 6, 1, 1)).ToArray());
            // The data was sent under the colon-free lowercase MAC but is still recorded under the
            // colon form.
            Assert.Single(sdk.Wait(mac, AFE_EVENT_TYPE.AFE_Dot));
        }

        [Fact]
        public void Crc16IsXmodemBigEndian()
        {
            // "123456789" is the standard CRC check string, and 0x31C3 is its XMODEM result,
            // written high byte first.
            Assert.Equal(new byte[] { 0x31, 0xC3 }, CRC16.CheckSum(Encoding.ASCII.GetBytes("123456789").ToList()));
            // A start of 2 and a length of 9 skip the "xx" prefix, so the result matches the
            // whole-list checksum above.
            Assert.Equal(new byte[] { 0x31, 0xC3 }, CRC16.CheckSumRange(Encoding.ASCII.GetBytes("xx123456789").ToList(), 2, 9));
        }
    }
}
