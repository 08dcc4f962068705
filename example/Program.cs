/*
 * Drives the RalsazoTpNfc_Reg API against an in-process touchpad: reads the version, starts
 * listening, injects phone event codes, writes text to the NFC buffer and reads it back, then
 * suspends, resumes, restarts and unregisters, printing each result.
 */
using HidSharp;
using JALREVIO;
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using ValmeFen;

// A host of the library, on the stand-in for the touchpad:
// dotnet run --project example -- "<text for the NFC buffer>" [event codes the phone sends, in hex ...]
Trace.Listeners.Add(new ConsoleTraceListener());
var pad = new TouchpadStandIn(0x12, 0x5A);
var devices = new FilteredDeviceList();
devices.Add(pad);
// Must come before any reg call, since Hid looks devices up through this list.
Hid.Devices = devices;

var reg = new RalsazoTpNfc_Reg(() => Console.WriteLine("Callback: a phone is on the NFC area"));
int ver = 0, model = 0;
bool verOK = reg.RalsazoTpNfc_GetVer(ref ver, ref model);
Console.WriteLine("GetVer: " + verOK + " version=" + ver + " model=" + model.ToString("X2"));

var start = new Thread(reg.RalsazoTpNfc_Start);
start.Start();
start.Join();
// Codes start at args[1], and each is parsed as hex, so "5A" gives 90; a value above FF throws.
for (int i = 1; i < args.Length; i++)
    pad.Tap(Convert.ToByte(args[i], 16));

byte[] text = Encoding.UTF8.GetBytes(args[0]);
Console.WriteLine("WrBuff: " + reg.RalsazoTpNfc_WrBuff(text, 0, text.Length));
Console.WriteLine("NFC memory: " + Encoding.UTF8.GetString(pad.Nfc, 0, text.Length));

reg.RalsazoTp_Suspend();
Console.WriteLine("Suspend: bPhoneClosed=" + reg.bPhoneClosed + " isOpen=" + reg.isOpen() + " suspended=" + pad.Suspended);
reg.RalsazoTp_Resume();
Console.WriteLine("Resume: suspended=" + pad.Suspended);
reg.RalsazoTpNfc_Start();
Console.WriteLine("Start: isOpen=" + reg.isOpen());
reg.RalsazoTpNfc_UnReg();
Console.WriteLine("UnReg: isOpen=" + reg.isOpen());
