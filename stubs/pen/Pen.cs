// Stand-in for the Wi-Fi smart pen (a device): a console that plays a pen against the pen SDK's
// WebSocket server. Usage: mono Pen.exe <ws url> <MAC> <dots file>
// It sends the hello [0xab 0xba, the 6 MAC bytes], then each line "x y page type pressure" of the
// dots file as an AFE_Dot packet [101][AFEDot_, 21 bytes little-endian], prints in hex each
// command the driver sends it, and closes when the file ends.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using WebSocketSharp;

static class Pen
{
    const byte AFE_Dot = 101;

    static int Main(string[] args)
    {
        if (args.Length != 3)
        {
            Console.Error.WriteLine("usage: mono Pen.exe <ws url> <MAC> <dots file>");
            return 2;
        }
        byte[] mac = args[1].Split(':', '-').Select(b => Convert.ToByte(b, 16)).ToArray();
        using (var ws = new WebSocket(args[0]))
        {
            ws.OnMessage += (s, e) => Console.WriteLine("command " + BitConverter.ToString(e.RawData).Replace("-", " "));
            ws.Connect();
            if (ws.ReadyState != WebSocketState.Open)
            {
                Console.Error.WriteLine("cannot connect to " + args[0]);
                return 1;
            }
            ws.Send(new byte[] { 0xab, 0xba }.Concat(mac).ToArray());
            foreach (string line in File.ReadLines(args[2]))
            {
                string[] f = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length < 5) continue;
                var pkt = new MemoryStream();
                var w = new BinaryWriter(pkt);
                w.Write(AFE_Dot);
                w.Write(ushort.Parse(f[0])); w.Write(ushort.Parse(f[1])); w.Write(uint.Parse(f[2]));
                w.Write((ushort)0); w.Write((ushort)0); w.Write((ushort)0); w.Write(0u); // book, reserved1
                w.Write(byte.Parse(f[3])); w.Write(ushort.Parse(f[4]));
                ws.Send(pkt.ToArray());
                Thread.Sleep(5);
            }
            Thread.Sleep(200);
            ws.Close();
        }
        return 0;
    }
}
