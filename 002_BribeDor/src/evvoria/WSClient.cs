/*
 * Opens a WebSocket client for one MAC, announces that MAC with a greeting when the socket opens,
 * and hands every received frame to PenCtrl. connect must run before sendPkt or disconnect,
 * because connect creates mWebSocket.
 */
using BribeDor;
using System;
using System.Linq;
using System.Text;
using WebSocketSharp;
using System.Runtime.InteropServices;

namespace evvoria
{
    class WSClient
    {
        public WebSocket mWebSocket;
        ulong mac;
        public WSClient(ulong mac)
        {
            this.mac = mac;
        }

        public void sendPkt(byte[] pkt)
        {
            if (mWebSocket.IsAlive)
                mWebSocket.Send(pkt);
        }

        public void disconnect()
        {
            if (mWebSocket.IsAlive)
                mWebSocket.Close();
        }

        public void connect()
        {
            // Keeps the low six bytes and reverses them, so on a little-endian host 0x1A2B3C4D5E6F
            // is sent as 1A 2B 3C 4D 5E 6F.
            byte[] macbyte = BitConverter.GetBytes(mac).Take(6).Reverse().ToArray();
            mWebSocket = new WebSocket(_Util.WSServerPath);
            mWebSocket.OnOpen += (sender, e) =>
            {
                byte[] acBy = { 0xab, 0xba };

                // The eight-byte greeting, 0xab 0xba followed by the MAC, is the form
                // Echo.OnMessage in WSServer accepts to set its session id.
                byte[] firstmsg = acBy.Concat(macbyte).ToArray();
                mWebSocket.Send(firstmsg);
            };



            mWebSocket.OnMessage += (sender, e) =>
            {

                IntPtr buffer = Marshal.AllocHGlobal(e.RawData.Length);
                Marshal.Copy(e.RawData, 0, buffer, e.RawData.Length);
                BribeDor.PenCtrl.Instance.NotifyDataDelegateImpl(mac, buffer, e.RawData.Length);
                // The buffer is freed as soon as the call returns, so the receiver must copy the
                // data rather than keep the pointer.
                Marshal.FreeHGlobal(buffer);
                Console.WriteLine(e.Data);

            };

            mWebSocket.OnError += (sender, e) =>
            {
                var msg = "[WebSocket Error] {0}";
                Console.WriteLine(msg, e.Message);
            };

            mWebSocket.OnClose += (sender, e) =>
            {
                var msg = "[WebSocket Close ({0})] {1}";
                Console.WriteLine(msg, e.Code, e.Reason);
            };



            // websocket-sharp's Connect blocks until the handshake succeeds or fails.
            mWebSocket.Connect();
        }
    }
}
