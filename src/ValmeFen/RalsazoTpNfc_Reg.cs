/*
 * Drives one HID device through a Hid object that is opened with the VID and PID fields. The
 * constructor subscribes to Hid events, reads a version and model, and opens the device.
 * RalsazoTpNfc_Start then begins asynchronous reads, and each matching incoming report invokes the
 * delegate given to the constructor. GetVer closes the device and reopens it, while Suspend leaves
 * it closed until Start runs again. WrBuff writes a buffer in 136-byte chunks, with a timed wait
 * after each chunk.
 */
using JALREVIO;
using System;

namespace ValmeFen
{
    public class RalsazoTpNfc_Reg
    {
        // HID Objects
        private Hid usbHid;
        /// <summary>
        /// Result of the most recent OpenDevice call; RalsazoTpNfc_Start uses it to decide whether
        /// to begin reading.
        /// </summary>
        private Hid.HID_RETURN hid_ret;

        /// <summary>
        /// Filled by Read_TP_Nfc_Ver in the constructor and in RalsazoTpNfc_GetVer.
        /// </summary>
        private int g_iTpVer = 0;
        private int g_iModel = 0;
        private bool g_bNfcOK = false;

        private ushort VID = 0x0921;
        private ushort PID = 0x5288;

        // delegate object  for  callback function ( event ) 
        public delegate void ProcessDelegate();
        /// <summary>
        /// Invoked from usb_DataReceived once for each report that passes its byte checks.
        /// </summary>
        public ProcessDelegate p_process;

        private  int g_iCallbackCnt = 0;
        public bool bHid_OK = false;
        /// <summary>
        /// Holds the value Tp_Suspend returned on the last RalsazoTp_Suspend call.
        /// </summary>
        public bool bPhoneClosed = false;

        public RalsazoTpNfc_Reg(ProcessDelegate process)
        {
            p_process = process;

            //--------  Hid object  -------
            usbHid = new Hid();
            usbHid.DebugLog("RALSAZO: Nfc 20230522 14:33");
            usbHid.DebugLog("RALSAZO: Nfc, ---->RalsazoTpNfc_Reg()");

            usbHid.DeviceArrived += new EventHandler(usb_DeviceArrived);
            usbHid.DeviceRemoved += new EventHandler(usb_DeviceRemoved);
            usbHid.DataReceived += new EventHandler<report>(usb_DataReceived);

            // The handlers and GetInput_Start are set before OpenDevice runs; UnReg reverses this
            // by clearing GetInput_Start and closing the device.
            usbHid.GetInput_Start = true;

            // The boolean result of this read is discarded; only g_iTpVer and g_iModel keep what
            // it wrote.
            usbHid.Read_TP_Nfc_Ver(ref g_iTpVer, ref g_iModel);
            hid_ret = usbHid.OpenDevice(VID, PID);

            usbHid.DebugLog("RALSAZO: Nfc, <----RalsazoTpNfc_Reg exit");
        }

        public void RalsazoTpNfc_UnReg()
        {
            usbHid.GetInput_Start = false;
            usbHid.CloseDevice();
        }

        public void RalsazoTpNfc_Start()
        {
            usbHid.DebugLog("RALSAZO: Nfc, ---->New Thread RalsazoTpNfc_Start()");
            // The device is reopened whenever bHidStatus is nonzero; otherwise hid_ret keeps the
            // result of the previous open.
            if (usbHid.bHidStatus != 0)
                hid_ret = usbHid.OpenDevice(VID, PID);
            if (hid_ret == Hid.HID_RETURN.SUCCESS)
            {
                // Reads start only when the latest open succeeded; on failure this is logged and
                // Start returns without retrying.
                usbHid.BeginAsyncRead();
            }
            else
            {
                usbHid.DebugLog("RALSAZO: Nfc, hid_ret fail!");
            }                        

            usbHid.DebugLog("RALSAZO: Nfc, <----New Thread RalsazoTpNfc_Start exit");
        }
        public bool RalsazoTpNfc_GetVer(ref int iTpVer, ref int bNfcOK)
        {
            usbHid.DebugLog("RALSAZO: Nfc, ---->GetTpVer()");
            // The device is closed around the version read and reopened afterwards. hid_ret takes
            // the new open result, which RalsazoTpNfc_Start checks.
            usbHid.CloseDevice();
            bool retVal = usbHid.Read_TP_Nfc_Ver(ref g_iTpVer, ref g_iModel);
            usbHid.DebugLog("RALSAZO: Nfc, GetTpVer=" + g_iTpVer.ToString() + " Model= " + g_iModel.ToString("X2"));
            hid_ret = usbHid.OpenDevice(VID, PID);
            iTpVer = g_iTpVer;
            // The out parameter named bNfcOK receives the model code, not a boolean.
            bNfcOK = g_iModel;
            usbHid.DebugLog("RALSAZO: Nfc, <----GetTpVer exit");
            return retVal;
        }

        public void RalsazoTp_Suspend()
        {
            usbHid.DebugLog("RALSAZO: Nfc, ---->RalsazoTp_Suspend()");
            // The device is closed before suspending. Resume does not reopen it, so
            // RalsazoTpNfc_Start must be called again.
            usbHid.CloseDevice();
            bPhoneClosed = usbHid.Tp_Suspend();
            usbHid.DebugLog("RALSAZO: Nfc, <----RalsazoTp_Suspend exit");
        }

        public void RalsazoTp_Resume()
        {
            usbHid.DebugLog("RALSAZO: Nfc, ---->RalsazoTp_Resume()");
            usbHid.Tp_Resume();
            usbHid.DebugLog("RALSAZO: Nfc, <----RalsazoTp_Resume exit");

            usbHid.DebugLog("RALSAZO: Nfc, Sleep50ms-RalsazoTp_Resume-6");
            // Resume returns only after a 50 ms pause following Tp_Resume.
            System.Threading.Thread.Sleep(50);
        }

        public bool isOpen()
        {
            // Any status other than DEVICE_OPENED counts as not open.
            if (usbHid.bHidStatus != Hid.HID_RETURN.DEVICE_OPENED)
                return false;
            return true;
        }
        private void usb_DataReceived(object sender, EventArgs e)
        {
            byte[] iData = ((report)e).reportBuff;
            // A report triggers the callback only when bytes 0 to 2 are 7, 0x50, 0x70 and byte 3
            // is 0x03 or 0x0B; every other report is ignored.
            if (iData[0] == 7 && iData[1] == 0x50 && iData[2] == 0x70)
            {
                if (iData[3] == 0x03 || iData[3] == 0x0B)
                {
                    g_iCallbackCnt++;
                    usbHid.DebugLog("RALSAZO: Nfc, ---->CallBack: " + g_iCallbackCnt.ToString());
                    p_process();
                }
            }
        }

        private void usb_DeviceRemoved(object sender, EventArgs e)
        {
        }

        private void usb_DeviceArrived(object sender, EventArgs e)
        {
        }

        public bool RalsazoTpNfc_WrBuff(byte[] buff, int addr, int len)
        {
            bool retVal = false;
            usbHid.DebugLog("RALSAZO: Nfc, ---->RalsazoTpNfc_WrBuff() addr=" + addr.ToString() +
                " len=" + len.ToString() + " buff=" + BitConverter.ToString(buff));
            // Chunks are 136 bytes and buff_W holds 160. Example: len 300 gives wrCnt =
            // (300+135)/136 = 3, so chunks of 136, 136 and 28 bytes are written at addr, addr+136
            // and addr+272.
            int block = 200 - 64;
            int len1 = buff.GetLength(0);
            int wrLen;
            byte[] buff_W = new byte[200 - 40]; // define buffer for wr_NFC_Buff
            try
            {
                int wrCnt = (len + block - 1) / block;
                int MidCnt; int n;
                for (MidCnt = 0; MidCnt < wrCnt; MidCnt++)
                {
                    if (len >= block)
                    {
                        wrLen = block;
                        n = wrLen;
                        // len counts the bytes still to send, and len1 counts the bytes still left
                        // in buff.
                        len = len - block; len1 = len1 - block;
                    }
                    else
                    {
                        wrLen = len;
                        n = len;
                        // In the last chunk, n stays at len as the length sent, but the copy stops
                        // at len1 when buff holds fewer bytes.
                        if (len1 < len)
                            wrLen = len1;
                    }

                    for (int i = 0; i < wrLen; i++)
                    {
                        buff_W[i] = buff[MidCnt * block + i];
                    }

                    // Each call's result overwrites retVal, so the method returns the outcome of
                    // the last chunk only.
                    retVal = usbHid.Wr_NFC_Buff(0x54, MidCnt * block + addr, (byte)n, buff_W);
                    long timeDelay = n*100/195;
                    // The wait grows with chunk size but is at least 80 ms; a full 136-byte chunk
                    // gives 13600/195 = 69, which is raised to 80.
                    if (timeDelay < 80) timeDelay = 80;
                    usbHid.DebugLog("RALSAZO: Nfc, Sleep-RalsazoTpNfc_WrBuff-7_" + timeDelay.ToString()+ "ms");
                    var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                    // The loop busy-waits on a Stopwatch, holding the calling thread until the
                    // delay passes.
                    while(stopwatch.ElapsedMilliseconds < timeDelay)
                    {
                    }
                    stopwatch.Stop();
                }
            }
            catch (Exception e)
            {
                usbHid.DebugLog("RALSAZO: Nfc, <----RalsazoTpNfc_WrBuff Err:" + e.ToString());
                // The exception is logged and then rethrown unchanged to the caller.
                throw;
            }
            usbHid.DebugLog("RALSAZO: Nfc, <----RalsazoTpNfc_WrBuff exit");
                return retVal;
        }
    }
}
