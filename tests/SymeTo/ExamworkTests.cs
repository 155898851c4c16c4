/*
 * Covers the exam helpers: a network share connection that opens and cancels itself, and a local
 * ExamServer that answers MAC lookups. It also checks TimeoutAfter, the newest-sheet search in
 * apws/ and MAC conversion. The share test calls WNetCancelConnection2 directly, to see from
 * outside whether NetworkConnection left a connection open.
 */
using global::SymeTo;
using global::SymeTo.Examwork;
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests.SymeTo
{
    public class ExamworkTests
    {
        /// <summary>
        /// Windows' WNetCancelConnection2 returns 0 on success or an error code; the test compares
        /// that code with NetworkConnection's behaviour.
        /// </summary>
        [DllImport("mpr.dll")]
        static extern int WNetCancelConnection2(string name, int flags, bool force);

        [Fact]
        public void NetworkShareOpensAndIsCancelledOnDispose()
        {
            var credentials = new NetworkCredential("teacher", "secret", "school");
            using (new NetworkConnection(@"\\fileserver\exams", credentials)) { }
            // Disposing has already cancelled the connection, so cancelling again returns an error
            // instead of 0.
            Assert.Equal(2250, WNetCancelConnection2(@"\\fileserver\exams", 0, true)); // already cancelled

            // A path without the leading backslashes is rejected, and the failure surfaces as a
            // Win32Exception that carries the native code.
            var error = Assert.Throws<Win32Exception>(() => new NetworkConnection(@"fileserver\exams", credentials));
            Assert.Equal(67, error.NativeErrorCode);

            // a failed connection leaves the one already open to the share alone, finalized or not
            using (new NetworkConnection(@"\\fileserver\exams", credentials))
            {
                // A second connection to a share that is already open fails.
                Assert.Equal(1219, Assert.Throws<Win32Exception>(() => new NetworkConnection(@"\\fileserver\exams", credentials)).NativeErrorCode);
                GC.Collect();
                GC.WaitForPendingFinalizers();
                // Even after the failed object has been finalized, the first connection still
                // exists, so cancelling it succeeds with 0.
                Assert.Equal(0, WNetCancelConnection2(@"\\fileserver\exams", 0, true));
            }
        }

        [Fact]
        public async Task ExamServerAnswersForRegisteredPensOnly()
        {
            File.WriteAllText("pens.json", "[{\"mac\":\"1a-2b-3c-4d-5e-6f\",\"examId\":\"E1\",\"name\":\"Amy\"}]");
            const int port = 18091;
            // The lookup URL is pointed at the local server; the MAC is appended after "mac=".
            ExamNetworkUtil.ExamCheckMacAddress = "http://127.0.0.1:" + port + "/test/school/mac?mac=";
            using (new ExamServer(port, "pens.json"))
            {
                // The long MAC is matched against the dashed lowercase form stored in pens.json.
                var known = await ExamNetworkUtil.RequestMacInfoAsync(0x1A2B3C4D5E6F, "E1");
                var entry = JObject.Parse(new StreamReader(known).ReadToEnd());
                Assert.Equal(("1a-2b-3c-4d-5e-6f", "E1", "Amy"), ((string)entry["mac"], (string)entry["examId"], (string)entry["name"]));
                // The same MAC under another exam returns an empty stream, and so does an unknown
                // MAC.
                Assert.Equal(0, (await ExamNetworkUtil.RequestMacInfoAsync(0x1A2B3C4D5E6F, "E2")).Length);
                Assert.Equal(0, (await ExamNetworkUtil.RequestMacInfoAsync(0x112233445566, "E1")).Length);
            }
            // Once the server is disposed, the lookup returns an empty stream rather than
            // throwing.
            Assert.Equal(0, (await ExamNetworkUtil.RequestMacInfoAsync(0x1A2B3C4D5E6F, "E1")).Length); // server down
        }

        [Fact]
        public async Task TimeoutAfterThrowsOnlyWhenTheTaskIsSlower()
        {
            Assert.Equal(5, await Task.FromResult(5).TimeoutAfter(TimeSpan.FromSeconds(5)));
            var slow = Task.Delay(2000).ContinueWith(_ => 5);
            // The 2 s task outlasts the 50 ms limit, so TimeoutAfter throws; a completed task
            // returns its value.
            await Assert.ThrowsAsync<TimeoutException>(() => slow.TimeoutAfter(TimeSpan.FromMilliseconds(50)));
        }

        [Fact]
        public void NewestSheetIsFoundForMacExamAndPage()
        {
            Directory.CreateDirectory("apws");
            // Names hold page, a tag, MAC, exam, a number and a suffix. Only the first three match
            // page 2, this MAC and X9, and the one with 300 wins over 100 and 200.
            foreach (var name in new[] { "2_a_AABBCCDDEEF1_X9_100_a.apw", "2_b_AABBCCDDEEF1_X9_300_a.apw", "2_c_AABBCCDDEEF1_X9_200_a.apw",
                "3_d_AABBCCDDEEF1_X9_999_a.apw", "2_e_AABBCCDDEEF1_Y1_999_a.apw", "2_f_112233445566_X9_999_a.apw" })
                File.WriteAllText(Path.Combine("apws", name), "");
            // The lowercase colon MAC still matches the uppercase colon-free MAC in the file
            // names.
            Assert.Equal("2_b_AABBCCDDEEF1_X9_300_a.apw", Path.GetFileName(ExamFileUtil.pathAPWAnswer("aa:bb:cc:dd:ee:f1", "X9", 2)));
            // Null is returned when no file matches.
            Assert.Null(ExamFileUtil.pathAPWAnswer("aa:bb:cc:dd:ee:f1", "X8", 2));
        }

        [Fact]
        public void MacConvertsBothWays()
        {
            Assert.Equal(0x0A0B0C0D0E0Ful, Util.StringMac2Long("0A:0B:0C:0D:0E:0F"));
            Assert.Equal("0A:0B:0C:0D:0E:0F", Util.LongMac2String(0x0A0B0C0D0E0F));
        }
    }
}
