/*
 * Event arguments carrying one HID report: its ID byte and the raw report buffer.
 */
using System;

namespace JALREVIO
{
    public class report : System.EventArgs
    {
        public readonly byte reportID;
        public readonly byte[] reportBuff;
        public report(byte id, byte[] arrayBuff)
        {
            reportID = id;
            reportBuff = arrayBuff;
        }
    }
}
