/*
 * Runs the AQ2200 attenuator and standard-meter drivers against a FrameAQ2200 stub served over TCP
 * on 127.0.0.1. Each test starts its own stub on a port picked by FreePort and waits until that
 * port accepts. It then checks what the driver reads back and, through the frame handed out by
 * StartFrame, what the stub stored. The last test expects connecting to fail both where nothing
 * listens and where a listener accepts but never answers.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using GLibV2.Device;
using GLibV2.IO;
using InstrumentStub;
using Xunit;

namespace GLibV2.Tests;

public class AQ2200Tests
{
    /// <summary>
    /// Binds to port 0 so the OS picks an unused loopback port, reads that port, then stops
    /// listening so the stub can bind it.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Serve loops forever, so it runs on a long-running task. Up to 100 probe connects, 20 ms
    /// apart (about 2 s), make the driver's first connect wait until the listener is up. Serve
    /// keeps one instrument across connections, so the probe does not reset its state.
    /// </summary>
    private static TcpConnParam StartFrame(double power, out FrameAQ2200 frame)
    {
        var port = FreePort();
        // An out parameter cannot be captured by the lambda below, so the instrument is also held
        // in the local created.
        var created = frame = (FrameAQ2200)Instrument.Create("aq2200", new[] { power });
        Task.Factory.StartNew(() => Stub.Serve(() => created, port.ToString()), TaskCreationOptions.LongRunning);
        for (var i = 0; i < 100; i++)
        {
            try { using var probe = new TcpClient("127.0.0.1", port); break; }
            catch (SocketException) { Thread.Sleep(20); }
        }
        return new TcpConnParam("127.0.0.1", port);
    }

    [Fact]
    public async Task Att_SetThenReadBackOnSlot3_AndSlot10Refused()
    {
        var att = new Env_Att_AQ2200();
        Assert.True(await att.SetConnParam(StartFrame(0, out var frame)));
        Assert.True(await att.SetAttAsync(1550, 15.25, default, 3));
        // The stub stores the wavelength in metres under the slot's key: 1550 nm on slot 3 is
        // 1550e-9 at "ATT3/:WAVELENGTH".
        Assert.Equal(1550e-9, double.Parse(frame.Settings["ATT3/:WAVELENGTH"], CultureInfo.InvariantCulture), 1e-15);
        Assert.Equal(15.25, await att.GetAttValue(default, 3));
        // Slot 1 was never set and reads 0.
        Assert.Equal(0.0, await att.GetAttValue(default, 1));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => att.SetAttAsync(1550, 3.0, default, 10));
        // 850 nm is refused with false, not an exception; the next two lines show that the 1550
        // nm, 15.25 dB setting on slot 3 is kept.
        Assert.False(await att.SetAttAsync(850, 5.0, default, 3));
        Assert.Equal(1550, await att.GetWavelength());
        Assert.Equal(15.25, await att.GetAttValue(default, 3));
    }

    [Fact]
    public async Task Std_PowerAtAWavelength()
    {
        var std = new Env_Std_AQ2200();
        Assert.True(await std.SetConnParam(StartFrame(-7.5, out _)));
        // The stub reports its one level, -7.5 dBm, at any accepted wavelength, and 1310 is then
        // read back as the wavelength.
        Assert.Equal(-7.5f, await std.GetPowerAsync(1310, default, 2, 1));
        Assert.Equal(1310, await Connection.RunProtocalGenAsync<int?>(std.Param!, std.StdProt.GetWavelength, null, default, 2, 1));
        Assert.Null(await std.GetPowerAsync(850, default, 2, 1));
    }

    [Fact]
    public async Task SetConnParam_FalseWhereNothingListensOrAnswers()
    {
        var std = new Env_Std_AQ2200();
        // A freshly freed port has no listener, so the connect is refused; SetConnParam returns
        // false and leaves Param null.
        Assert.False(await std.SetConnParam(new TcpConnParam("127.0.0.1", FreePort())));
        Assert.Null(std.Param);
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        try
        {
            // This listener accepts but never reads or replies. WaitAsync turns a SetConnParam
            // that never returns into a failure after 10 s instead of a hung test.
            Assert.False(await std.SetConnParam(new TcpConnParam("127.0.0.1", ((IPEndPoint)silent.LocalEndpoint).Port)).WaitAsync(TimeSpan.FromSeconds(10)));
        }
        finally { silent.Stop(); }
    }
}
