/*
 * Drives the real pen server through the shared PenHarness, with TestPen clients talking WebSocket
 * on its port. The tests cover startup, connecting and disconnecting pens, dot delivery to the
 * event listener, and the command the SDK sends after a pen connects. Each test uses its own MAC,
 * because the harness records every pen's events for the whole process.
 */
using BribeDor.Public;
using BribeDor.Public.EvtStruct;
using System.IO;
using System.Linq;
using WebSocketSharp;
using Xunit;

namespace Tests.BribeDor
{
    public class PenServerTests
    {
        /// <summary>
        /// The first access builds the harness, which deletes the old database files and starts
        /// PenCtrl.
        /// </summary>
        static PenHarness Sdk => PenHarness.Instance;

        [Fact]
        public void InstanceLoadsDriverOpensDatabaseAndServesPens()
        {
            Assert.True(Sdk.Ctrl.isInit());
            // The harness deletes PenMulti.db before AFAP_Init runs, so the file's existence shows
            // that init created it again.
            Assert.True(File.Exists("PenMulti.db"));
            // With hello false, only the socket is opened and no pen is registered.
            using (var pen = new TestPen("0A:00:00:00:00:01", hello: false))
                Assert.Equal(WebSocketState.Open, pen.Socket.ReadyState);
        }

        [Fact]
        public void PenConnectsIsListedAndDisconnects()
        {
            const string mac = "0A:00:00:00:00:02";
            var pen = new TestPen(mac);
            Assert.Contains(mac, Sdk.Ctrl.AFAP_GetAllConnectedDevice());
            pen.Socket.Close();
            Assert.NotEmpty(Sdk.Wait(mac, AFPortMsgType.PEN_DISCONNECTED));
            Assert.DoesNotContain(mac, Sdk.Ctrl.AFAP_GetAllConnectedDevice());

            // This reuses the same MAC, so the earlier PEN_DISCONNECTED is still in the record.
            pen = new TestPen(mac);
            Sdk.Ctrl.AFAP_RemovePen(mac);
            // Two events in total: the socket close above, plus the one AFAP_RemovePen causes,
            // which also closes the socket from the server side.
            Assert.Equal(2, Sdk.Wait(mac, AFPortMsgType.PEN_DISCONNECTED, 2).Count);
            Assert.Equal(WebSocketState.Closed, pen.Socket.ReadyState);
        }

        [Fact]
        public void DotsReachPenEventListener()
        {
            const string mac = "0A:00:00:00:00:03";
            using (var pen = new TestPen(mac))
            {
                pen.Send(AFE_EVENT_TYPE.AFE_Dot, TestPen.Dot(120, 340, 7, 1));
                pen.Send(AFE_EVENT_TYPE.AFE_Dot, TestPen.Dot(121, 341, 7, 2));
                var dots = Sdk.Wait(mac, AFE_EVENT_TYPE.AFE_Dot, 2).Cast<AFEDot_>().ToList();
                Assert.Equal(2, dots.Count);
                // Each dot comes back with its X, Y, page and type in the order sent.
                Assert.Equal(new[] { 120, 340, 7, 1 }, new[] { dots[0].X, dots[0].Y, (int)dots[0].page, dots[0].type });
                Assert.Equal(new[] { 121, 341, 7, 2 }, new[] { dots[1].X, dots[1].Y, (int)dots[1].page, dots[1].type });
            }
        }

        [Fact]
        public void PenIsAskedForDotsCountAfterConnecting()
        {
            // Within 4 s the SDK must send a command consisting of the single byte 7.
            using (var pen = new TestPen("0A:00:00:00:00:04"))
                Assert.Equal(new byte[] { 7 }, pen.Next(7, 4000));
        }
    }
}
