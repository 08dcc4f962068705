using HidSharp;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace JALREVIO
{
    /// <summary>
    /// HID access to the touchpad over HidSharp. Reports, report id 7 first:
    /// input 07 50 70 code (a phone on the NFC area); get feature 07 50 version model;
    /// set feature 07 50 cmd ...: 53 suspend, 52 resume, 54 addr-high addr-low len data (NFC buffer).
    /// </summary>
    public class Hid
    {
        public enum HID_RETURN { SUCCESS = 0, DEVICE_OPENED, DEVICE_NOT_OPENED }

        // Where devices are looked up; a host with the real touchpad leaves it as it is.
        public static DeviceList Devices = DeviceList.Local;

        public HID_RETURN bHidStatus;
        public bool GetInput_Start = false;

        public event EventHandler DeviceArrived;
        public event EventHandler DeviceRemoved;
        public event EventHandler<report> DataReceived;

        private HidStream stream;

        public void DebugLog(string msg)
        {
            Trace.WriteLine(msg);
        }

        public HID_RETURN OpenDevice(ushort vid, ushort pid)
        {
            if (stream != null)
                return HID_RETURN.SUCCESS;
            HidDevice dev = Devices.GetHidDeviceOrNull(vid, pid);
            if (dev == null || !dev.TryOpen(out stream))
                return bHidStatus = HID_RETURN.DEVICE_NOT_OPENED;
            stream.ReadTimeout = Timeout.Infinite;
            bHidStatus = HID_RETURN.DEVICE_OPENED;
            DeviceArrived?.Invoke(this, EventArgs.Empty);
            return HID_RETURN.SUCCESS;
        }

        public void CloseDevice()
        {
            HidStream s = stream;
            stream = null;
            bHidStatus = HID_RETURN.DEVICE_NOT_OPENED;
            s?.Close();
        }

        public void BeginAsyncRead()
        {
            HidStream s = stream;
            new Thread(() =>
            {
                try
                {
                    while (GetInput_Start && s == stream)
                    {
                        byte[] buff = s.Read();
                        DataReceived?.Invoke(this, new report(buff[0], buff));
                    }
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                {
                    // A stream that CloseDevice closed ends the read quietly.
                    if (s == stream)
                    {
                        CloseDevice();
                        DeviceRemoved?.Invoke(this, EventArgs.Empty);
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public bool Read_TP_Nfc_Ver(ref int tpVer, ref int model)
        {
            byte[] buff = Feature(true);
            if (buff == null)
                return false;
            tpVer = buff[2];
            model = buff[3];
            return true;
        }

        public bool Tp_Suspend()
        {
            return Feature(false, 0x53) != null;
        }

        public bool Tp_Resume()
        {
            return Feature(false, 0x52) != null;
        }

        public bool Wr_NFC_Buff(byte cmd, int addr, byte len, byte[] buff)
        {
            byte[] cmdBuff = new byte[4 + len];
            cmdBuff[0] = cmd;
            cmdBuff[1] = (byte)(addr >> 8);
            cmdBuff[2] = (byte)addr;
            cmdBuff[3] = len;
            Array.Copy(buff, 0, cmdBuff, 4, len);
            return Feature(false, cmdBuff) != null;
        }

        // Opens the touchpad for one feature report: gets report 7, or sets 07 50 and cmdBuff.
        // Returns the report, or null when the touchpad can't be opened or the report fails.
        private byte[] Feature(bool get, params byte[] cmdBuff)
        {
            lock (this)
            {
                HidDevice dev = Devices.GetHidDeviceOrNull(0x0921, 0x5288);
                HidStream s;
                if (dev == null || !dev.TryOpen(out s))
                    return null;
                byte[] buff = new byte[dev.GetMaxFeatureReportLength()];
                buff[0] = 7;
                try
                {
                    using (s)
                    {
                        if (get)
                            s.GetFeature(buff);
                        else
                        {
                            buff[1] = 0x50;
                            cmdBuff.CopyTo(buff, 2);
                            s.SetFeature(buff);
                        }
                    }
                    return buff;
                }
                catch (IOException)
                {
                    return null;
                }
            }
        }
    }
}
