/*
 * Turns a firmware image into framed, checksummed blocks and steps a device through receiving them
 * one by one. dealOTASizeReceived runs only while status is 2: it decodes filedata with
 * decryptBin, cuts the result into 256-byte packets plus a closing packet with index 33825, and
 * stores them as strings in blocks. writePkt hands the block at idxBlock to notifyDataDelegate,
 * but only while status is 3. dealOTAProcessReceived advances idxBlock on each matching
 * acknowledgment, sets status 5 after the last one, or maps a device error code to a status and
 * calls reset. Progress and errors go to iDataUpdater, keyed by lmac.
 */
using BribeDor;
using System.Linq;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace evvoria
{
    class DataUpdater
    {
        ulong lmac = 0;
        /// <summary>
        /// Selects which four file offsets decryptBin reads its key from; 1, 2 and 3 each pick a
        /// fixed set, and any other value makes decryptBin only append a length trailer.
        /// </summary>
        public int DeviceSupport = 3;
        public List<string> blocks = null;
        public int idxBlock = 0;
        /// <summary>
        /// Values used here: 2 while waiting for the size reply, 3 while writePkt may send, 5 once
        /// every block is acknowledged, 1 after the size check fails, 0 after reset.
        /// </summary>
        public int status = 0;
        /// <summary>
        /// Set back to 2 on each matched acknowledgment and by reset.
        /// </summary>
        public int retrytimes = 2;
        public byte[] filedata = null;
        public int fileSize = 0;
        /// <summary>
        /// Last progress percentage reported, kept so the same value is not reported twice in a
        /// row.
        /// </summary>
        int prevprogress = 0;
        System.Threading.CancellationTokenSource cts = new System.Threading.CancellationTokenSource();
        System.Threading.Tasks.Task scheduler = null;
        IDataUpdater iDataUpdater = null;
        BribeDor.PenCtrl.NotifyDataDelegate notifyDataDelegate = null;

        public DataUpdater(ulong lmac, IDataUpdater iDataUpdater, BribeDor.PenCtrl.NotifyDataDelegate notifyDataDelegate)
        {
            this.lmac = lmac;
            this.iDataUpdater = iDataUpdater;
            this.notifyDataDelegate = notifyDataDelegate;
        }



        /// <summary>
        /// Copies the current block into newly allocated unmanaged memory because the delegate
        /// takes a pointer and a length rather than an array.
        /// </summary>
        public void writePkt()
        {
            if (status == 3)
            {
                var data = getCurrWritePkt();
                IntPtr buffer = Marshal.AllocHGlobal(data.Length);
                Marshal.Copy(data, 0, buffer, data.Length);
                notifyDataDelegate(lmac, buffer, data.Length);
            }
        }

        /// <summary>
        /// Cancels cts and drops blocks; idxBlock is left as it is and is zeroed again by the next
        /// dealOTASizeReceived.
        /// </summary>
        public void reset()
        {
            retrytimes = 2;
            status = 0;
            blocks = null;
            cts.Cancel();
        }

        static void RT(Action action, int seconds, System.Threading.CancellationToken token)
        {
            if (action == null)
                return;
            System.Threading.Tasks.Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    action();
                    await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(seconds), token);
                }
            }, token);
        }

        /// <summary>
        /// Returns null when no blocks exist or idxBlock has run past the last one; otherwise
        /// converts the stored string back to bytes.
        /// </summary>
        public byte[] getCurrWritePkt()
        {
            if (blocks == null)
            {
                return null;
            }
            if (idxBlock >= blocks.Count())
            {
                return null;
            }
            return _Util.StringToByteArray(blocks[idxBlock]);
        }

        /// <summary>
        /// Unlike getCurrWritePkt, this does no null or range check, so blocks must be set and
        /// idxBlock in range before calling it.
        /// </summary>
        public byte[] getPage()
        {
            return _Util.StringToByteArray(blocks[idxBlock]);
        }

        /// <summary>
        /// Two offsets come from the file itself: a 256-byte header region starts at 512 plus byte
        /// 57, and the payload region starts 256 plus byte 247 past that. Both regions are XORed
        /// with a four-byte key read from the offsets DeviceSupport chose, a big-endian length is
        /// appended, and the first 32 bytes are dropped.
        /// </summary>
        private byte[] decryptBin(byte[] fData)
        {
            int imageHeaderSize = 256;
            int kAFA402PayLoadOffset = 512 + (fData[57] & 0xFF);
            int kAFA207PayLoadOffset = kAFA402PayLoadOffset + imageHeaderSize + (fData[247] & 0xFF);

            byte[] key = new byte[4];
            byte[] xKeyIndex = new byte[4];

            if (DeviceSupport == 1)
            {
                xKeyIndex[0] = 175;
                xKeyIndex[1] = 176;
                xKeyIndex[2] = 177;
                xKeyIndex[3] = 178;
            }
            else if (DeviceSupport == 2)
            {
                xKeyIndex[0] = 122;
                xKeyIndex[1] = 123;
                xKeyIndex[2] = 124;
                xKeyIndex[3] = 125;
            }
            else if (DeviceSupport == 3)
            {
                xKeyIndex[0] = 159;
                xKeyIndex[1] = 160;
                xKeyIndex[2] = 161;
                xKeyIndex[3] = 162;
            }
            else
            {
                // Other device types get the input unchanged plus its length as four big-endian
                // bytes, so a 300-byte file grows to 304 bytes ending 00 00 01 2C.
                int bytecount = fData.Length;
                byte[] byteCountBytes = BitConverter.GetBytes(bytecount);
                if (BitConverter.IsLittleEndian)
                    byteCountBytes = byteCountBytes.Reverse().ToArray();

                fData = fData.Concat(byteCountBytes).ToArray();
                return fData;
            }

            byte[] aKeyPlain = { 0x00, 0x00, 0x00, 0x00 };
            for (int i = 0; i < key.Length; i++)
            {
                key[i] = (byte)(aKeyPlain[i] ^ fData[xKeyIndex[i] & 0xFF]);
            }

            // For a 10000-byte file with byte 57 = 0 and byte 247 = 16, the header region starts
            // at 512, the payload at 784, and newLength is 10000 - 784 + 256 = 9472.
            int newLength = fData.Length - kAFA207PayLoadOffset + imageHeaderSize;

            System.IO.MemoryStream ms = new System.IO.MemoryStream();
            BigEndianWriter bw = new BigEndianWriter(ms);
            // BigEndianWriter.Write(int) reverses BitConverter's bytes, so on a little-endian host
            // newLengthBytes holds newLength high byte first.
            bw.Write(newLength);
            byte[] newLengthBytes = ms.ToArray();


            // The four extra slots hold the length trailer after the decoded bytes.
            byte[] newBytes = new byte[newLength + 4];
            newBytes[newLength] = newLengthBytes[0];
            newBytes[newLength + 1] = newLengthBytes[1];
            newBytes[newLength + 2] = newLengthBytes[2];
            newBytes[newLength + 3] = newLengthBytes[3];

            for (int i = 0; i < newLength; i++)
            {
                // The first 256 output bytes come from the header region and the rest from the
                // payload region, each XORed with key[i % 4], so the key repeats every four bytes
                // across both parts.
                if (i < imageHeaderSize)
                {
                    newBytes[i] = (byte)((fData[kAFA402PayLoadOffset + i] ^ key[i % 4]) & 0xFF);
                }
                else
                {
                    newBytes[i] = (byte)((fData[kAFA207PayLoadOffset + i - imageHeaderSize] ^ key[i % 4]) & 0xFF);
                }
            }
            // Dropping 32 bytes from the front turns the 9472-byte example into 9472 + 4 - 32 =
            // 9444 bytes.
            byte[] newdata = newBytes.Skip(32).ToArray();
            return newdata;
        }



        /// <summary>
        /// 	Step2: Send whole ota bin firmware to design  
        ///     After get ota bin file length,split all ota bytes into 256bytes
        ///     send to bluetooth
        /// </summary>
        /// <param name="size">full size of fw</param>
        public void dealOTASizeReceived(int size)
        {
            // Does nothing unless status is 2, so a size reply arriving during a transfer cannot
            // rebuild the blocks.
            if (status == 2)
            {
                idxBlock = 0;
                bool dataIllegal = false;
                blocks = new List<string>();
                // Blocks are built only when the reported size exceeds filedata's length;
                // otherwise blocks stays empty, status becomes 1 and FileSizeIllegal is reported.
                if (filedata.Length < size)
                {
                    byte[] fdata = decryptBin(filedata);
                    int len = fdata.Length;
                    int limit = 256;
                    int start = 0;
                    do
                    {
                        // The last chunk takes whatever is left, so a 600-byte image gives chunks
                        // of 256, 256 and 88 bytes at indices 0, 1 and 2.
                        int count = (len - start) > limit ? limit : (len - start);
                        byte[] bytes = _Util.copyOfRange(fdata, start, start + count);

                        byte[] B0B1 = { 0xFF, 0xFE };
                        byte[] B1B0 = { 0xFF, 0xFD };

                        var pkt = new List<byte>();

                        int payloadLength = bytes.Length;

                        // An odd payload is counted one byte longer here and padded with 0xFF
                        // below, keeping every payload an even length.
                        if (payloadLength % 2 != 0)
                            payloadLength += 1;

                        int index = start / limit;


                        // msglength is the payload plus four; a full chunk at index 2 gives the
                        // header 00 17 01 04 00 02 01 00.
                        int msglength = payloadLength + 4;



                        byte[] pktHead = {
                        Convert.ToByte(0x00),
                        Convert.ToByte(0x17),
                        Convert.ToByte((msglength >> 8) & 0xFF),
                        Convert.ToByte(msglength & 0xFF),
                        Convert.ToByte((index >> 8) & 0xFF),
                        Convert.ToByte(index & 0xFF),
                        Convert.ToByte((payloadLength >> 8) & 0xFF),
                        Convert.ToByte(payloadLength & 0xFF) };


                        var ms = new System.IO.MemoryStream();
                        var bw = new BigEndianWriter(ms);
                        bw.Write(pktHead);
                        bw.Write(bytes);

                        // count and payloadLength differ only when count is odd, so this single
                        // 0xFF makes the written payload match payloadLength.
                        if (count % 2 != 0)
                        {
                            bw.Write(Convert.ToByte(0xFF));
                        }
                        var pktTmp = ms.ToArray();


                        // The CRC covers header and payload only, not the 0xFF 0xFE start or 0xFF
                        // 0xFD end markers added next.
                        byte[] checksum = CRC16.CheckSum(pktTmp.ToList());


                        var ms1 = new System.IO.MemoryStream();
                        var bw1 = new BigEndianWriter(ms1);
                        bw1.Write(B0B1);
                        bw1.Write(pktTmp);
                        bw1.Write(checksum);
                        bw1.Write(B1B0);
                        // A full packet is 2 + 8 + 256 + 2 + 2 = 270 bytes.
                        var pkt1 = ms1.ToArray();

                        blocks.Add(_Util.ByteArrayToString(pkt1));

                        start += count;

                    } while (start < len);
                    byte[] B0B11 = { 0xFF, 0xFE };
                    byte[] B1B01 = { 0xFF, 0xFD };

                    var ms2 = new System.IO.MemoryStream();
                    var bw2 = new BigEndianWriter(ms2);

                    int payloadLength1 = 0;


                    int msglength1 = payloadLength1 + 4;
                    // The closing packet has an empty payload and index 33825 (0x8421), giving the
                    // header 00 17 00 04 84 21 00 00; dealOTAProcessReceived treats this index as
                    // the end of the transfer.
                    int _index1 = 33825;



                    byte[] pktHead1 = {
                        Convert.ToByte(0x00),
                        Convert.ToByte(0x17),
                        Convert.ToByte((msglength1 >> 8) & 0xFF),
                        Convert.ToByte(msglength1 & 0xFF),
                        Convert.ToByte((_index1 >> 8) & 0xFF),
                        Convert.ToByte(_index1 & 0xFF),
                        Convert.ToByte((payloadLength1 >> 8) & 0xFF),
                        Convert.ToByte(payloadLength1 & 0xFF) };


                    bw2.Write(pktHead1);


                    byte[] checksum1 = CRC16.CheckSum(ms2.ToArray().ToList());


                    var ms3 = new System.IO.MemoryStream();
                    var bw3 = new BigEndianWriter(ms3);
                    bw3.Write(B0B11);
                    bw3.Write(ms2.ToArray());
                    bw3.Write(checksum1);
                    bw3.Write(B1B01);
                    var pkt2 = ms3.ToArray();

                    blocks.Add(_Util.ByteArrayToString(pkt2));

                    // Setting dataIllegal here selects the branch that keeps status at 2 and
                    // reports AfterSetURL.
                    dataIllegal = true;



                }
                if (dataIllegal)
                {
                    status = 2;
                    if (iDataUpdater != null)
                        iDataUpdater.reportStatus(lmac, BLEDataSessionStatus.AfterSetURL, 0);
                }
                else
                {
                    status = 1;
                    if (iDataUpdater != null)
                        iDataUpdater.reportStatus(lmac, BLEDataSessionStatus.FileSizeIllegal, 0);
                }
            }
        }


        /// <summary>
        /// Status & Error Code report
        /// </summary>
        /// <param name="status"></param>
        public void reportStatus(AFOTAUpdaterStatus status, int extra)
        {
            // The AFOTAUpdaterStatus value is cast by number, so its values must line up with
            // BLEDataSessionStatus; iDataUpdater is not null-checked here, unlike elsewhere.
            iDataUpdater.reportStatus(lmac, (BLEDataSessionStatus)status, extra);
        }

        /// <summary>
        /// Deal with the response from device for single block received or not
        /// </summary>
        /// <param name="page">Block no.</param>
        /// <param name="bSuccess">Success/Error</param>
        /// <param name="errCode">Error code</param>
        public void dealOTAProcessReceived(short page, bool bSuccess, int errCode)
        {
            // When idxBlock is already on the last block, a reply counts as success even if
            // bSuccess is false, so a failure reply to the closing packet still finishes the
            // transfer.
            if (bSuccess || idxBlock == blocks.Count() - 1)
            {
                // page is a short, so the index 33825 arrives as -31711, and masking with 0xFFFF
                // recovers 33825. A reply whose page matches neither idxBlock nor 33825 is
                // ignored, with no retry or error.
                if (page == idxBlock || (page & 0xFFFF) == 33825)
                {
                    retrytimes = 2;
                    if ((page & 0xFFFF) == 33825 || page == blocks.Count() - 1)
                    {
                        status = 5;
                        if (iDataUpdater != null)
                            iDataUpdater.reportStatus(lmac, BLEDataSessionStatus.BlocksWriteDone, 0);
                    }
                    else if (page < blocks.Count() - 1)
                    {
                        // Progress is computed before the increment: with 40 blocks and idxBlock
                        // 10 it reports 25.
                        int curprogress = (int)((float)idxBlock / blocks.Count() * 100.0f);
                        idxBlock++;

                        if (iDataUpdater != null && prevprogress != curprogress)
                            iDataUpdater.reportStatus(lmac, BLEDataSessionStatus.Transfering, curprogress);
                        prevprogress = curprogress;
                    }
                }
            }
            else
            {
                // Maps the device error byte to a session status. 0x45 instead calls
                // timeoutAfterWrited and skips reset, and an unknown code is reported as
                // StatusWriteOTAUnknown with the raw code in extra.
                BLEDataSessionStatus emitErrorCode = 0;
                int extra = 0;
                bool shouldDealError = true;
                if (errCode == 0x46)
                {
                    emitErrorCode = BLEDataSessionStatus.StatusWriteOTAPktFormatErr;
                }
                else if (errCode == 0x41)
                {
                    emitErrorCode = BLEDataSessionStatus.StatusWriteOTANoSpace;
                }
                else if (errCode == 0x42)
                {
                    emitErrorCode = BLEDataSessionStatus.StatusWriteOTABatLowErr;
                }
                else if (errCode == 0x43)
                {
                    emitErrorCode = BLEDataSessionStatus.StatusWriteOTAModeErr;
                }
                else if (errCode == 0x44)
                {
                    emitErrorCode = BLEDataSessionStatus.StatusOTARangeErr;
                }
                else if (errCode == 0x45)
                {
                    shouldDealError = false;
                    iDataUpdater.timeoutAfterWrited();
                }
                else if (errCode == 0x47)
                {
                    emitErrorCode = BLEDataSessionStatus.StatusOTAFileIllegalErr;
                }
                else if (errCode == 0x48)
                {
                    emitErrorCode = BLEDataSessionStatus.StatusFlashWriteErr;
                }
                else
                {
                    emitErrorCode = BLEDataSessionStatus.StatusWriteOTAUnknown;
                    extra = errCode;
                }
                if (shouldDealError)
                {
                    // reset runs before the report, so status is already 0 and blocks null when
                    // the receiver sees the error.
                    reset();
                    iDataUpdater.reportStatus(lmac, emitErrorCode, extra);
                }
            }
        }

        /// <summary>
        /// Writes byte arrays to the stream exactly as given; only the short and int overloads
        /// arrange byte order.
        /// </summary>
        internal class BigEndianWriter
        {

            private System.IO.Stream _stream;

            internal BigEndianWriter(System.IO.Stream stream)
            {
                _stream = stream;
            }

            internal void Write(byte[] val)
            {
                _stream.Write(val, 0, val.Length);
            }

            internal void Write(byte[] val, int offset, int count)
            {
                _stream.Write(val, offset, count);
            }

            internal void Write(short val)
            {
                // Uses shifts rather than BitConverter, so the short goes out high byte first on
                // any host.
                _stream.WriteByte((byte)(val >> 8 & 0xFF));
                _stream.WriteByte((byte)(val & 0xFF));
            }

            internal void Write(int val)
            {
                // Reversing BitConverter's output gives big-endian order only on little-endian
                // hosts.
                byte[] bytes = BitConverter.GetBytes(val);
                byte[] newbytes = bytes.Reverse().ToArray();
                _stream.Write(newbytes, 0, newbytes.Length);
            }
            internal void Write(byte val)
            {
                _stream.WriteByte(val);
            }
        }
    }
}
