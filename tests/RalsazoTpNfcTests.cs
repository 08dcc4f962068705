/*
 * Tests RalsazoTpNfc_Reg against a TouchpadStandIn held in memory. Register replaces Hid.Devices
 * with a list of only the given touchpads before building the register, whose callback counts into
 * calls. Input reports come from pad.Tap, so callback checks poll with CallsReach. xUnit builds a
 * fresh class instance per fact, so each fact gets its own pad and counter.
 */
using HidSharp;
using JALREVIO;
using System.Linq;
using System.Threading;
using ValmeFen;
using Xunit;

public class RalsazoTpNfcTests
{
    private readonly TouchpadStandIn pad = new TouchpadStandIn(0x12, 0x5A);
    private int calls;

    private RalsazoTpNfc_Reg Register(params Device[] touchpads)
    {
        var devices = new FilteredDeviceList();
        foreach (Device touchpad in touchpads)
            devices.Add(touchpad);
        // Hid.Devices is static, so this swaps the list for every Hid; facts here share it, but
        // xUnit runs one class's facts one at a time.
        Hid.Devices = devices;
        return new RalsazoTpNfc_Reg(() => Interlocked.Increment(ref calls));
    }

    private bool CallsReach(int count)
    {
        // Polls for up to 2000 ms, so an Assert.False on this always waits the full two seconds.
        return SpinWait.SpinUntil(() => calls >= count, 2000);
    }

    [Fact]
    public void RegisterOpensTheTouchpad()
    {
        Assert.True(Register(pad).isOpen());
    }

    [Fact]
    public void OnlyEvents03And0BFireTheCallback()
    {
        var reg = Register(pad);
        reg.RalsazoTpNfc_Start();
        pad.Tap(0x05);
        pad.Tap(0x03);
        pad.Tap(0x0B);
        Assert.True(CallsReach(2));
        // Two callbacks come from 03 and 0B; waiting for a third shows the 05 tap fired none.
        Assert.False(CallsReach(3));
    }

    [Fact]
    public void GetVerGivesVersionAndModelAndReopens()
    {
        var reg = Register(pad);
        int ver = 0, model = 0;
        Assert.True(reg.RalsazoTpNfc_GetVer(ref ver, ref model));
        Assert.Equal(0x12, ver);
        Assert.Equal(0x5A, model);
        Assert.True(reg.isOpen());
    }

    [Fact]
    public void WrBuffWritesEveryChunkAtItsAddress()
    {
        var reg = Register(pad);
        // A feature report holds 200 bytes, and 6 go to 07 50 54 addr-high addr-low len, so at
        // most 194 fit per report and 300 bytes need several. The data ends at 0x105 + 300 = 561,
        // inside the 1024-byte Nfc.
        byte[] buff = Enumerable.Range(0, 300).Select(i => (byte)(i * 7 + 1)).ToArray();
        Assert.True(reg.RalsazoTpNfc_WrBuff(buff, 0x105, 300));
        Assert.Equal(buff, pad.Nfc.Skip(0x105).Take(300));
        // A length of zero is expected to report failure.
        Assert.False(reg.RalsazoTpNfc_WrBuff(buff, 0, 0));
    }

    [Fact]
    public void SuspendClosesAndStartReopensAfterResume()
    {
        var reg = Register(pad);
        reg.RalsazoTpNfc_Start();
        reg.RalsazoTp_Suspend();
        Assert.True(reg.bPhoneClosed);
        Assert.True(pad.Suspended);
        Assert.False(reg.isOpen());
        reg.RalsazoTp_Resume();
        Assert.False(pad.Suspended);
        reg.RalsazoTpNfc_Start();
        Assert.True(reg.isOpen());
        pad.Tap(0x03);
        Assert.True(CallsReach(1));
    }

    [Fact]
    public void UnRegStopsTheCallbacks()
    {
        var reg = Register(pad);
        reg.RalsazoTpNfc_Start();
        reg.RalsazoTpNfc_UnReg();
        Assert.False(reg.isOpen());
        pad.Tap(0x03);
        Assert.False(CallsReach(1));
    }

    [Fact]
    public void WithNoTouchpadNothingOpensAndNothingThrows()
    {
        var reg = Register();
        int ver = 0, model = 0;
        Assert.False(reg.isOpen());
        Assert.False(reg.RalsazoTpNfc_GetVer(ref ver, ref model));
        reg.RalsazoTpNfc_Start();
        reg.RalsazoTp_Suspend();
        // With no touchpad to open, suspend is expected to leave bPhoneClosed false.
        Assert.False(reg.bPhoneClosed);
    }
}
