/*
 * PenCtrl is a lazily created, process-wide object that loads the native library xa.dll, binds its
 * numbered exports to delegates, and registers two managed callbacks. Through those callbacks the
 * library reports pen events and hands back bytes to be written to a pen. Host calls come in
 * through the public AF_/AFAP_ methods: commands go out through AF_DoAction or AF_APDoState, and
 * raw packets from a pen are fed into the library through AFAP_ReceivedData. Replies return on
 * AFECallbackImpl, which decodes each event struct at the native pointer, updates the per-pen
 * BLEDevice in connectedAPDevices (keyed by the numeric MAC) and forwards the result to the host
 * listener. Connection changes pass through _ConnectionStateChanged, which creates device entries,
 * tells the port listener and informs the library. Init runs through Instance, and the event
 * listener has to be set before the library raises events that reach iPenMsg.
 */
using BribeDor;
using BribeDor.Public;
using BribeDor.Public.ActStructure;
using LiteDB;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using evvoria;
using EvtStruct = BribeDor.Public.EvtStruct;

namespace BribeDor
{
    public class PenCtrl
    {
        /// <summary>
        /// Delegates bound in Init to library exports looked up by number; they stay null until the
        /// library has loaded.
        /// </summary>
        private BribeDorUtil._R1 AF_SetAFEDelegate;
        private BribeDorUtil._R2 AF_SetAFNotifyDataDelegate;
        private BribeDorUtil._R3 AF_ReceivedData;
        private BribeDorUtil._R4 AF_DoAction;

        private BribeDorUtil._R5 AF_APTest;
        private BribeDorUtil._R6 AF_APStartRouting;
        private BribeDorUtil._R7 AF_APStopRouting;
        private BribeDorUtil._R8 AF_APGetPenState;
        private BribeDorUtil._R9 AF_APAddPen;
        private BribeDorUtil._R10 AF_APRemovePen;
        private BribeDorUtil._R11 AF_APReset;
        private BribeDorUtil._R12 AF_APFree;
        private BribeDorUtil._R13 AF_APInit;
        private BribeDorUtil._R14 AF_APDoState;
        private BribeDorUtil._R15 AF_APGetVer;
        private BribeDorUtil._R16 AF_APWriteData;

        private BribeDorUtil._DR100 AFDirectDotInput;

        /// <summary>
        /// Raw export addresses from GetProcAddress, kept after Init binds them; exports 13 and up
        /// are held only in locals there.
        /// </summary>
        private System.IntPtr p1;
        private System.IntPtr p2;
        private System.IntPtr p3;
        private System.IntPtr p4;
        private System.IntPtr p5;
        private System.IntPtr p6;
        private System.IntPtr p7;
        private System.IntPtr p8;
        private System.IntPtr p9;
        private System.IntPtr p10;
        private System.IntPtr p11;
        private System.IntPtr p12;

        /// <summary>
        /// Signature the library calls for every pen event: a MAC id, the event type number, a
        /// pointer to the event struct and its byte size; the calling convention must match the
        /// native side.
        /// </summary>
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl, ThrowOnUnmappableChar = false)]
        unsafe public delegate void AFECallbackDelegate(ulong id, int t, byte* ptr, int size);

        /// <summary>
        /// Signature the library calls when it has bytes to send to the pen identified by id.
        /// </summary>
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public delegate void NotifyDataDelegate(ulong id, System.IntPtr dot, int len);

        /// <summary>
        /// The delegates whose function pointers are given to native code are stored in fields so
        /// the garbage collector cannot reclaim them while the library still holds the pointers.
        /// </summary>
        private NotifyDataDelegate notifyDataDeleg;
        private AFECallbackDelegate mAFECallbackDelegate;
        private Dictionary<string, AFPeripheralSetting> supportDeviceSetting;

        public TaskScheduler scheduler;

        /// <summary>
        /// Single shared instance; padlock guards its creation in Instance, and muobj serialises
        /// AF_APTest in AFAP_Init with AFAP_RemovePen.
        /// </summary>
        private static PenCtrl instance = null;
        private static readonly object padlock = new object();
        private static Object muobj = new Object();

        private StreamWriter sw = null;

        /// <summary>
        /// Transport flags. As initialised, Wi-Fi mode with the built-in server is on and router
        /// mode and the Wi-Fi client are off, so the router branches in AFAP_Init and
        /// NotifyDataDelegateImpl run only if these values are changed.
        /// </summary>
        private bool bAPRouterMode = false;
        private bool bWifiMode = true;
        private bool bWifiSelfImpl = true;
        private bool bWifiClient = false;

        /// <summary>
        /// One WSClient per pen id, filled and emptied by _ConnectionStateChanged only while
        /// bWifiClient is set; the raw-packet event forwards through it.
        /// </summary>
        private Dictionary<ulong, WSClient> wificonnectedpens = new Dictionary<ulong, WSClient>();

        /// <summary>
        /// LiteDB database and its "devices" collection, opened at the end of Init; the collection
        /// is passed to BLEDevice whenever offline offsets or counts are updated.
        /// </summary>
        private LiteDatabase gLiteDatabase;
        private ILiteCollection<evvoria.LiteDB.EntityDeviceInfo> gILiteCollectionDevices;

        private List<string> penList;

        // Take a look at this line! We map a PenInfo to a BLE Device  
        private ConcurrentDictionary<PenInfo, BLEDevice> connectedBLEDevices = new ConcurrentDictionary<PenInfo, BLEDevice>();

        private ConcurrentDictionary<string, PenInfo> currPeripherals;
        /// <summary>
        /// Per-pen state keyed by the MAC as a ulong from StringMac2Long. Entries are added on
        /// connect and only marked disconnected afterwards, because no shown code removes them.
        /// </summary>
        private ConcurrentDictionary<ulong, BLEDevice> connectedAPDevices = new ConcurrentDictionary<ulong, BLEDevice>();

        private List<PenInfo> connectedPenInfo = new List<PenInfo>();

        private AF_IPenEvent iPenMsg;
        private AF_IPenWriteDelegate iPenWriteDelegate;
        private AF_IPortMsg iPortMsg;
        private AF_IAFPenUpdaterReport iBribeDorUpdaterReport;

        private System.IntPtr pDll;

        /// <summary>
        /// Connection phases. On the custom BLE path the event callback moves BeforeInfo to
        /// AfterGetOffset to AfterGetStorageSpace to Ready as the dots-count, storage-size and
        /// version replies arrive.
        /// </summary>
        private enum InternalConnectStatus
        {
            InternalConnectStatusDisconnected,
            InternalConnectStatusTryConnect,
            InternalConnectStatusBLEConnectBeforeInfo, // custom BLE connect
            InternalConnectStatusAfterGetOffset,
            InternalConnectStatusAfterGetStorageSpace,
            InternalConnectStatusReady,
        }

        /// <summary>
        /// One phase shared by all pens. Data events are decoded only while it is Ready, and
        /// _ConnectionStateChanged, _ReceivedData and AF_DirectDotInput all force it to Ready.
        /// </summary>
        private InternalConnectStatus phaseConnect;

        private Boolean bInitDone = false;

        private byte[] defaultmac = new byte[6];
        private ulong deviceID = 0;

        /// <summary>
        /// The timer and the two byte counters are used only when ENABLE_TIMER_CHECK_PKT is true;
        /// AFAP_ReceivedData then starts the timer on the first packet.
        /// </summary>
        System.Threading.Timer timer;

        private int total_received;
        private int received_persec;

        private bool ENABLE_TIMER_CHECK_PKT = false;

        public bool isInit()
        {
            return bInitDone;
        }

        private static void MyBackgroundTask()
        {
            while (true)
            {
            }
        }

        public bool IsWifi()
        {
            return bWifiMode;
        }

        /// <summary>
        /// The library is loaded and its exports are bound only while pDll is zero, so a repeated
        /// Init re-runs only the part after the guard. A load failure returns early with bInitDone
        /// false, which makes the next Instance access try Init again.
        /// </summary>
        unsafe private void Init()
        {
            if (pDll == System.IntPtr.Zero)
            {
                pDll = BribeDorUtil.LoadLibrary("xa.dll");
                if (pDll == System.IntPtr.Zero)
                {
                    // Read the error code immediately after the failed load, before any other call
                    // can change it.
                    uint err = BribeDorUtil.GetLastError();
                    System.Console.WriteLine("dll err=" + err.ToString());
                    bInitDone = false;
                    return;
                }

                p1 = BribeDorUtil.GetProcAddress(pDll, 1);
                AF_SetAFEDelegate = (BribeDorUtil._R1)Marshal.GetDelegateForFunctionPointer(
                p1, typeof(BribeDorUtil._R1));

                p2 = BribeDorUtil.GetProcAddress(pDll, 2);
                AF_SetAFNotifyDataDelegate = (BribeDorUtil._R2)Marshal.GetDelegateForFunctionPointer(
                p2, typeof(BribeDorUtil._R2));

                p3 = BribeDorUtil.GetProcAddress(pDll, 3);
                AF_ReceivedData = (BribeDorUtil._R3)Marshal.GetDelegateForFunctionPointer(
                p3, typeof(BribeDorUtil._R3));

                p4 = BribeDorUtil.GetProcAddress(pDll, 4);
                AF_DoAction = (BribeDorUtil._R4)Marshal.GetDelegateForFunctionPointer(
                p4, typeof(BribeDorUtil._R4));

                p5 = BribeDorUtil.GetProcAddress(pDll, 5);
                AF_APTest = (BribeDorUtil._R5)Marshal.GetDelegateForFunctionPointer(
                p5, typeof(BribeDorUtil._R5));

                p6 = BribeDorUtil.GetProcAddress(pDll, 6);
                AF_APStartRouting = (BribeDorUtil._R6)Marshal.GetDelegateForFunctionPointer(
                p6, typeof(BribeDorUtil._R6));

                p7 = BribeDorUtil.GetProcAddress(pDll, 7);
                AF_APStopRouting = (BribeDorUtil._R7)Marshal.GetDelegateForFunctionPointer(
                p7, typeof(BribeDorUtil._R7));

                p8 = BribeDorUtil.GetProcAddress(pDll, 8);
                AF_APGetPenState = (BribeDorUtil._R8)Marshal.GetDelegateForFunctionPointer(
                p8, typeof(BribeDorUtil._R8));

                p9 = BribeDorUtil.GetProcAddress(pDll, 9);
                AF_APAddPen = (BribeDorUtil._R9)Marshal.GetDelegateForFunctionPointer(
                p9, typeof(BribeDorUtil._R9));

                p10 = BribeDorUtil.GetProcAddress(pDll, 10);
                AF_APRemovePen = (BribeDorUtil._R10)Marshal.GetDelegateForFunctionPointer(
                p10, typeof(BribeDorUtil._R10));

                p11 = BribeDorUtil.GetProcAddress(pDll, 11);
                AF_APReset = (BribeDorUtil._R11)Marshal.GetDelegateForFunctionPointer(
                p11, typeof(BribeDorUtil._R11));

                // Exports 13 to 16 and 100 are kept only as delegates; their addresses are not
                // stored in fields.
                System.IntPtr p13 = BribeDorUtil.GetProcAddress(pDll, 13);
                AF_APInit = (BribeDorUtil._R13)Marshal.GetDelegateForFunctionPointer(
                p13, typeof(BribeDorUtil._R13));

                System.IntPtr p14 = BribeDorUtil.GetProcAddress(pDll, 14);
                AF_APDoState = (BribeDorUtil._R14)Marshal.GetDelegateForFunctionPointer(
                p14, typeof(BribeDorUtil._R14));

                System.IntPtr p15 = BribeDorUtil.GetProcAddress(pDll, 15);
                AF_APGetVer = (BribeDorUtil._R15)Marshal.GetDelegateForFunctionPointer(
                p15, typeof(BribeDorUtil._R15));

                System.IntPtr p16 = BribeDorUtil.GetProcAddress(pDll, 16);
                AF_APWriteData = (BribeDorUtil._R16)Marshal.GetDelegateForFunctionPointer(
                p16, typeof(BribeDorUtil._R16));

                System.IntPtr p100 = BribeDorUtil.GetProcAddress(pDll, 100);
                AFDirectDotInput = (BribeDorUtil._DR100)Marshal.GetDelegateForFunctionPointer(
                p100, typeof(BribeDorUtil._DR100));

                // The field takes the delegate before its pointer is passed, so the instance
                // registered with the library stays reachable.
                notifyDataDeleg = this.NotifyDataDelegateImpl;
                AF_SetAFNotifyDataDelegate(Marshal.GetFunctionPointerForDelegate(notifyDataDeleg));

                mAFECallbackDelegate = this.AFECallbackImpl;
                System.IntPtr afeCallbackPtr = Marshal.GetFunctionPointerForDelegate(mAFECallbackDelegate);

                // This registration call takes the callback address as a 64-bit integer rather
                // than an IntPtr.
                AF_SetAFEDelegate(afeCallbackPtr.ToInt64());

                p12 = BribeDorUtil.GetProcAddress(pDll, 12);
                AF_APFree = (BribeDorUtil._R12)Marshal.GetDelegateForFunctionPointer(
                p12, typeof(BribeDorUtil._R12));
            }

            // Runs on every successful Init, after the callbacks are registered, so any event
            // raised during library setup already has a handler.
            AF_APInit();

            supportDeviceSetting = _Util.getSupportDeviceSetting();

            // Each Init resets the shared phase to Disconnected and starts a fresh peripheral map.
            phaseConnect = InternalConnectStatus.InternalConnectStatusDisconnected;

            currPeripherals = new ConcurrentDictionary<string, PenInfo>();

            bInitDone = true;

            // The database file path is relative, so it resolves against the process working
            // directory; LiteDB creates the file if it is missing.
            gLiteDatabase = new LiteDatabase(@"PenMulti.db");

            gILiteCollectionDevices = gLiteDatabase.GetCollection<evvoria.LiteDB.EntityDeviceInfo>("devices");
        }

        public void AFAP_RequestAllOfflineData(string mac)
        {
            // Pens not present in connectedAPDevices are ignored without any report to the caller.
            ulong maclong = Util.StringMac2Long(mac);
            if (connectedAPDevices.ContainsKey(maclong))
            {
                connectedAPDevices[maclong].requestAllOfflineData();
            }
        }

        public ulong AFAP_GetOfflineAvailableCnt(string mac)
        {
            // Returns 0 both for a known pen with nothing stored and for an unknown MAC, so
            // callers cannot tell the two apart from the value.
            ulong maclong = Util.StringMac2Long(mac);
            if (connectedAPDevices.ContainsKey(maclong))
            {
                return connectedAPDevices[maclong].getOfflineAvailableCnt();
            }
            return 0;
        }

        // Get ALL CONNECTED DEVICE at this moment.
        //
        public List<string> AFAP_GetAllConnectedDevice()
        {
            // Disconnected pens stay in connectedAPDevices, so the list is built by filtering on
            // state rather than by copying all keys.
            List<string> connectedMAC = new List<string>();

            foreach (BLEDevice bd in connectedAPDevices.Values)
            {
                if (bd.state == (int)AF_ConnectionState.Connected)
                {
                    connectedMAC.Add(Util.LongMac2String(bd.longmac));
                }
            }

            return connectedMAC;
        }

        public void NotifyDataDelegateImpl(ulong id, IntPtr ptr, int len)
        {
            // The native bytes are copied into a managed array first; the Wi-Fi path hands the
            // host this copy, keyed by the MAC string built from id.
            byte[] data = new byte[len];
            Marshal.Copy(ptr, data, 0, len);

            if (bWifiMode)
            {
                if (iPenWriteDelegate != null)
                {
                    string maclong = Util.LongMac2String(id);

                    iPenWriteDelegate.onWriteToPen(maclong, data, data.Length);
                }
            }
            else
            {
                // Router mode passes the original native pointer and length back into the library;
                // with neither mode active the data is dropped.
                if(bAPRouterMode) AF_APWriteData(id, ptr, len);
            }
        }

        private PenCtrl()
        {
            // The constructor is private so that every caller goes through Instance, which also
            // retries Init after a failure.
            Init();
        }

        private BLEDevice findBLEDeviceById(ulong id )
        {
            // Linear search of connectedPenInfo for the id, then a lookup of the matching BLE
            // device; null is returned when either step finds nothing.
            PenInfo penInfo = null;
            foreach (PenInfo pi in connectedPenInfo)
            {
                if (pi.id == id)
                {
                    penInfo = pi;
                    break;
                }
            }

            if (penInfo != null)
            {
                if (connectedBLEDevices.ContainsKey(penInfo))
                {
                    return connectedBLEDevices[penInfo];
                }
            }
            return null;
        }

        public static PenCtrl Instance
        {
            get
            {
                // Creation and the re-Init retry both happen inside the lock, so a slow library
                // load blocks every other Instance caller until it finishes.
                lock (padlock)
                {
                    if ( instance == null) {
                        instance = new PenCtrl();
                    } else
                    {
                        if (!instance.isInit()) instance.Init();
                    }
                    return instance;
                }
            }
        }

        //--------------------
        unsafe void AFECallbackImpl(ulong macid, int type, byte* ptr, int size)
        {
            // The MAC string is built once here and used as the key in every message sent to the
            // host for this event.
            AFE_EVENT_TYPE et = (AFE_EVENT_TYPE)type;

            string mac = Util.LongMac2String(macid);

            switch (et)
            {
                case AFE_EVENT_TYPE.AFE_RAWPKT_CSONLY:
                    {
                        // Raw packet bytes are copied out of native memory and sent over the pen's
                        // websocket client, if one exists for that id.
                        byte[] data = new byte[size];
                        Marshal.Copy((System.IntPtr)ptr, data, 0, size);

                        if(wificonnectedpens.ContainsKey(macid))
                        {
                            wificonnectedpens[macid].sendPkt(data);
                        }
                    }
                    break;

                case AFE_EVENT_TYPE.AFE_Dot:
                case AFE_EVENT_TYPE.AFE_GetVersion:
                case AFE_EVENT_TYPE.AFE_GetBattery:
                case AFE_EVENT_TYPE.AFE_GetStorageSize:
                case AFE_EVENT_TYPE.AFE_ClearStorage:
                case AFE_EVENT_TYPE.AFE_GetDotsCount:
                case AFE_EVENT_TYPE.AFE_GetDots:
                case AFE_EVENT_TYPE.AFE_CalibResult:
                case AFE_EVENT_TYPE.AFE_GetWorkingMode:
                case AFE_EVENT_TYPE.AFE_SetWorkingModeResult:
                case AFE_EVENT_TYPE.AFE_ReadOTASize:
                case AFE_EVENT_TYPE.AFE_UpdatingOTA:
                case AFE_EVENT_TYPE.AFE_UpdateFW:
                case AFE_EVENT_TYPE.AFE_UpdateFWProgress:
                    // Data events are decoded only once the shared phase is Ready; in the
                    // handshake phases below the same events just advance the phase.
                    if (phaseConnect == InternalConnectStatus.InternalConnectStatusReady)
                    {
                        // A pen the library reports data for but which is still marked
                        // Disconnected here triggers a fresh state query to the library.
                        if (connectedAPDevices.ContainsKey(macid))
                        {
                            if (connectedAPDevices[macid].state == (int)AF_ConnectionState.Disconnected)
                            {
                                AFAP_GetPenState(macid);
                            }
                        }

                        switch (et)
                        {
                            case AFE_EVENT_TYPE.AFE_Dot:
                                // Integer division gives the number of whole dot records. For
                                // example, a size of three records plus a few stray bytes yields
                                // three dots, and the extra bytes are ignored.
                                for (int i = 0; i < size / sizeof(EvtStruct.AFEDot_); i++)
                                {
                                    EvtStruct.AFEDot_ dot = ((EvtStruct.AFEDot_*)ptr)[i];
                                    // For offline dots the record's reserved1 value is stored
                                    // through the device as its current offset, so fetch progress
                                    // is kept in the database before the dot is forwarded.
                                    if ( dot.type == 2 ) //offline
                                    {
                                        if (connectedAPDevices.ContainsKey(macid))
                                        {
                                            connectedAPDevices[macid].updateOffset(gILiteCollectionDevices, (int)dot.reserved1);
                                        }
                                    }
                                    iPenMsg.OnReceivedMessage(mac, et, dot);
                                }
                                break;

                            case AFE_EVENT_TYPE.AFE_GetVersion:
                                // Reads the struct straight from the native pointer, so the
                                // library must supply at least sizeof(AFEGetVersion_) bytes for
                                // this event.
                                EvtStruct.AFEGetVersion_ afgetversion = *(EvtStruct.AFEGetVersion_*)ptr;
                                iPenMsg.OnReceivedMessage(mac, et, afgetversion);
                                break;

                            case AFE_EVENT_TYPE.AFE_GetBattery:
                                {
                                    IntPtr intPtrSA = new IntPtr(ptr);

                                    // The battery word is read through a byte copy because the
                                    // high byte carries the charge state and the low byte the
                                    // level.
                                    byte[] data2 = new byte[sizeof(EvtStruct.AFEGetBattery_)];
                                    Marshal.Copy(intPtrSA, data2, 0, sizeof(EvtStruct.AFEGetBattery_));

                                    // Worked cases: word 0x1050 gives charge status 1 and level
                                    // 0x50 (80); 0x1164 gives status 2 and level 0x64 (100);
                                    // 0x7FFF gives status 1; any other high byte gives status 0.
                                    UInt16 batteryWord = BitConverter.ToUInt16(data2, 0);

                                    int chargeStatus = 0;
                                    int level = batteryWord;
                                    if ((batteryWord & 0xFF00) == 0x1000)
                                    {
                                        chargeStatus = 1;
                                        level = batteryWord & 0xff;
                                    }
                                    else if ((batteryWord & 0xFF00) == 0x1100)
                                    {
                                        chargeStatus = 2;
                                        level = batteryWord & 0xff;
                                    }
                                    else if (batteryWord == 0x7fff)
                                    {
                                        chargeStatus = 1;
                                    }

                                    string sCharge = "";
                                    if (chargeStatus == 1) sCharge = "充電中";   //charging
                                    else if (chargeStatus == 2) sCharge = "已充飽"; //charged

                                    // The reported level is always the low byte of the word,
                                    // whatever branch ran above; for 0x7FFF that is 0xFF.
                                    level = batteryWord & 0xff;

                                    // A new struct carrying only the decoded level and charge
                                    // status is sent to the host, not the raw word.
                                    EvtStruct.AFEGetBattery_ e_ = new EvtStruct.AFEGetBattery_();
                                    e_.val = (byte)level;
                                    e_.status = (byte)chargeStatus;

                                    iPenMsg.OnReceivedMessage(mac, et, e_);
                                }
                                break;

                            case AFE_EVENT_TYPE.AFE_GetStorageSize:
                                {
                                    EvtStruct.AFEGetStorageSize_ e_ = *(EvtStruct.AFEGetStorageSize_*)ptr;
                                    iPenMsg.OnReceivedMessage(mac, et, e_);
                                }
                                break;

                            case AFE_EVENT_TYPE.AFE_ClearStorage:
                                {
                                    // After a storage clear, the pen's stored offset is reset to 0
                                    // in the devices collection before the host hears of it.
                                    EvtStruct.AFEClearStorage_ e_ = *(EvtStruct.AFEClearStorage_*)ptr;

                                    if (connectedAPDevices.ContainsKey(macid))
                                    {
                                        connectedAPDevices[macid].updateOffset(gILiteCollectionDevices, 0);
                                    }

                                    iPenMsg.OnReceivedMessage(mac, et, e_);
                                }
                                break;

                            case AFE_EVENT_TYPE.AFE_GetDotsCount:
                                {
                                    // The dots count is not forwarded to the host; the store type
                                    // and count go to the device, which works with the database
                                    // collection.
                                    EvtStruct.AFEGetDotsCount_ e_ = *(EvtStruct.AFEGetDotsCount_*)ptr;

                                    if ( connectedAPDevices.ContainsKey(macid))
                                    {
                                        connectedAPDevices[macid].offlineType = (BLEDevice.PEN_OFFLINE_STORETYPE)e_.type;
                                        connectedAPDevices[macid].afterFetchedCount(gILiteCollectionDevices, (int)e_.count);
                                    }
                                }
                                break;

                            case AFE_EVENT_TYPE.AFE_GetDots:
                                {
                                    EvtStruct.AFEGetDots_ e_ = *(EvtStruct.AFEGetDots_*)ptr;

                                    if (connectedAPDevices.ContainsKey(macid))
                                    {
                                        // Passed by ref, so onCreateOfflineData can change the
                                        // struct before the same value is sent to the host.
                                        connectedAPDevices[macid].onCreateOfflineData(ref e_);
                                    }

                                    iPenMsg.OnReceivedMessage(mac, et, e_);
                                }
                                break;

                            case AFE_EVENT_TYPE.AFE_ReadOTASize:
                                {
                                    // The size reply belongs to the OTA sequence that sendOTAFile
                                    // starts through requestOTASize, and it is handled only by the
                                    // pen's DataUpdater.
                                    EvtStruct.AFE_ReadOTASize_ e_ = *(EvtStruct.AFE_ReadOTASize_*)ptr;

                                    if (connectedAPDevices.ContainsKey(macid))
                                    {
                                        DataUpdater updater = connectedAPDevices[macid].dataUpdater;
                                        updater.dealOTASizeReceived(e_.size);
                                    }
                                }
                                break;

                            case AFE_EVENT_TYPE.AFE_SetWorkingModeResult:
                                {
                                    EvtStruct.AFE_SetWorkingModeResult_ e_ = *(EvtStruct.AFE_SetWorkingModeResult_*)ptr;

                                    // The pen answers with a single character: 'T' becomes
                                    // WokringModeChanged, 'F', 'A', 'B' and 'C' become error
                                    // statuses, and any other byte becomes StatusUnknown. For
                                    // example, 'A' is reported as StatusNoSpace.
                                    int result = e_.result;
                                    if (result == 'T')
                                    {
                                        e_.result = (byte)AFOTAUpdaterStatus.WokringModeChanged;
                                    }
                                    else if (result == 'F')
                                    {
                                        e_.result = (byte)AFOTAUpdaterStatus.StatusPktFormatErr;
                                    }
                                    else if (result == 'A')
                                    {
                                        e_.result = (byte)AFOTAUpdaterStatus.StatusNoSpace;
                                    }
                                    else if (result == 'B')
                                    {
                                        e_.result = (byte)AFOTAUpdaterStatus.StatusBatLowErr;
                                    }
                                    else if (result == 'C')
                                    {
                                        e_.result = (byte)AFOTAUpdaterStatus.StatusErrorModeErr;
                                    }
                                    else
                                    {
                                        e_.result = (byte)AFOTAUpdaterStatus.StatusUnknown;
                                    }

                                    iPenMsg.OnReceivedMessage(mac, et, e_);
                                }
                                break;

                            case AFE_EVENT_TYPE.AFE_UpdatingOTA:
                                {
                                    // Each page acknowledgement is reported to the updater, and
                                    // only a successful one writes the next packet, so OTA data is
                                    // sent one packet per acknowledgement.
                                    EvtStruct.AFEUpdatingOTA_ e_ = *(EvtStruct.AFEUpdatingOTA_*)ptr;
                                    if (connectedAPDevices.ContainsKey(macid))
                                    {
                                        DataUpdater updater = connectedAPDevices[macid].dataUpdater;
                                        updater.dealOTAProcessReceived(e_.page, (e_.success == 1), e_.errcode);
                                        if (e_.success == 1)
                                        {
                                            updater.writePkt();
                                        }
                                    }
                                }
                                break;

                            case AFE_EVENT_TYPE.AFE_CalibResult:
                                {
                                    EvtStruct.AFECalibResult_ e_ = *(EvtStruct.AFECalibResult_*)ptr;
                                    iPenMsg.OnReceivedMessage(mac, et, e_);
                                }
                                break;

                            case AFE_EVENT_TYPE.AFE_GetWorkingMode:
                                {
                                    EvtStruct.AFEGetWorkingMode_ e_ = *(EvtStruct.AFEGetWorkingMode_*)ptr;
                                    iPenMsg.OnReceivedMessage(mac, et, e_);
                                }
                                break;

                            case AFE_EVENT_TYPE.AFE_UpdateFW:
                                {
                                    EvtStruct.AFEUpdateFW_ e_ = *(EvtStruct.AFEUpdateFW_*)ptr;
                                    if (connectedAPDevices.ContainsKey(macid))
                                    {
                                        // Same character mapping as the working-mode result, plus
                                        // 'D' and 'G'. A 'T' leaves the received byte unchanged
                                        // before it is cast to the status passed to reportStatus.
                                        int res = e_.res;
                                        if (res == 'T')
                                        {
                                        }
                                        else if (res == 'F')
                                        {
                                            e_.res = (byte)AFOTAUpdaterStatus.StatusPktFormatErr;
                                        }
                                        else if (res == 'A')
                                        {
                                            e_.res = (byte)AFOTAUpdaterStatus.StatusNoSpace;
                                        }
                                        else if (res == 'B')
                                        {
                                            e_.res = (byte)AFOTAUpdaterStatus.StatusBatLowErr;
                                        }
                                        else if (res == 'C')
                                        {
                                            e_.res = (byte)AFOTAUpdaterStatus.StatusUpdateFWModeErr;
                                        }
                                        else if (res == 'D')
                                        {
                                            e_.res = (byte)AFOTAUpdaterStatus.StatusUpdateFWOTARangeErr;
                                        }
                                        else if (res == 'G')
                                        {
                                            e_.res = (byte)AFOTAUpdaterStatus.StatusUpdateFWOTAFileIllegalErr;
                                        }
                                        else
                                        {
                                            e_.res = (byte)AFOTAUpdaterStatus.StatusUnknown;
                                        }

                                        DataUpdater updater = connectedAPDevices[macid].dataUpdater;
                                        updater.reportStatus((AFOTAUpdaterStatus)e_.res, 0);
                                    }
                                }
                                break;

                            case AFE_EVENT_TYPE.AFE_UpdateFWProgress:
                                {
                                    EvtStruct.AFEUpdateFWProgress_ e_ = *(EvtStruct.AFEUpdateFWProgress_*)ptr;

                                    // Firmware-write progress goes to the pen's updater as an
                                    // FWWriteReport status carrying the progress value.
                                    DataUpdater updater = connectedAPDevices[macid].dataUpdater;
                                    updater.reportStatus(AFOTAUpdaterStatus.FWWriteReport, e_.progress);
                                }
                                break;
                        }
                    }
                    else if (phaseConnect == InternalConnectStatus.InternalConnectStatusBLEConnectBeforeInfo)
                    {
                        // Handshake outside Ready: each expected reply advances one phase and
                        // sends the next query. Any other event that arrives in these phases is
                        // dropped.
                        if (et == AFE_EVENT_TYPE.AFE_GetDotsCount)
                        {
                            phaseConnect = InternalConnectStatus.InternalConnectStatusAfterGetOffset;
                            BLEWriteCmd(AFA_ACTION_TYPE.AFA_GetStorageSize);
                        }
                    }
                    else if (phaseConnect == InternalConnectStatus.InternalConnectStatusAfterGetOffset)
                    {
                        if (et == AFE_EVENT_TYPE.AFE_GetStorageSize)
                        {
                            phaseConnect = InternalConnectStatus.InternalConnectStatusAfterGetStorageSpace;
                            BLEWriteCmd(AFA_ACTION_TYPE.AFA_GetVersion);
                        }
                    }
                    else if (phaseConnect == InternalConnectStatus.InternalConnectStatusAfterGetStorageSpace)
                    {
                        if (et == AFE_EVENT_TYPE.AFE_GetVersion)
                        {
                            phaseConnect = InternalConnectStatus.InternalConnectStatusReady;
                            // The version reply completes the handshake, and the pen is then
                            // reported as connected with an empty session id.
                            _ConnectionStateChanged(macid, (int)AF_ConnectionState.Connected, "");
                        }
                    }
                    break;

                case AFE_EVENT_TYPE.AFE_NotifyTimeout:
                    // Timeouts reach the host with a null payload, so the listener must accept
                    // null for this event type.
                    iPenMsg.OnReceivedMessage(mac, et, null);
                    break;

                case AFE_EVENT_TYPE.AFE_PenConnected:
                    // Library-raised connect and disconnect events use an empty session id, so a
                    // disconnect here takes effect only when the stored session id is also empty.
                    _ConnectionStateChanged(macid, (int)AF_ConnectionState.Connected, "");
                    break;

                case AFE_EVENT_TYPE.AFE_PenDisConnected:
                    _ConnectionStateChanged(macid, (int)AF_ConnectionState.Disconnected, "");
                    break;

                case AFE_EVENT_TYPE.AFE_APInit:
                    {
                    }
                    break;

                case AFE_EVENT_TYPE.AFE_GetDeviceName:
                    {
                    }
                    break;

                // These event types are accepted and deliberately ignored, as is any type not
                // listed.
                case AFE_EVENT_TYPE.AFE_AU1:
                case AFE_EVENT_TYPE.AFE_AU2:
                case AFE_EVENT_TYPE.AFE_GetBLEVersion:
                case AFE_EVENT_TYPE.AFE_DEvtBefDot:
                    break;
                default:
                    break;
            }
        }

        public bool AF_getDotsCount()
        {
            // These three helpers use the single-pen form of BLEWriteCmd and return false when no
            // pen is known.
            return BLEWriteCmd(AFA_ACTION_TYPE.AFA_GetDotsCount);
        }

        public bool AF_getBatteryInfo()
        {
            return BLEWriteCmd(AFA_ACTION_TYPE.AFA_GetBattery);
        }

        public bool AF_getStorageSize()
        {
            return BLEWriteCmd(AFA_ACTION_TYPE.AFA_GetStorageSize);
        }

        //
        //
        public bool AF_SetPenEventListener(AF_IPenEvent iPenEvent)
        {
            // A null listener is rejected with false and the previous listener is kept.
            if (iPenEvent != null)
            {
                iPenMsg = iPenEvent;
                return true;
            }
            return false;
        }

        public bool AF_SetPortMsgListener(AF_IPortMsg iPortMsg)
        {
            if (iPortMsg != null)
            {
                this.iPortMsg = iPortMsg;
                return true;
            }
            return false;
        }

        // Set Page Width / Height  
        //
        public bool AF_SetPaperSize(List<AFPaperSize> papersizes)
        {
            // Serialised sizes are joined in list order into one buffer, copied to unmanaged
            // memory for the SetPaperSize action on device 0, and freed once the call returns;
            // only a return code of 0 counts as success.
            if (papersizes == null || papersizes.Count == 0) return false;

            byte[] bytes = papersizes.First().getBytes();
            for (int i = 1; i < papersizes.Count; ++i)
            {
                byte[] papersizebytes = papersizes[i].getBytes();
                bytes = bytes.Concat(papersizebytes).ToArray();
            }
            IntPtr param2 = Marshal.AllocCoTaskMem(bytes.Length);
            Marshal.Copy(bytes, 0, param2, bytes.Length);

            IntPtr intptrmac = Marshal.AllocCoTaskMem(defaultmac.Length);
            Marshal.Copy(defaultmac, 0, intptrmac, defaultmac.Length);
            int ret = AF_DoAction(0, (int)AFA_ACTION_TYPE.AFA_SetPaperSize, param2, bytes.Length);
            Marshal.FreeCoTaskMem(param2);
            Marshal.FreeCoTaskMem(intptrmac);

            return (ret == 0);
        }


        private int customPaperSize()
        {
            // Builds a fixed two-entry paper table and returns the library's code unchanged
            // instead of a bool.
            AFPaperSize a0 = new AFPaperSize(1, 300, 1000, 4961, 1);
            AFPaperSize b0 = new AFPaperSize(301, 600, 4961, 7040, 2);

            byte[] bytes = a0.getBytes().Concat(b0.getBytes()).ToArray();

            IntPtr param2 = Marshal.AllocCoTaskMem(bytes.Length);
            Marshal.Copy(bytes, 0, param2, bytes.Length);

            IntPtr intptrmac = Marshal.AllocCoTaskMem(defaultmac.Length);
            Marshal.Copy(defaultmac, 0, intptrmac, defaultmac.Length);
            int ret = AF_DoAction(0, (int)AFA_ACTION_TYPE.AFA_SetPaperSize, param2, bytes.Length);
            Marshal.FreeCoTaskMem(param2);
            Marshal.FreeCoTaskMem(intptrmac);

            return ret;
        }

        private bool writeId(byte[] data)
        {
            if (data == null || data.Length == 0) return false;

            // Only the first ten bytes are sent; for example, a 16-byte id is cut to 10. The
            // method returns true for any non-empty input, whatever the library returns.
            byte[] bytes = new byte[data.Length > 10 ? 10 : data.Length];
            Array.Copy(data, 0, bytes, 0, bytes.Length);

            IntPtr param2 = Marshal.AllocCoTaskMem(bytes.Length);
            Marshal.Copy(bytes, 0, param2, bytes.Length);

            IntPtr intptrmac = Marshal.AllocCoTaskMem(defaultmac.Length);
            Marshal.Copy(defaultmac, 0, intptrmac, defaultmac.Length);
            int ret = AF_DoAction(0, (int)AFA_ACTION_TYPE.AFA_SetID, param2, bytes.Length);
            Marshal.FreeCoTaskMem(param2);
            Marshal.FreeCoTaskMem(intptrmac);

            return true;
        }

        private bool readId()
        {
            return BLEWriteCmd(AFA_ACTION_TYPE.AFA_GetID);
        }

        public bool AF_ClearDots()
        {
            return BLEWriteCmd(AFA_ACTION_TYPE.AFA_ClearStorage);
        }

        private bool BLEWriteCmd(AFA_ACTION_TYPE cmd)
        {
            // The loop only sends the command once: it returns after the first key, and the
            // command itself goes to device id 0. With no pen known the method returns false.
            foreach(var key in connectedAPDevices.Keys)
            {
                IntPtr intptrmac = Marshal.AllocCoTaskMem(defaultmac.Length);
                Marshal.Copy(defaultmac, 0, intptrmac, defaultmac.Length);
                int ret = AF_DoAction(0, (int)cmd, IntPtr.Zero, 0);
                Marshal.FreeCoTaskMem(intptrmac);

                // Only negative codes are logged, but only 0 counts as success, so a positive code
                // also makes the method return false.
                if (ret < 0)
                {
                    Console.WriteLine("FAIL COMMAND");
                }

                return (ret == 0);
            }
            return false;
        }

        private bool BLEWriteCmd(ulong deviceId, AFA_ACTION_TYPE cmd)
        {
            // Addressed to one pen by its numeric MAC, with no payload; it follows the same
            // 0-means-success rule.
            int ret = AF_DoAction(deviceId, (int)cmd, IntPtr.Zero, 0);
            
            if (ret < 0)
            {
                Console.WriteLine("FAIL COMMAND");
            }

            return (ret == 0);
        }

        public void requestOTAUpgradeStart(string mac)
        {
            ulong maclong = _Util.StringMac2Long(mac);
            if (connectedAPDevices.ContainsKey(maclong))
            {
                DataUpdater updater = connectedAPDevices[maclong].dataUpdater;

                // The length is sent as a 4-byte int in machine byte order. When DeviceSupport is
                // non-zero, 4 is subtracted first; for example, a 10240-byte file is announced as
                // 10236.
                int dataCount = updater.filedata.Length;
                if (updater.DeviceSupport != 0) dataCount -= 4;
                byte[] data = BitConverter.GetBytes(dataCount);

                IntPtr param2 = Marshal.AllocCoTaskMem(data.Length);
                Marshal.Copy(data, 0, param2, data.Length);
                int ret = AF_DoAction(maclong, (int)AFA_ACTION_TYPE.AFA_StartUpdateFW, param2, data.Length);

                Marshal.FreeCoTaskMem(param2);
            }
        }
        public void requestOTAWriteStart(string mac)
        {
            ulong maclong = _Util.StringMac2Long(mac);
            if (connectedAPDevices.ContainsKey(maclong))
            {
                DataUpdater updater = connectedAPDevices[maclong].dataUpdater;
                // The status is set before the first packet is written; later packets are driven
                // by AFE_UpdatingOTA acknowledgements in the event callback.
                updater.status = 3;
                updater.writePkt();
            }
        }

        public void AF_SetPenWriteDelegate(AF_IPenWriteDelegate iBribeDorWriteDelegate)
        {
            // No null check is made, unlike the event and port listener setters.
            this.iPenWriteDelegate = iBribeDorWriteDelegate;
        }

        public void AFAP_SetUpdaterListener(AF_IAFPenUpdaterReport iBribeDorUpdaterReport)
        {
            // CbDataUpdater reads this field from the singleton on every report, so setting it
            // after a pen connected still takes effect.
            this.iBribeDorUpdaterReport = iBribeDorUpdaterReport;
        }

        public void AFAP_ConnectionStateChanged(string macstring, int status, string sessionId)
        {
            // String MACs are converted to the same numeric key connectedAPDevices uses, and the
            // session id is kept for matching later disconnects.
            ulong macid = _Util.StringMac2Long(macstring);
            _ConnectionStateChanged(macid, status, sessionId);
        }
        public void _ConnectionStateChanged(ulong id, int status, string sessionId)
        {
            // All state changes are ignored until initialisation has succeeded.
            if (bInitDone)
            {
                if (status == (int)AF_ConnectionState.Connected)
                {
                    if (!connectedAPDevices.ContainsKey(id))
                    {
                        // Each pen's updater is wired to the current report listener and to the
                        // notify delegate, so OTA bytes leave through NotifyDataDelegateImpl.
                        DataUpdater updater = new DataUpdater(id, new CbDataUpdater(iBribeDorUpdaterReport), notifyDataDeleg);
                        BLEDevice device = BLEDevice.ByMac(id, updater, this);
                        // If another thread added the pen first, TryAdd fails and the indexer
                        // below uses the entry that won.
                        connectedAPDevices.TryAdd(id, device);
                    }

                    connectedAPDevices[id].setState((int)AF_ConnectionState.Connected);

                    // Any connect forces the shared phase to Ready for every pen, not just this
                    // one.
                    phaseConnect = InternalConnectStatus.InternalConnectStatusReady;
                    try
                    {
                        // A port listener that has already been disposed is tolerated so that the
                        // connect handling can still finish.
                        iPortMsg?.OnReceivedPortMessage(Util.LongMac2String(id), AFPortMsgType.PEN_CONNECTION_SUCCESS, null);
                    }
                    catch (ObjectDisposedException)
                    {
                    }

                    // A non-empty stored session id means the pen connected again without a
                    // matching disconnect, which is counted before the new id replaces it.
                    if (!(connectedAPDevices[id].wifiSessionId.Equals("")))
                    {
                        connectedAPDevices[id]._dbgval_countSameConnect++;
                        Console.WriteLine($"{Util.LongMac2String(connectedAPDevices[id].longmac)} {connectedAPDevices[id]._dbgval_countSameConnect}");
                    }
                    connectedAPDevices[id].wifiSessionId = sessionId;

                }
                else if (status == (int)AF_ConnectionState.Disconnected)
                {
                    // A disconnect applies only when its session id matches the stored one. For
                    // example, after connecting with "s1" and reconnecting with "s2", a late
                    // disconnect for "s1" is ignored.
                    if (connectedAPDevices.ContainsKey(id) && connectedAPDevices[id].wifiSessionId.Equals(sessionId))
                    {
                        connectedAPDevices[id].wifiSessionId = "";
                        connectedAPDevices[id].setState((int)AF_ConnectionState.Disconnected);
                        try
                        {
                            iPortMsg?.OnReceivedPortMessage(Util.LongMac2String(id), AFPortMsgType.PEN_DISCONNECTED, null);
                        }
                        catch (ObjectDisposedException)
                        {
                        }
                    }
                }

                if (bWifiClient)
                {
                    if (status == (int)AF_ConnectionState.Connected)
                    {
                        if (!wificonnectedpens.ContainsKey(id))
                        {
                            WSClient wscli = new WSClient(id);
                            wificonnectedpens.Add(id, wscli);
                            wscli.connect();
                        }
                    }
                    else if (status == (int)AF_ConnectionState.Disconnected)
                    {
                        if (wificonnectedpens.ContainsKey(id))
                        {
                            wificonnectedpens[id].disconnect();
                            wificonnectedpens.Remove(id);
                        }
                    }
                }

                // The library is always told of the change, including for a disconnect that was
                // ignored above.
                AF_APDoState(id, status, IntPtr.Zero);
            }
        }

        private void DeviceFound(ulong addrlong, string macaddress, string name)
        {
            // The JSON payload carries the MAC string, device name and numeric MAC; iPortMsg must
            // already be set, because it is called without a null check.
            JObject obj = new JObject();
            obj.Add(new JProperty("macaddr", macaddress));
            obj.Add(new JProperty("name", name));
            obj.Add(new JProperty("maclong", addrlong));
            iPortMsg.OnReceivedPortMessage(Util.LongMac2String(addrlong), AFPortMsgType.FIND_DEVICE, obj.ToString());
        }

        unsafe public bool AF_getDeviceName()
        {
            bool ret;
            if (connectedPenInfo != null && connectedPenInfo.Count > 0)
            {
                ret = true;
                // ASCII encoding turns characters outside ASCII into '?'. The name buffer is freed
                // right after OnReceivedMessage returns, so the listener must copy the bytes
                // during the call.
                byte[] name = Encoding.ASCII.GetBytes(connectedPenInfo[0].customName);
                IntPtr data = Marshal.AllocHGlobal(name.Length);
                Marshal.Copy(name, 0, data, name.Length);
                EvtStruct.AFEGetDeviceName_ taf = new EvtStruct.AFEGetDeviceName_()
                {
                    Len = (UInt16)name.Length,
                    DeviceName = (byte*)data
                };
                // Reported under the fixed MAC string shown rather than a pen's own MAC.
                iPenMsg.OnReceivedMessage("000000000000", AFE_EVENT_TYPE.AFE_GetDeviceName, taf);
                Marshal.FreeHGlobal(data);
            }
            else
            {
                ret = false;
            }
            return ret;
        }

        public bool AF_getFWInfo()
        {
            return BLEWriteCmd(AFA_ACTION_TYPE.AFA_GetVersion);
        }

        public int AFAP_free()
        {
            if (pDll != IntPtr.Zero)
            {
                // Releases library state, stops the websocket server and disposes the database;
                // pDll and bInitDone are not cleared, and -1 is returned on every path.
                if ( AF_APFree != null )
                {
                    AF_APFree();
                }

                if ( WSServer.Instance.mWebSocketServer != null )
                    WSServer.Instance.mWebSocketServer.Stop();
                gLiteDatabase?.Dispose();
            }

            return -1;
        }

        public bool AF_getDots(uint Offset, uint count)
        {
            // Offset and count are serialised by AFAGetDots and sent to device 0; only a return
            // code of 0 counts as success.
            AFAGetDots getDots = new AFAGetDots();
            getDots.offset = Offset;
            getDots.count = count;
            byte[] bytes = getDots.getBytes();

            IntPtr param2 = Marshal.AllocCoTaskMem(bytes.Length);
            Marshal.Copy(bytes, 0, param2, bytes.Length);
            IntPtr intptrmac = Marshal.AllocCoTaskMem(defaultmac.Length);
            Marshal.Copy(defaultmac, 0, intptrmac, defaultmac.Length);

            int ret = AF_DoAction(0, (int)AFA_ACTION_TYPE.AFA_GetDots, param2, bytes.Length);
            Marshal.FreeCoTaskMem(param2);
            Marshal.FreeCoTaskMem(intptrmac);
            return ret == 0;
        }

        public int AFAP_Init(int port = 8080)
        {
            // In Wi-Fi mode only the built-in websocket server is started, on the given port (8080
            // by default), and bInitDone is left unchanged.
            if ( bWifiMode )
            {
                if ( bWifiSelfImpl )
                {
                    WSServer.Instance.Init(port);
                }
            } else
            {
                if (bAPRouterMode)
                {
                    if (AF_APTest != null)
                    {
                        EvtStruct.AFEAPInit_ afinit;
                        // AF_APTest runs under muobj so it cannot overlap AFAP_RemovePen; a return
                        // of 0 marks initialisation done.
                        lock (muobj)
                        {
                            int retvalue = AF_APTest();

                            afinit = new EvtStruct.AFEAPInit_()
                            {
                                retcode = retvalue
                            };

                            if (afinit.retcode == 0)
                            {
                                bInitDone = true;
                            }
                        }

                        // The test result is reported outside the lock as an AFE_APInit event with
                        // a MAC of 0; the method itself returns 0 either way.
                        iPenMsg.OnReceivedMessage(Util.LongMac2String(0), AFE_EVENT_TYPE.AFE_APInit, afinit);
                    }
                }
            }

            return 0;
        }

        public string AF_APGetRouterVer()
        {
            // Exactly 20 bytes are copied from the pointer the library returns and converted
            // through ByteArrayToString.
            IntPtr intPtr = AF_APGetVer(0);
            byte[] vers = new byte[20];
            Marshal.Copy(intPtr, vers, 0, vers.Length);
            return _Util.ByteArrayToString(vers);
        }

        public int AFAP_GetFirmwareVer(string mac)
        {
            UInt64 id = _Util.StringMac2Long(mac);
            bool ret = BLEWriteCmd(id, AFA_ACTION_TYPE.AFA_GetVersion);
            // Success returns 0 and failure -1.
            return ret?0:-1;
        }

        public int AFAP_Reset()
        {
            AF_APReset();
            return 0;
        }

        //---------------------------WIFI
        //---------------------------WIFI

        public int AFAP_GetPenState(UInt64 mac)
        {
            // Returns the library's raw state code for the given numeric MAC.
            int v_ = AF_APGetPenState(mac);
            return v_;
        }

        public int AFAP_StartRouting()
        {
            // Routing start and stop, add and remove return the library's codes unchanged after
            // logging them.
            int v_ = AF_APStartRouting();

            Console.WriteLine("AF_APStartRouting=" + v_.ToString());

            return v_;
        }

        public int AFAP_StopRouting()
        {
            int v_ = AF_APStopRouting();
            
            Console.WriteLine("AF_APStopRouting=" + v_.ToString());
		    
		    return v_;
        }

        public int AFAP_AddPen(string mac)
	    {
            ulong macVal = _Util.StringMac2Long(mac);
		    
		    int v_ = AF_APAddPen(macVal);

            Console.WriteLine("AFAP_AddPen=" + v_.ToString());

            return v_;
        }

        public int AFAP_RemovePen(string mac)
        {
            // In Wi-Fi mode the pen's websocket session is closed and 0 is returned; otherwise the
            // library removes the pen and its code is returned.
            lock (muobj)
            {
                int v_ = 0;
                UInt64 macVal = _Util.StringMac2Long(mac);

                if ( bWifiMode )
                {
                    WSServer.Instance.disconnectDevice(macVal);
                } else
                {
                    v_ = AF_APRemovePen(macVal);
                    Console.WriteLine("AFAP_RemovePen=" + v_.ToString());
                }

                return v_;
            }
        }

        public int AFAP_DeleteOfflineData(string mac)
        {
            UInt64 id = _Util.StringMac2Long(mac);
            // These wrappers turn the per-pen command result into 0 for success and -1 for
            // failure.
            bool ret = BLEWriteCmd(id, AFA_ACTION_TYPE.AFA_ClearStorage);
            return ret ? 0 : -1;
        }

        public int AFAP_GetBattery(string mac)
        {
            UInt64 id = _Util.StringMac2Long(mac);
            bool ret = BLEWriteCmd(id, AFA_ACTION_TYPE.AFA_GetBattery);
            return ret ? 0 : -1;
        }

        public int AFAP_GetDotsCount(string mac)
        {
            UInt64 id = _Util.StringMac2Long(mac);
            bool ret= BLEWriteCmd(id,AFA_ACTION_TYPE.AFA_GetDotsCount);
            return ret ? 0 : -1;
        }

        public int AFAP_RequestDotsRange(string mac, uint offset, uint count)
        {
            UInt64 maclong = _Util.StringMac2Long(mac);
           
            AFAGetDots getDots = new AFAGetDots();
            getDots.offset = offset;
            getDots.count = count;
            byte[] bytes = getDots.getBytes();

            IntPtr param2 = Marshal.AllocCoTaskMem(bytes.Length);
            Marshal.Copy(bytes, 0, param2, bytes.Length);

            // Unlike the wrappers above, this returns the library's raw code for the range
            // request.
            int ret = AF_DoAction(maclong, (int)AFA_ACTION_TYPE.AFA_GetDots, param2, bytes.Length);
            Marshal.FreeCoTaskMem(param2);

            return ret;
        }

        public void Start()
        {
            // Counters are reset before the timer exists; the timer callback fires every 100 ms,
            // so each printed figure covers only the previous 100 ms.
            Interlocked.Exchange(ref received_persec, 0);
            Interlocked.Exchange(ref total_received, 0);
            timer = new System.Threading.Timer(_ => printReceiveRate());
            restartTimer();
        }

        void printReceiveRate()
        {
            // The window count is read and then zeroed, and the running total is printed alongside
            // it.
            int persec = received_persec;
            Interlocked.Exchange(ref received_persec, 0);
            Console.WriteLine(String.Format("total={0} byte/s={1}", total_received, persec));
        }

        void restartTimer()
        {
            timer.Change(TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(100));
        }


        public int AFAP_ReceivedData(string mac, int len, byte[] pkt)
        {
            // Rate counting is active only while the flag is set; the timer is created lazily on
            // the first counted packet.
            if (ENABLE_TIMER_CHECK_PKT)
            {
                if (timer == null) Start();

                Interlocked.Add(ref total_received, len);
                Interlocked.Add(ref received_persec, len);
            }

            // The MAC string is turned into bytes by _Util.StringToByteArray before the packet is
            // passed to the library.
            byte[] pmac = _Util.StringToByteArray(mac);

            return _ReceivedData(pmac, len, pkt);
        }

        private int _ReceivedData(byte[] mac, int len, byte[] pkt)
        {
            // Any inbound packet opens the event gate by setting the shared phase to Ready.
            phaseConnect = InternalConnectStatus.InternalConnectStatusReady;

            IntPtr lpsrc = Marshal.AllocHGlobal(mac.Length);
            Marshal.Copy(mac, 0, lpsrc, mac.Length);

            IntPtr lpsrc2 = Marshal.AllocHGlobal(pkt.Length);
            Marshal.Copy(pkt, 0, lpsrc2, pkt.Length);

            // The library is given len, not pkt.Length, so len must not exceed the packet length;
            // both unmanaged buffers are freed once the call returns.
            int retint = AF_ReceivedData(lpsrc, len, lpsrc2);

            Marshal.FreeHGlobal(lpsrc);
            Marshal.FreeHGlobal(lpsrc2);

            sw?.WriteLine(Util.ByteArrayToString(mac));

            // The MAC bytes are turned back into the numeric key so the pen's BLEDevice also sees
            // the raw packet.
            ulong mac2 = Util.StringMac2Long(Util.ByteArrayToString(mac));
            if (connectedAPDevices.ContainsKey(mac2))
            {
                connectedAPDevices[mac2].onReceivedRaw(pkt);
            }
            
            return retint;
        }

        // wait until receivedPacket is really seen in dll
        public bool waitidle()
        {
            // Busy-polls the library until AF_APDoState(0, 0) returns 0, with no sleep or timeout,
            // so the calling thread stays occupied until then.
            while (AF_APDoState(0, 0, IntPtr.Zero) != 0)
            {

            }
            return true;
        }

        //---------------------------WIFI
        //---------------------------WIFI
        //
        public void AF_DirectDotInput(ulong deviceId, int x, int y, int page, int type, int pr)
        {
            // Coordinates go straight to export 100 when it is bound, and the phase is set to
            // Ready whether it is bound or not.
            if (AFDirectDotInput != null) AFDirectDotInput(deviceId, x, y, page, type, pr);
            phaseConnect = InternalConnectStatus.InternalConnectStatusReady;
        }

        private void requestOTASize(ulong lmac)
        {
            // The reply arrives as AFE_ReadOTASize in the event callback and is passed to the
            // pen's DataUpdater.
            int ret = AF_DoAction(lmac, (int)AFA_ACTION_TYPE.AFA_GetOTASize, IntPtr.Zero, 0);
        }

        public void requestSetWorkingModeOTA(string mac)
        {
            // The public mode requests map onto requestWorkingMode codes 5, 2, 3, 1 and 4.
            requestWorkingMode(mac, 5);
        }

        public void requestSetWorkingModeCalib(string mac)
        {
            requestWorkingMode(mac, 2);
        }

        public void requestStartCalib(string mac)
        {
            requestWorkingMode(mac, 3);

        }

        public void requestSetWorkingModeNormal(string mac)
        {
            requestWorkingMode(mac, 1);
        }

        public void requestGetWorkingMode(string mac)
        {
            requestWorkingMode(mac, 4);
        }

        private void requestWorkingMode(string mac,int mode)
        {
            // Codes 1 to 3 send WorkingMode enum values, codes 4 and 5 send the literal states
            // shown, and code 6 issues action 14; any other code sends nothing.
            UInt64 maclong = _Util.StringMac2Long(mac);
            if (mode == 1)
            {
                AF_APDoState(maclong, (int)AFASetWorkingMode.WorkingMode.Normal, IntPtr.Zero);
            }
            else if ( mode == 2 )
            {
                AF_APDoState(maclong, (int)AFASetWorkingMode.WorkingMode.Calib, IntPtr.Zero);
            }
            else if (mode == 3)
            {
                AF_APDoState(maclong, (int)AFASetWorkingMode.WorkingMode.StartCalib, IntPtr.Zero);
            }
            else if ( mode == 4 )
            {
                AF_APDoState(maclong, 6, IntPtr.Zero);
            }
            else if (mode == 5)
            {
                AF_APDoState(maclong, 7, IntPtr.Zero);
            }
            else if (mode == 6)
            {
                //do request ota
                int ret = AF_DoAction(maclong, 14, IntPtr.Zero, 0);
            }
        }

        public void sendOTAFile(string mac,byte[] bytes)
        {
            // Unknown pens are ignored. Otherwise the updater is reset, given the file and status
            // 2, and then the size request starts the OTA exchange.
            UInt64 maclong = _Util.StringMac2Long(mac);
            if (connectedAPDevices.ContainsKey(maclong))
            {
                DataUpdater updater = connectedAPDevices[maclong].dataUpdater;
                updater.reset();
                updater.status = 2;
                updater.filedata = bytes;

                requestOTASize(maclong);
            }
        }

        /// <summary>
        /// Adapts DataUpdater status reports to the host's updater listener.
        /// </summary>
        internal class CbDataUpdater : IDataUpdater
        {
            private AF_IAFPenUpdaterReport iBribeDorUpdaterReport;
            public CbDataUpdater(AF_IAFPenUpdaterReport iBribeDorUpdaterReport)
            {
                this.iBribeDorUpdaterReport = iBribeDorUpdaterReport;
            }

            public void reportStatus(UInt64 id, BLEDataSessionStatus status, int progress)
            {

                AFOTAUpdaterStatus s = AFOTAUpdaterStatus.WriteOTAReady;
                // The host may set its listener after the pen first connected.
                iBribeDorUpdaterReport = PenCtrl.Instance.iBribeDorUpdaterReport;
                // AfterSetURL is reported as WriteOTAReady with progress 0; any other status is
                // cast by its numeric value, so the two enums must share values for those cases.
                if (status == BLEDataSessionStatus.AfterSetURL) { 
                    s = AFOTAUpdaterStatus.WriteOTAReady;
                    iBribeDorUpdaterReport.onStatus(id, s, 0);
                }
                else
                {
                    iBribeDorUpdaterReport.onStatus(id, (AFOTAUpdaterStatus)status, progress);
                }
            }
            /// <summary>
            /// Intentionally empty: a timeout after a write produces no report.
            /// </summary>
            public void timeoutAfterWrited()
            {
            }
        }

    }

}
