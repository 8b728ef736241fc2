/*
 * Creates a linked pty pair with socat for each test and gives the driver one end at 9600 baud.
 * When an instrument name is given, an emulated instrument serves the other end on a background
 * task.
 */
using System.Diagnostics;
using GLibV2.IO;
using InstrumentStub;

namespace GLibV2.Tests;

/// <summary>
/// A socat pty pair: the device side is Param, the stand-in (when given) serves the other end.
/// </summary>
public sealed class StubPort : IDisposable
{
    private static int _count;
    private readonly Process _socat;

    public SerialConnParam Param { get; }

    public Instrument? Instrument { get; }

    public StubPort(string? instrument, params double[] levels)
    {
        // The process id and an atomic counter keep link paths unique across parallel tests and
        // concurrent runs.
        var path = $"/tmp/glib-{Environment.ProcessId}-{Interlocked.Increment(ref _count)}";
        // socat creates the links asynchronously, so the following loop waits until both exist
        // before either side opens them.
        _socat = Process.Start("socat", $"pty,raw,echo=0,link={path}a pty,raw,echo=0,link={path}b");
        while (!File.Exists(path + "a") || !File.Exists(path + "b")) Thread.Sleep(10);
        if (instrument != null)
        {
            Instrument = InstrumentStub.Instrument.Create(instrument, levels);
            // LongRunning gives the blocking serve loop its own thread so it does not hold a pool
            // thread.
            Task.Factory.StartNew(() => Stub.Serve(() => Instrument, path + "b"), TaskCreationOptions.LongRunning);
        }
        Param = new SerialConnParam(path + "a", 9600);
    }

    public void Dispose()
    {
        // Killing socat tears down the pty pair, and waiting ensures it has exited before the next
        // test starts.
        _socat.Kill();
        _socat.WaitForExit();
    }
}
