/*
 * Drives the pen SDK end to end. PenHarness holds one shared PenCtrl and its WebSocket server, and
 * each TestPen connects under its own MAC so reports from different tests stay apart. A test calls
 * a PenCtrl method and reads the frame the pen receives with pen.Next. It then answers with
 * pen.Send and checks what the SDK reported for that MAC with Sdk.Wait. PenServerStopTests shuts
 * the shared server down, so it must not run before the others.
 */
using BribeDor;
using BribeDor.Public;
using BribeDor.Public.ActStructure;
using BribeDor.Public.EvtStruct;
using evvoria;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using WebSocketSharp;
using Xunit;
using static BribeDor.Public.AFE_EVENT_TYPE;

namespace Tests.BribeDor
{
    public class PenJobsTests
    {
        static PenHarness Sdk => PenHarness.Instance;
        /// <summary>
        /// Little-endian on the usual little-endian hosts: Le(50) is 32 00 00 00.
        /// </summary>
        static byte[] Le(int v) => BitConverter.GetBytes(v);
        /// <summary>
        /// A count and then a type byte: DotsCount(30, 0) is 1E 00 00 00 00.
        /// </summary>
        static byte[] DotsCount(uint count, byte type) => BitConverter.GetBytes(count).Concat(new[] { type }).ToArray();

        [Fact]
        public void QueriesReachThePenAndItsAnswersComeBack()
        {
            const string mac = "0B:00:00:00:00:01";
            using (var pen = new TestPen(mac))
            {
                pen.WaitSettled();
                pen.Send(AFE_GetDotsCount, DotsCount(30, 0));
                // Until polls, so the test goes on only once the SDK has handled the count answer.
                PenHarness.Until(() => Sdk.Ctrl.AFAP_GetOfflineAvailableCnt(mac) == 30);

                // the calls without a MAC go to every connected pen
                Assert.True(Sdk.Ctrl.AF_getBatteryInfo());
                // The battery query is the lone command byte 4.
                Assert.Equal(new byte[] { 4 }, pen.Next(4));
                Sdk.Ctrl.AFAP_GetBattery(mac);
                Assert.Equal(new byte[] { 4 }, pen.Next(4));
                // Each word goes out little-endian, so 0x1050 is sent as 50 10 and comes back as
                // status 1, level 0x50.
                foreach (ushort word in new ushort[] { 0x1050, 0x1164, 0x0032, 0x7fff })
                    pen.Send(AFE_GetBattery, BitConverter.GetBytes(word));
                Sdk.Ctrl.AFAP_GetFirmwareVer(mac);
                Assert.Equal(new byte[] { 3 }, pen.Next(3));
                // The reply carries the two bytes 3, 0 ahead of "1.2", and only the three text
                // bytes come back in the event.
                pen.Send(AFE_GetVersion, new byte[] { 3, 0 }.Concat(Encoding.ASCII.GetBytes("1.2")).ToArray());
                Sdk.Ctrl.AFAP_GetDotsCount(mac);
                Assert.Equal(new byte[] { 7 }, pen.Next(7));
                pen.Send(AFE_GetStorageSize, Le(4096));
                Sdk.Ctrl.AFAP_DeleteOfflineData(mac);
                Assert.Equal(new byte[] { 6 }, pen.Next(6));
                // A clear answer of 1 reports success and, as the last check shows, drops the
                // available count from 30 to 0.
                pen.Send(AFE_ClearStorage, Le(1));

                var clear = Sdk.Wait(mac, AFE_ClearStorage);
                Assert.True(((AFEClearStorage_)clear.Single()).bSuccess);
                // charging, full, plain level, and the 0x7fff word (charging, level from its low byte)
                var battery = Sdk.Wait(mac, AFE_GetBattery, 4).Cast<AFEGetBattery_>().Select(b => (b.status, b.val));
                Assert.Equal(new[] { (1, 0x50), (2, 0x64), (0, 0x32), (1, 0xff) }, battery.Select(b => ((int)b.status, (int)b.val)));
                Assert.Equal("1.2", Encoding.ASCII.GetString((byte[])Sdk.Wait(mac, AFE_GetVersion).Single()));
                Assert.Equal(4096, ((AFEGetStorageSize_)Sdk.Wait(mac, AFE_GetStorageSize).Single()).size);
                Assert.Equal(0ul, Sdk.Ctrl.AFAP_GetOfflineAvailableCnt(mac));
            }
        }

        [Fact]
        public void WorkingModesReachThePenAndResultsAreMapped()
        {
            const string mac = "0B:00:00:00:00:02";
            using (var pen = new TestPen(mac))
            {
                Sdk.Ctrl.requestSetWorkingModeNormal(mac);
                Sdk.Ctrl.requestSetWorkingModeCalib(mac);
                Sdk.Ctrl.requestStartCalib(mac);
                Sdk.Ctrl.requestGetWorkingMode(mac);
                Sdk.Ctrl.requestSetWorkingModeOTA(mac);
                // All five requests go out as command-13 frames that differ only in their second
                // byte, in the order the calls were made.
                Assert.Equal(new byte[] { 4, 3, 5, 6, 7 }, Enumerable.Range(0, 5).Select(_ => pen.Next(13)[1]));

                // Each letter answer maps to its own result: T to 17, F to 9, A, B and C to 10, 11
                // and 12, and X to 8.
                foreach (char letter in "TFABCX")
                    pen.Send(AFE_SetWorkingModeResult, (byte)letter);
                pen.Send(AFE_CalibResult, 1, 2, 3);
                pen.Send(AFE_GetWorkingMode, 4);

                var results = Sdk.Wait(mac, AFE_SetWorkingModeResult, 6).Cast<AFE_SetWorkingModeResult_>().Select(r => (int)r.result);
                Assert.Equal(new[] { 17, 9, 10, 11, 12, 8 }, results);
                var calib = (AFECalibResult_)Sdk.Wait(mac, AFE_CalibResult).Single();
                Assert.Equal(new[] { 1, 2, 3 }, new[] { calib.mode, calib.rescode, calib.failcode }.Select(b => (int)b));
                Assert.Equal(4, ((AFEGetWorkingMode_)Sdk.Wait(mac, AFE_GetWorkingMode).Single()).res);
            }
        }

        [Fact]
        public void OfflineSectionsAreKeptAndFetchedInTurn()
        {
            const string mac = "0B:00:00:00:00:03";
            using (var pen = new TestPen(mac))
            {
                pen.WaitSettled();
                pen.Send(AFE_GetDotsCount, DotsCount(50, 0));
                PenHarness.Until(() => Sdk.Ctrl.AFAP_GetOfflineAvailableCnt(mac) == 50);
                // The first count after connecting fetches every stored dot by itself.
                Assert.Equal(new byte[] { 8 }.Concat(Le(0)).Concat(Le(50)), pen.Next(8));
                // The pen answers the whole section at once, which gives the progress (50, 50).
                pen.Send(AFE_GetDots, Le(50).Concat(Le(50)).Concat(Le(50)).Concat(Le(0)).ToArray());
                // An offline dot stores its offset: dots from 80 on are new at the next count.
                pen.Send(AFE_Dot, TestPen.Dot(1, 2, 3, 2, 0, reserved1: 80));
                Sdk.Wait(mac, AFE_Dot);
                Sdk.Ctrl.AFAP_GetDotsCount(mac);
                Assert.NotNull(pen.Next(7));
                pen.Send(AFE_GetDotsCount, DotsCount(100, 0));
                // 70 is the kept first section of 50 plus the 20 dots from offset 80 up to the new
                // count of 100.
                PenHarness.Until(() => Sdk.Ctrl.AFAP_GetOfflineAvailableCnt(mac) == 70);

                Sdk.Ctrl.AFAP_RequestAllOfflineData(mac);
                // Fetching everything starts again at the first section, which stays kept after it
                // was read.
                Assert.Equal(new byte[] { 8 }.Concat(Le(0)).Concat(Le(50)), pen.Next(8));
                // A partial answer, 20 of 50, still reports progress but asks for nothing; only
                // the full answer after it moves on to the section from 80.
                pen.Send(AFE_GetDots, Le(50).Concat(Le(20)).Concat(Le(50)).Concat(Le(0)).ToArray());
                pen.Send(AFE_GetDots, Le(50).Concat(Le(50)).Concat(Le(50)).Concat(Le(0)).ToArray());
                Assert.Equal(new byte[] { 8 }.Concat(Le(80)).Concat(Le(20)), pen.Next(8));
                pen.Send(AFE_GetDots, Le(20).Concat(Le(20)).Concat(Le(20)).Concat(Le(0)).ToArray());

                var progress = Sdk.Wait(mac, AFE_GetDots, 4).Cast<AFEGetDots_>().Select(d => (d.readedcnt, d.totalCnt));
                Assert.Equal(new[] { (50, 50), (20, 70), (50, 70), (70, 70) }, progress);
            }
        }

        /// <summary>A firmware file whose key bytes are 0, so its payload is plain: bytes 544 on, then its length less 512, big-endian.</summary>
        static byte[] Firmware(int length)
        {
            // Bytes run 1 to 251 and repeat, so only the zeroed positions hold 0.
            var file = Enumerable.Range(0, length).Select(i => (byte)(i % 251 + 1)).ToArray();
            file[57] = file[247] = file[159] = file[160] = file[161] = file[162] = 0;
            return file;
        }

        /// <summary>Checks one OTA packet's frame: FF FE, 00 17, length, index, payload length, payload, CRC16, FF FD.</summary>
        static byte[] Payload(byte[] packet, int index)
        {
            // Lengths and index are big-endian, the length field counts the payload plus 4, and
            // the CRC covers bytes from 2 to the payload's end. A 4-byte payload thus gives length
            // 8, the CRC at bytes 14 and 15, and FF FD as the last bytes 16 and 17.
            int payloadLength = packet[8] << 8 | packet[9];
            Assert.Equal(new byte[] { 0xFF, 0xFE, 0x00, 0x17 }, packet.Take(4));
            Assert.Equal(new[] { payloadLength + 4, index }, new[] { packet[4] << 8 | packet[5], packet[6] << 8 | packet[7] });
            Assert.Equal(CRC16.CheckSum(packet.Skip(2).Take(8 + payloadLength).ToList()), packet.Skip(10 + payloadLength).Take(2));
            Assert.Equal(new byte[] { 0xFF, 0xFD }, packet.Skip(12 + payloadLength));
            return packet.Skip(10).Take(payloadLength).ToArray();
        }

        [Fact]
        public void FirmwareIsSentInFramedPacketsAndReported()
        {
            const string mac = "0B:00:00:00:00:04";
            var file = Firmware(1055);
            using (var pen = new TestPen(mac))
            {
                Sdk.Ctrl.sendOTAFile(mac, file);
                Assert.Equal(new byte[] { 11 }, pen.Next(11));
                pen.Send(AFE_ReadOTASize, Le(65536));
                // A size answer moves the updater to WriteOTAReady; no packet is read until
                // requestOTAWriteStart.
                Assert.NotEmpty(Sdk.Wait(mac, AFOTAUpdaterStatus.WriteOTAReady));

                Sdk.Ctrl.requestOTAWriteStart(mac);
                var payload = new List<byte>();
                for (short page = 0; page < 4; page++)
                {
                    // Each packet is acknowledged with its index and 1, 0 before the test reads
                    // the next; the end packet carries index 33825 instead of 3.
                    var packet = pen.Next(0xFF);
                    payload.AddRange(Payload(packet, page == 3 ? 33825 : page));
                    pen.Send(AFE_UpdatingOTA, BitConverter.GetBytes(page).Concat(new byte[] { 1, 0 }).ToArray());
                }
                // 515 bytes: two full packets, three bytes padded with 0xFF, then the empty end packet
                var expected = file.Skip(544).Concat(new byte[] { 0, 0, 0x02, 0x1f }).Concat(new byte[] { 0xFF });
                Assert.Equal(expected, payload);
                Assert.NotEmpty(Sdk.Wait(mac, AFOTAUpdaterStatus.WriteOTADone));

                // An error answer reports its status and resets the updater.
                Sdk.Ctrl.sendOTAFile(mac, file);
                pen.Next(11);
                pen.Send(AFE_ReadOTASize, Le(65536));
                // Waiting for two counts the first upload's ready report as well.
                Sdk.Wait(mac, AFOTAUpdaterStatus.WriteOTAReady, 2);
                Sdk.Ctrl.requestOTAWriteStart(mac);
                pen.Next(0xFF);
                // The answer byte 0x41 is the error that shows up as StatusWriteOTANoSpace.
                pen.Send(AFE_UpdatingOTA, 0, 0, 0, 0x41);
                Assert.NotEmpty(Sdk.Wait(mac, AFOTAUpdaterStatus.StatusWriteOTANoSpace));

                Sdk.Ctrl.requestOTAUpgradeStart(mac);
                // The upgrade command carries the file length less 4, here 1051, little-endian.
                Assert.Equal(new byte[] { 12 }.Concat(Le(file.Length - 4)), pen.Next(12));
                foreach (char letter in "TFABCDGX")
                    pen.Send(AFE_UpdateFW, (byte)letter);
                pen.Send(AFE_UpdateFWProgress, 40);
                Assert.Equal(40, Sdk.Wait(mac, AFOTAUpdaterStatus.FWWriteReport).Single());

                // Events keeps every report for this MAC in order, so the list spans the good
                // upload, the failed one and the upgrade answers; only write progress and the
                // final 40 carry values.
                var reported = Sdk.Events(mac).Where(e => e.kind is AFOTAUpdaterStatus).Select(e => ((int)(AFOTAUpdaterStatus)e.kind, (int)e.obj)).ToList();
                Assert.Equal(new[] { (2, 0), (3, 25), (3, 50), (5, 0), (2, 0), (20, 0),
                    (84, 0), (9, 0), (10, 0), (11, 0), (27, 0), (28, 0), (29, 0), (8, 0), (7, 40) }, reported);
            }
        }

        [Fact]
        public void PaperSizeRangeDirectDotsAndRouterCallsReachTheDriver()
        {
            const string mac = "0B:00:00:00:00:05";
            ulong id = Util.StringMac2Long(mac);
            using (var pen = new TestPen(mac))
            {
                var sizes = new List<AFPaperSize> { new AFPaperSize(1, 300, 4961, 7016, 1), new AFPaperSize(301, 600, 1000, 2000, 2) };
                Assert.True(Sdk.Ctrl.AF_SetPaperSize(sizes));
                // The sizes follow command 9 in list order, each as its getBytes.
                Assert.Equal(new byte[] { 9 }.Concat(sizes[0].getBytes()).Concat(sizes[1].getBytes()), pen.Next(9));
                // The call takes no MAC and still reaches this pen as command 8 with 10 and 20.
                Sdk.Ctrl.AF_getDots(10, 20);
                Assert.Equal(new byte[] { 8 }.Concat(Le(10)).Concat(Le(20)), pen.Next(8));

                // The dot is injected for the pen id made from the MAC and is reported back
                // unchanged, without passing through the pen.
                Sdk.Ctrl.AF_DirectDotInput(id, 5, 6, 7, 1, 50);
                var dot = (AFEDot_)Sdk.Wait(mac, AFE_Dot).Single();
                Assert.Equal(new[] { 5, 6, 7, 1, 50 }, new[] { dot.X, dot.Y, (int)dot.page, dot.type, dot.pr });

                Assert.Equal(new[] { 0, 0, 0, 0 }, new[] { Sdk.Ctrl.AFAP_StartRouting(), Sdk.Ctrl.AFAP_StopRouting(), Sdk.Ctrl.AFAP_AddPen(mac), Sdk.Ctrl.AFAP_Reset() });
                Assert.Equal(1, Sdk.Ctrl.AFAP_GetPenState(id));
                Assert.StartsWith(Util.ByteArrayToString(Encoding.ASCII.GetBytes("xa stand-in")), Sdk.Ctrl.AF_APGetRouterVer());
                Assert.True(Sdk.Ctrl.waitidle());
            }
        }
    }

    [Collection("Last")]
    public class PenServerStopTests
    {
        [Fact]
        public void FreeStopsThePenServer()
        {
            using (new TestPen("0B:00:00:00:00:06", hello: false)) { }
            // Freeing closes the shared server, so a new WebSocket to it no longer opens.
            PenHarness.Instance.Ctrl.AFAP_free();
            using (var socket = new WebSocket("ws://127.0.0.1:" + PenHarness.Port + "/Echo"))
            {
                socket.Connect();
                Assert.NotEqual(WebSocketState.Open, socket.ReadyState);
            }
        }
    }
}
