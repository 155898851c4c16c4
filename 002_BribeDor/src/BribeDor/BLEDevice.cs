/*
 * Tracks one pen, keyed by its 64-bit MAC, through connection, settling and offline-data download,
 * and keeps a per-pen record of downloadable dot ranges in a LiteDB collection. On connect,
 * setState starts a settle timer that incoming raw data keeps pushing back; once data is quiet,
 * onSettled asks the pen controller for its dot count. afterFetchedCount folds that count into the
 * stored sections and, once per connection, starts the download. syncNext requests one section at
 * a time, and onCreateOfflineData moves on to the next section as each one finishes, rewriting
 * progress to cover all sections. PenInfo holds naming and settings data for a pen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SymeTo.LiteDB;
using evvoria;
using evvoria.LiteDB;

namespace BribeDor
{
    /// <summary>
    /// Instances come from ByMac. The pen controller is held only through a weak reference, so each
    /// use first checks that it is still alive and skips the call if it is not.
    /// </summary>
    class BLEDevice
    {
        public DataUpdater dataUpdater;
        public UInt64 longmac;
        /// <summary>
        /// Holds an AF_ConnectionState value as an int; setState compares it against Connected and
        /// Disconnected.
        /// </summary>
        public int state;
        public int _dbgval_countSameConnect = 0;
        public string wifiSessionId;

        public EntityDeviceInfo mEntityDeviceInfo;

        public EntitySectionCollection mEntitySectionCollection;
        public EntitySection curOfflineSection;

        public PEN_OFFLINE_STORETYPE offlineType = PEN_OFFLINE_STORETYPE.PenOfflineModeOfflineOnly;

        /// <summary>
        /// 1 while a range request sent by syncNext is outstanding, 0 otherwise;
        /// requestAllOfflineData does nothing while it is 1.
        /// </summary>
        public int offlineSyncState = 0;
        /// <summary>
        /// Set to 2 once requestAllOfflineData gets a section request accepted; onCreateOfflineData
        /// only rewrites progress and moves between sections in that mode.
        /// </summary>
        public int modeSyncOffline = 0;

        public WeakReference<PenCtrl> weakPenCtrl;

        /// <summary>
        /// Cleared on each connect and set again when afterFetchedCount starts the download, so the
        /// automatic download runs at most once per connection.
        /// </summary>
        private bool whenConnectJobDone = true;
        private bool isStable = false;
        /// <summary>
        /// Dots in sections fully read during the current download, used as the base of the
        /// reported progress.
        /// </summary>
        private int cntDoneDots = 0;

        System.Threading.Timer timer;
        System.Threading.ManualResetEvent TimerDisposed;

        public static BLEDevice ByMac(UInt64 mac, DataUpdater dataUpdater, PenCtrl mPenCtrl)
        {
            BLEDevice d = new BLEDevice();
            d.longmac = mac;
            d.state = 0;
            d.dataUpdater = dataUpdater;
            d.wifiSessionId = "";
            d.weakPenCtrl = new WeakReference<PenCtrl>(mPenCtrl);
            return d;
        }

        public void setState(int state)
        {
            this.state = state;
            if (this.state == (int)AF_ConnectionState.Connected)
            {
                // connected

                // just after connected:
                PenCtrl ctrl;
                // The settle timer starts only if the controller still exists, because onSettled
                // needs it to ask for the dot count.
                if (weakPenCtrl.TryGetTarget(out ctrl))
                {
                    offlineSyncState = 0;
                    whenConnectJobDone = false;
                    Start();
                }
            }
            else if (this.state == (int)AF_ConnectionState.Disconnected)
            {
                // disconnected
                whenConnectJobDone = false;
                // Clearing this makes the next connection settle again before offset updates or
                // the automatic download are accepted.
                isStable = false;
            }

        }

        public void onCreateOfflineData(ref BribeDor.Public.EvtStruct.AFEGetDots_ objstruct)
        {
            // Total dots still to fetch across all sections, reported in place of the pen's
            // per-section total.
            int cntAll = 0;

            foreach (EntitySection section in mEntitySectionCollection)
            {
                cntAll += section.endoffset - section.startoffset;
            }

            if (modeSyncOffline == 2)
            {
                // when requested data from pen:

                int totalCnt = objstruct.totalCnt;
                int readedCnt = objstruct.readedcnt;

                // Example with sections [0,100) and [150,200): at 40 of 100 this reports 40 of
                // 150. At 100 of 100 it reports 100, and only then adds 100 to cntDoneDots, so the
                // next section's 20 of 50 reports 120 of 150.
                objstruct.readedcnt = cntDoneDots + readedCnt;
                if (totalCnt == readedCnt)
                    cntDoneDots += readedCnt;
                objstruct.totalCnt = cntAll;

                if (readedCnt == totalCnt)
                {
                    // done of a section
                    if (curOfflineSection != null)
                    {
                        // The next section is found by its position after the one last requested.
                        // When no section follows, the download is over and the busy flag is
                        // cleared.
                        int idx = mEntitySectionCollection.IndexOf(curOfflineSection);
                        if (idx + 1 < mEntitySectionCollection.Count)
                        {
                            syncNext(mEntitySectionCollection[idx + 1]);
                        }
                        else
                        {
                            offlineSyncState = 0;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Two seconds after the last call to restartTimer, onSettled runs on a thread-pool thread.
        /// </summary>
        public void Start()
        {
            // One-shot settle timer. onSettled runs only after incoming data has been quiet for 2
            // seconds. A timer left from an earlier connect is dropped first.
            timer?.Dispose();
            timer = new System.Threading.Timer(_
                => onSettled());
            restartTimer();
        }
		private void onSettled()
		{
            // Returns if the timer was already dropped. The disposal below takes the same lock as
            // restartTimer, so that method sees either a live timer or null.
            if (timer == null) return;
            isStable = true;

			PenCtrl ctrl;
			if (weakPenCtrl.TryGetTarget(out ctrl))
			{
                ctrl.AFAP_GetDotsCount(Util.LongMac2String(longmac));
			}
            lock (this) { timer?.Dispose(); timer = null; }
		}
		private void restartTimer()
		{
			// Raw data may still come after the timer was dropped.
			lock (this) timer?.Change(TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));
		}

        public void onReceivedRaw(byte[] data)
        {
            // Each raw packet before settling pushes the deadline back by another two seconds.
            if(!isStable) restartTimer();
        }

        /// <summary>
        /// Loads or creates the stored record for this pen, rebuilds its section list from the
        /// pen's current dot count cnt, and saves it. onlineOffset is the count seen at the
        /// previous fetch.
        /// </summary>
        public void afterFetchedCount(LiteDB.ILiteCollection<EntityDeviceInfo> col, int cnt)
        {
            if (col == null) return;
            var device = col.FindOne(LiteDB.Query.EQ("mac", Util.LongMac2String(longmac)));
            if (device != null)
            {
                device = col.FindById(device.Id); // WORK AROUND: without reset, some field will be overrided.
                mEntityDeviceInfo = device;
            }
            // On the first connection everything on the pen, [0,cnt), counts as offline data.
            if (device == null)
            {
                // first connect of the pen:
                var l = new List<EntitySection>();
                l.Add(new EntitySection(0, cnt));
                var sections = new EntitySectionCollection(l);
                var newDevice = new EntityDeviceInfo(Util.LongMac2String(longmac), sections, cnt);
                col.Insert(newDevice);
                mEntityDeviceInfo = newDevice;
                mEntitySectionCollection = sections;
            }
            else
            {
                var l = new List<EntitySection>();

                // In offline-only mode the stored sections are replaced by one range covering
                // every dot on the pen.
                if (offlineType == PEN_OFFLINE_STORETYPE.PenOfflineModeOfflineOnly)
                {
                    l.Add(new EntitySection(0, cnt));
                    device.sections = new EntitySectionCollection(l);
                }
                else
                {
                    // New dots since the last fetch, [onlineOffset,cnt), are appended and sections
                    // ending past cnt are dropped. The list is then merged in its stored order,
                    // and First() is safe because a section was just added.
                    if(cnt > device.onlineOffset)
                    {
                        device.sections.Add(new EntitySection(device.onlineOffset, cnt));
                        device.sections.RemoveAll(section => section.endoffset > cnt);
                        int s = device.sections.First().startoffset; int e = device.sections.First().endoffset;
                        for (var i = 1; i < device.sections.Count; ++i)
                        {
                            EntitySection section = device.sections[i];
                            // Sections are merged when they overlap or touch the running range.
                            // For example, [0,50) and [50,80) become [0,80), while [100,120)
                            // starts a new range.
                            if (section.startoffset <= e && section.endoffset >= s)
                            {
                                s = Math.Min(section.startoffset, s);
                                e = Math.Max(section.endoffset, e);
                                continue;
                            }

                            l.Add(new EntitySection(s, e));
                            s = section.startoffset;
                            e = section.endoffset;
                        }
                        l.Add(new EntitySection(s, e));
                        device.sections = new EntitySectionCollection(l);
                    }
                    else if(cnt < device.onlineOffset)
                    {
                        // A smaller count means the pen's storage shrank: zero empties the list,
                        // and otherwise [0,cnt) is added without merging. An unchanged count
                        // leaves the sections as they are.
                        if(cnt == 0)
                        {
                            device.sections.Clear();
                        }
                        else
                        {
                            device.sections.Add(new EntitySection(0, cnt));
                        }
                    }
                }
                device.onlineOffset = cnt;
                col.Update(device);
                mEntitySectionCollection = device.sections;
            }
            // The download starts only after the pen has settled and only once per connection.
            if(!whenConnectJobDone && isStable)
            {
                whenConnectJobDone = true;

                requestAllOfflineData();
            }
        }

        private bool syncNext(EntitySection section)
        {
            var bRet = false;
            // Recorded before the request so that onCreateOfflineData can find the following
            // section by index.
            curOfflineSection = section;
            PenCtrl ctrl;
            if (weakPenCtrl.TryGetTarget(out ctrl))
            {

                UInt32 offset = (uint)(section.startoffset);
                UInt32 count = (uint)(section.endoffset - section.startoffset);
                int s = ctrl.AFAP_RequestDotsRange(Util.LongMac2String(longmac), offset, count);
                // A return value of 0 from the controller counts as accepted. Any other value, or
                // a missing controller, leaves the state idle.
                bRet = s == 0;
            }
            if (bRet)
            {
                offlineSyncState = 1;
            }
            else
            {
                offlineSyncState = 0;
            }
            return bRet;
        }

        public void requestAllOfflineData()
        {
            if (offlineSyncState == 1) return; // busy
            PenCtrl ctrl;
            if (weakPenCtrl.TryGetTarget(out ctrl))
            {
                cntDoneDots = 0;
                // Sections are tried in order. A section whose request fails is skipped, and the
                // first accepted request starts the download; if none is accepted the mode stays
                // as it was.
                for (var i = 0; i < mEntitySectionCollection.Count; ++i)
                {
                    bool suc = syncNext(mEntitySectionCollection[i]);
                    if (suc)
                    {
                        modeSyncOffline = 2;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Example: sections [0,100) and [150,200) give 150. With no sections loaded the result is
        /// 0.
        /// </summary>
        public ulong getOfflineAvailableCnt()
        {
            ulong cnt = 0;
            if (mEntitySectionCollection != null)
            {
                foreach (EntitySection section in mEntitySectionCollection)
                {
                    cnt += (ulong)(section.endoffset - section.startoffset);
                }
            }
            return cnt;
        }

        public void updateOffset(LiteDB.ILiteCollection<EntityDeviceInfo> col, int offset)
        {
            // Ignored until the record is loaded and the pen has settled. An offset of 0 also
            // empties the stored sections, and the new list is shared with this object.
            if (mEntityDeviceInfo != null && isStable)
            {
                mEntityDeviceInfo.onlineOffset = offset;
                if (offset == 0) mEntityDeviceInfo.sections = new EntitySectionCollection();
                col.Update(mEntityDeviceInfo);
                mEntitySectionCollection = mEntityDeviceInfo.sections;
            }
        }

        /// <summary>
        /// The default, OfflineOnly, resets the sections to [0,count) on each fetch, while All
        /// keeps and merges ranges across fetches.
        /// </summary>
        public enum PEN_OFFLINE_STORETYPE
        {
            PenOfflineModeAll = 0,
            PenOfflineModeOfflineOnly = 1,
        }

    } // End of class BLEDevice

    class PenInfo
    {
        public UInt64 id;
        public string address;
        public string name;
        public string customName;
        public string keyForSetting = "";
        public int writeType;

        public PenInfo(UInt64 address, string name, string keyForSetting)
        {
            this.address = Util.LongMac2String(address);
            this.name = name;
            // The custom name joins the key with the MAC in decimal, not with the formatted
            // address stored above.
            this.customName = keyForSetting + address.ToString();
            this.keyForSetting = keyForSetting;
        }
        public PenInfo(UInt64 id, string address, string name, string keyForSetting)
        {
            this.id = id;
            this.address = address;
            this.name = name;
            this.customName = keyForSetting + address;
            this.keyForSetting = keyForSetting;
        }
    }
}
