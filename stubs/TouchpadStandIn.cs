// A stand-in for the touchpad (0x0921/0x5288), not the device: it answers the feature reports of
// JALREVIO.Hid in memory and queues the input reports that Tap makes. Compiled into the example
// and the tests only.
using HidSharp;
using System;
using System.Collections.Generic;
using System.Threading;

public class TouchpadStandIn : HidDevice
{
    public readonly byte[] Nfc = new byte[1024];
    public bool Suspended;
    private readonly byte version, model;
    private readonly Queue<byte[]> reports = new Queue<byte[]>();

    public TouchpadStandIn(byte version, byte model)
    {
        this.version = version;
        this.model = model;
    }

    // A phone put on the NFC area sends the input report 07 50 70 code.
    public void Tap(byte code)
    {
        lock (reports)
        {
            reports.Enqueue(new byte[] { 7, 0x50, 0x70, code });
            Monitor.PulseAll(reports);
        }
    }

    public override int VendorID => 0x0921;
    public override int ProductID => 0x5288;
    public override int ReleaseNumberBcd => 0;
    public override string DevicePath => "stand-in";
    public override string GetFileSystemName() => DevicePath;
    public override int GetMaxInputReportLength() => 4;
    public override int GetMaxOutputReportLength() => 0;
    public override int GetMaxFeatureReportLength() => 200;

    protected override DeviceStream OpenDeviceDirectly(OpenConfiguration openConfig)
    {
        return new StandInStream(this);
    }

    private class StandInStream : HidStream
    {
        private readonly TouchpadStandIn pad;
        private bool closed;

        public StandInStream(TouchpadStandIn pad) : base(pad)
        {
            this.pad = pad;
        }

        /// <summary>
        /// Read below ignores ReadTimeout and blocks until a report arrives or the stream closes,
        /// whereas HidSharp's Read throws TimeoutException once the timeout passes.
        /// </summary>
        public override int ReadTimeout { get; set; }
        public override int WriteTimeout { get; set; }

        /// <summary>
        /// Fills only bytes 1 to 3 from the constructor values and ignores count and the report id,
        /// instead of querying a device.
        /// </summary>
        public override void GetFeature(byte[] buffer, int offset, int count)
        {
            buffer[offset + 1] = 0x50;
            buffer[offset + 2] = pad.version;
            buffer[offset + 3] = pad.model;
        }

        /// <summary>
        /// Acts only on commands 52, 53 and 54 and ignores any other, sending nothing to a device.
        /// </summary>
        public override void SetFeature(byte[] buffer, int offset, int count)
        {
            byte cmd = buffer[offset + 2];
            if (cmd == 0x53 || cmd == 0x52)
                pad.Suspended = cmd == 0x53;
            else if (cmd == 0x54)
                Array.Copy(buffer, offset + 6, pad.Nfc, buffer[offset + 3] << 8 | buffer[offset + 4], buffer[offset + 5]);
        }

        // Blocks until a report is queued or the stream is closed.
        public override int Read(byte[] buffer, int offset, int count)
        {
            lock (pad.reports)
            {
                while (pad.reports.Count == 0 && !closed)
                    Monitor.Wait(pad.reports);
                if (closed)
                    throw new ObjectDisposedException(nameof(StandInStream));
                byte[] report = pad.reports.Dequeue();
                report.CopyTo(buffer, offset);
                return report.Length;
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        protected override void Dispose(bool disposing)
        {
            lock (pad.reports)
            {
                closed = true;
                Monitor.PulseAll(pad.reports);
            }
            base.Dispose(disposing);
        }
    }
}
