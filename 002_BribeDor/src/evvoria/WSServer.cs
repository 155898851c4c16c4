/*
 * Runs a WebSocket server in which each client connection is an Echo session tied to a device MAC.
 * A session learns its MAC from an eight-byte greeting, reports the connection to PenCtrl, and
 * forwards later frames to PenCtrl as device data. It also pings the client every second and
 * reports the disconnection when it closes. WSServer is the singleton that starts the server and,
 * registered as PenCtrl's write delegate, routes outgoing data to every open session carrying a
 * given MAC.
 */
using BribeDor;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace evvoria
{
    class Echo : WebSocketBehavior
    {
        /// <summary>
        /// Numeric MAC parsed from the greeting; until a greeting arrives it stays 0, and data
        /// frames are forwarded under the MAC built from that 0.
        /// </summary>
        public ulong id = 0;
        public string macstring = "unknown";
        System.Threading.Tasks.Task timerTask = null;
        /// <summary>
        /// Set by OnClose; it ends pingLoop and makes WSServer skip this session when sending or
        /// disconnecting.
        /// </summary>
        public bool bClose = false;
        int pingFailTimes = 0;
        static int _number = 0;
        static Random random = new Random();
        string _name;
        /// <summary>
        /// Builds a string of random upper-case letters and digits; OnMessage uses it as the
        /// connection id when the session has none.
        /// </summary>
        public string RandomString(int length)
        {
            return new string(Enumerable.Repeat(
              "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789",
              length)
              .Select(s => s[random.Next(s.Length)])
              .ToArray());
        }

        public void sendData(byte[] data)
        {
            try
            {
                this.Send(data);
            }
            catch (System.Exception e)
            {
            }
        }

        protected override void OnMessage(
          WebSocketSharp.MessageEventArgs e)
        {
            // Greeting frames start with 0xab 0xba and hold at least eight bytes; only a frame of
            // exactly eight bytes updates the MAC, so longer ones reuse the last MAC.
            if (e.RawData.Length >= 8 && e.RawData[0] == 0xab && e.RawData[1] == 0xba)
            {
                if (e.RawData.Length == 8)
                {
                    macstring = _Util.ByteArrayToString(e.RawData.Skip(2).ToArray());
                    id = _Util.StringMac2Long(macstring);
                }
                string idstr;
                if (this.ID == null) idstr = RandomString(100);
                else idstr = this.ID;
                // A greeting followed by 0xdc 0xec is only logged, and the method returns before
                // any connection report.
                if (e.RawData.Length >= 10 && e.RawData[8] == 0xdc && e.RawData[9] == 0xec)
                {
                    Console.WriteLine(macstring + " received close ");
                    return;
                }
                // Every other greeting-prefixed frame reports Connected, so a repeated greeting
                // reports it again.
                BribeDor.PenCtrl.Instance.AFAP_ConnectionStateChanged(macstring, (int)BribeDor.AF_ConnectionState.Connected, idstr);
                Console.WriteLine(macstring + " found");
            }
            else
            {
                // Rebuilds the MAC bytes from id, high byte first on a little-endian host, the
                // same way WSClient.connect builds its greeting.
                byte[] macbyte = BitConverter.GetBytes(id).Take(6).Reverse().ToArray();
                string mac = _Util.ByteArrayToString(macbyte);
                BribeDor.PenCtrl.Instance.AFAP_ReceivedData(mac, e.RawData.Length, e.RawData);
            }
        }

        public string Prefix
        {
            get
            {
                return _prefix;
            }

            // A null or empty value falls back to "anon#".
            set
            {
                _prefix = !value.IsNullOrEmpty() ? value : "anon#";
            }
        }

        string _prefix;

        private string getName()
        {
            string name = Context.QueryString["name"];
            return !name.IsNullOrEmpty() ? name : _prefix + getNumber();
        }

        static int getNumber()
        {
            return System.Threading.Interlocked.Increment(ref _number);
        }

        protected override void OnOpen()
        {
            // Clears bClose for this session and starts the ping loop on a pool thread.
            bClose = false;
            timerTask = System.Threading.Tasks.Task.Run(() => pingLoop());
        }

        private void pingLoop()
        {
            // Pings once a second; any success clears the failure count, and the third failure in
            // a row closes the socket. The loop keeps running until OnClose sets bClose.
            while (!bClose)
            {
                bool pong = Context.WebSocket.Ping();
                if (pong == false)
                {
                    pingFailTimes++;
                    Console.WriteLine(macstring + " ping false " + pingFailTimes);
                }
                else
                    pingFailTimes = 0;

                if (pingFailTimes > 2)
                {
                    //通知断开连接and取消定时查询
                    Console.WriteLine(macstring + " timeout");

                    Context.WebSocket.Close();
                }
                System.Threading.Thread.Sleep(1000);
            }
        }


        protected override void OnClose(CloseEventArgs e)
        {
            bClose = true;
            // Reports Disconnected under the numeric id and this session's ID, which matches the
            // id sent with Connected unless that one came from RandomString.
            PenCtrl.Instance._ConnectionStateChanged(id, (int)AF_ConnectionState.Disconnected, this.ID);
            Console.WriteLine(macstring + " OnClose");
        }
    }


    sealed class WSServer : AF_IPenWriteDelegate
    {
        static WSServer instance = null;
        public System.Threading.Tasks.Task taskSrv = null;
        public WebSocketServer mWebSocketServer = null;

        /// <summary>
        /// Created on first access; later accesses return the same instance.
        /// </summary>
        public static WSServer Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new WSServer();
                }
                return instance;
            }
        }

        WSServer() { }
        /// <summary>
        /// Only the first call acts, since it sets taskSrv; it registers this object as PenCtrl's
        /// pen-write delegate before the server exists.
        /// </summary>
        public void Init(int port)
        {
            if (taskSrv == null)
            {
                BribeDor.PenCtrl.Instance.AF_SetPenWriteDelegate(this);
                taskSrv = System.Threading.Tasks.Task.Factory.StartNew(() =>
                {
                    // mWebSocketServer is assigned inside the task, so it stays null until the
                    // task has run, and findPenById, disconnectDevice and onWriteToPen all need
                    // it.
                    mWebSocketServer = new WebSocketServer(port);
                    mWebSocketServer.AddWebSocketService<Echo>("/Echo");
                    // KeepClean false stops the server from removing inactive sessions on its own;
                    // each session's ping loop handles liveness instead.
                    mWebSocketServer.KeepClean = false;
                    mWebSocketServer.ReuseAddress = true;
                    // Only Fatal log entries reach the console.
                    mWebSocketServer.Log.Output = (data, path) =>
                    {
                        if (data.Level == LogLevel.Fatal)
                        {
                            Console.WriteLine("c_{0} {1}", data.ToString(), path);
                        }
                    };
                    mWebSocketServer.Start();

                    Console.WriteLine("start server port" + port);
                });
            }
        }

        /// <summary>
        /// Searches only the first host, which is /Echo, the one service Init adds; returns the
        /// first session with a matching id, or null.
        /// </summary>
        private Echo findPenById(ulong id)
        {
            WebSocketSessionManager ss = mWebSocketServer.WebSocketServices.Hosts.First().Sessions;
            IEnumerable<IWebSocketSession> list = ss.Sessions;
            foreach (var item in list)
            {
                Echo e = (Echo)item;
                if (e.id == id)
                {

                    return e;
                }
            }
            return null;
        }

        public void disconnectDevice(ulong id)
        {
            Echo e = findPenById(id);
            // Skips a session already flagged closed and closes the match through the session
            // manager by its session ID.
            if (e != null && !e.bClose)
            {
                WebSocketSessionManager ss = mWebSocketServer.WebSocketServices.Hosts.First().Sessions;
                ss.CloseSession(e.ID);
            }
        }

        /// <summary>
        /// Sends to every open session whose id equals the parsed MAC, so duplicate connections for
        /// one MAC all receive the data.
        /// </summary>
        public void onWriteToPen(string strmac, byte[] data, int len)
        {
            ulong mac = _Util.StringMac2Long(strmac);
            WebSocketSessionManager ss = mWebSocketServer.WebSocketServices.Hosts.First().Sessions;
            IEnumerable<IWebSocketSession> list = ss.Sessions;
            foreach (var item in list)
            {
                Echo e = (Echo)item;
                if (e.id == mac && !e.bClose)
                {
                    e.sendData(data);
                }
            }
        }
    }
}
