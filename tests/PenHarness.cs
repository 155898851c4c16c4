using BribeDor;
using BribeDor.Public;
using BribeDor.Public.EvtStruct;
using evvoria;
using System.IO;
using System.Runtime.InteropServices;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using WebSocketSharp;
using Xunit;
using Xunit.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("Tests.LastCollectionOrderer", "Tests")]

namespace Tests
{
    /// <summary>One PenCtrl per process: started once, its events recorded for every test.</summary>
    public class PenHarness : AF_IPenEvent, AF_IPortMsg, AF_IAFPenUpdaterReport
    {
        public const int Port = 8080;
        public static readonly PenHarness Instance = new PenHarness();
        public readonly PenCtrl Ctrl;
        readonly List<(string id, object kind, object obj)> events = new List<(string, object, object)>();

        PenHarness()
        {
            File.Delete("PenMulti.db");
            File.Delete("PenMulti-log.db");
            Ctrl = PenCtrl.Instance;
            Attach();
            Ctrl.AFAP_SetUpdaterListener(this);
            Ctrl.AFAP_Init(Port);
        }

        /// <summary>Takes the SDK's listeners back (the program's window takes them when it starts).</summary>
        public void Attach()
        {
            Ctrl.AF_SetPenEventListener(this);
            Ctrl.AF_SetPortMsgListener(this);
        }

        public unsafe void OnReceivedMessage(string id, AFE_EVENT_TYPE eventType, object eventObj)
        {
            // The version bytes live only as long as the driver's call: copy them now.
            if (eventObj is AFEGetVersion_ v)
            {
                var bytes = new byte[v.count];
                Marshal.Copy((IntPtr)v.version, bytes, 0, v.count);
                eventObj = bytes;
            }
            lock (events) events.Add((id, eventType, eventObj));
        }
        public void onStatus(ulong id, AFOTAUpdaterStatus status, int progress) { lock (events) events.Add((Util.LongMac2String(id), status, progress)); }
        public void OnReceivedPortMessage(string id, AFPortMsgType msgType, string jsonString) { lock (events) events.Add((id, msgType, jsonString)); }

        /// <summary>Every event of one pen so far, in order: (kind, object).</summary>
        public List<(object kind, object obj)> Events(string mac)
        {
            lock (events) return events.Where(e => e.id == mac).Select(e => (e.kind, e.obj)).ToList();
        }

        public static void Until(Func<bool> condition, int timeoutMs = 5000)
        {
            var until = DateTime.Now.AddMilliseconds(timeoutMs);
            while (!condition() && DateTime.Now < until) Thread.Sleep(20);
            Assert.True(condition());
        }

        /// <summary>The events of one pen and kind so far, waiting up to timeoutMs for at least count.</summary>
        public List<object> Wait(string mac, object kind, int count = 1, int timeoutMs = 5000)
        {
            var until = DateTime.Now.AddMilliseconds(timeoutMs);
            while (true)
            {
                List<object> got;
                lock (events) got = events.Where(e => e.id == mac && e.kind.Equals(kind)).Select(e => e.obj).ToList();
                if (got.Count >= count || DateTime.Now > until) return got;
                Thread.Sleep(20);
            }
        }
    }

    /// <summary>A pen played over WebSocket, as the pen device would talk to the SDK.</summary>
    public class TestPen : IDisposable
    {
        public readonly string Mac;
        public readonly WebSocket Socket;
        public readonly BlockingCollection<byte[]> Commands = new BlockingCollection<byte[]>();

        public TestPen(string mac, bool hello = true)
        {
            Mac = mac;
            Socket = new WebSocket("ws://127.0.0.1:" + PenHarness.Port + "/Echo");
            Socket.OnMessage += (s, e) => Commands.Add(e.RawData);
            // AFAP_Init starts the server on a task of its own: the first pen may come before it listens.
            for (int i = 0; i < 50 && Socket.ReadyState != WebSocketState.Open; i++)
            {
                if (i > 0) Thread.Sleep(100);
                Socket.Connect();
            }
            Assert.Equal(WebSocketState.Open, Socket.ReadyState);
            if (hello)
            {
                int before = PenHarness.Instance.Wait(mac, AFPortMsgType.PEN_CONNECTION_SUCCESS, 0).Count;
                SendHello();
                Assert.Equal(before + 1, PenHarness.Instance.Wait(mac, AFPortMsgType.PEN_CONNECTION_SUCCESS, before + 1).Count);
            }
        }

        public void SendHello() => Socket.Send(new byte[] { 0xab, 0xba }.Concat(MacBytes).ToArray());

        public byte[] MacBytes => Mac.Split(':').Select(b => Convert.ToByte(b, 16)).ToArray();

        /// <summary>Sends [event code][packed struct] as the stand-in driver reads it.</summary>
        public void Send(AFE_EVENT_TYPE code, params byte[] payload) => Socket.Send(new[] { (byte)code }.Concat(payload).ToArray());

        public static byte[] Dot(ushort x, ushort y, uint page, byte type, ushort pr = 100, uint reserved1 = 0) =>
            BitConverter.GetBytes(x).Concat(BitConverter.GetBytes(y)).Concat(BitConverter.GetBytes(page))
                .Concat(new byte[6]).Concat(BitConverter.GetBytes(reserved1)).Concat(new[] { type }).Concat(BitConverter.GetBytes(pr)).ToArray();

        /// <summary>The next command whose first byte is action, or null after timeoutMs.</summary>
        public byte[] Next(int action, int timeoutMs = 5000)
        {
            var until = DateTime.Now.AddMilliseconds(timeoutMs);
            while (Commands.TryTake(out var c, Math.Max(0, (int)(until - DateTime.Now).TotalMilliseconds)))
                if (c[0] == action) return c;
            return null;
        }

        /// <summary>Two seconds after it connects, the SDK asks the pen for its dots count: from then on it is settled.</summary>
        public void WaitSettled() => Assert.NotNull(Next(7, 4000));

        public void Dispose() => ((IDisposable)Socket).Dispose();
    }

    /// <summary>Runs the collection named "Last" after every other (AFAP_free stops the shared pen server).</summary>
    public class LastCollectionOrderer : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections) =>
            collections.OrderBy(c => c.DisplayName == "Last" ? 1 : 0);
    }
}
