/*
 * Runs each serial environment driver against its stub through a StubPort: attenuators, relay,
 * optical switches, power supply and standard meter. Each test checks the values the driver reads
 * back and the state the stub recorded. Further tests cover connecting where nothing answers and
 * calling a driver before SetConnParam.
 */
using GLibV2.Device;
using GLibV2.IO;
using GLibV2.Protocals;
using InstrumentStub;
using Xunit;

namespace GLibV2.Tests;

public class EnvSerialTests
{
    [Fact]
    public async Task Att2S02_SetThenReadBack()
    {
        using var port = new StubPort("2s02");
        var att = new Env_Att_2S02();
        Assert.True(await att.SetConnParam(port.Param));
        Assert.True(await att.SetAttAsync(1550, 12.5));
        Assert.Equal((1550, 12.5), (((Att2S02)port.Instrument!).Wavelength, ((Att2S02)port.Instrument!).Att));
        Assert.Equal(1550, await att.GetWavelength());
        Assert.Equal(12.5, await att.GetAttValue());
        // 70 dB is out of range for the 2S02.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => att.SetAttAsync(1550, 70.0));
    }

    [Theory]
    [InlineData("wg3020")]
    [InlineData("wg3019")]
    public async Task AttWG_SetIdnThenReadBack(string model)
    {
        using var port = new StubPort(model);
        // Env_Att_WG3019 is assignable to Env_Att_WG3020, so it derives from it.
        Env_Att_WG3020 att = model == "wg3020" ? new Env_Att_WG3020() : new Env_Att_WG3019();
        Assert.True(await att.SetConnParam(port.Param));
        Assert.True(await att.SetAttAsync(1545, 7.26));
        // The 1545 nm sent is expected to land on 1550 nm on the WG3020 and on 1310 nm on the
        // WG3019.
        Assert.Equal(model == "wg3020" ? 1550 : 1310, ((AttWG)port.Instrument!).Wavelength);
        Assert.True(att.TryIdn(out var idn, out var ex), ex?.Message);
        Assert.Contains(model.ToUpper(), (string)idn!);
        // 7.26 dB reads back as 7.3, one decimal.
        Assert.Equal(7.3, await att.GetAttValue());
    }

    [Fact]
    public async Task WG3020_RefusesAWG3019()
    {
        using var port = new StubPort("wg3019");
        // The derived relation does not carry over to identity: the WG3020 driver refuses a
        // WG3019.
        Assert.False(await new Env_Att_WG3020().SetConnParam(port.Param));
    }

    [Fact]
    public async Task LCUSX8_SetDelaySwitchesOnThenOff()
    {
        using var port = new StubPort("lcusx8");
        var relay = new Env_Delay_LCUSX8();
        Assert.True(await relay.SetConnParam(port.Param));
        // Not awaited yet, so the switch-on can be observed: at 300 ms of the 800 ms delay channel
        // 3 reads ON, and once the task completes it reads OFF.
        var delay = relay.SetDelay(3, TimeSpan.FromMilliseconds(800));
        await Task.Delay(300);
        Assert.Contains("CH3:ON", (string)(await relay.IdnAsync())!);
        Assert.True(await delay);
        Assert.Contains("CH3:OFF", (string)(await relay.IdnAsync())!);
        using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
        // Cancelling at 300 ms of a 5 s delay throws, and the next line shows channel 3 still ends
        // up OFF.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => relay.SetDelay(3, TimeSpan.FromSeconds(5), cancel.Token));
        Assert.Contains("CH3:OFF", (string)(await relay.IdnAsync())!);
    }

    [Theory]
    [InlineData("jw8402", 5)]
    [InlineData("wg3034", 20)]
    public async Task Switch_SetChannel(string model, int channel)
    {
        using var port = new StubPort(model);
        IEnv_Os os = model == "jw8402" ? new Env_Os_JW8402() : new Env_Os_WG3034();
        Assert.True(await os.SetConnParam(port.Param));
        Assert.True(await os.SetChannel(channel));
        // The channel is read back through the GetChannel protocol directly: channel 5 of 8 on the
        // JW8402, 20 of 24 on the WG3034.
        Assert.Equal(channel, await Connection.RunProtocalGenAsync<int?>(os.Param!, os.OsProt!.GetChannel, null, default));
    }

    [Fact]
    public async Task WG3023_SecondSetOfSameChannelSkips_AndChannel9Refused()
    {
        using var port = new StubPort("wg3023");
        var os = new Env_Os_WG3023();
        Assert.True(await os.SetConnParam(port.Param));
        Assert.True(await os.SetChannel(4));
        // Setting the same channel again returns true, but Sets stays 1, so the second order was
        // never sent.
        Assert.True(await os.SetChannel(4));
        Assert.Equal(1, ((Switch)port.Instrument!).Sets);
        // Channel 9 is above the WG3023's 8 channels.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => os.SetChannel(9));
    }

    [Fact]
    public async Task GPDX303S_RemoteLocalCurrentVolt()
    {
        // Levels map as currents (0.1, 0.512) and voltages (3, 5), so channel 2 reports 0.512 A
        // and 5 V.
        using var port = new StubPort("gpdx303s", 0.1, 3, 0.512, 5);
        var ps = new Env_PowerSupply_GPD_X303S();
        Assert.True(await ps.SetConnParam(port.Param));
        Assert.True(await ps.RemoteModeAsync());
        Assert.True(((PowerSupplyGPD)port.Instrument!).Remote);
        Assert.Equal(0.512, await ps.OutCurrentAsync(2));
        Assert.Equal(5.0, await ps.OutVoltAsync(2));
        Assert.True(await ps.LocalModeAsync());
        Assert.False(((PowerSupplyGPD)port.Instrument!).Remote);
    }

    [Fact]
    public async Task OLP55_PowerAtAWavelength()
    {
        using var port = new StubPort("olp55", -12.34);
        var std = new Env_Std_OLP55();
        Assert.True(await std.SetConnParam(port.Param));
        Assert.Equal(-12.34f, await std.GetPowerAsync(1490));
        Assert.Equal(1490, await Connection.RunProtocalGenAsync<int?>(std.Param!, std.StdProt.GetWavelength, null, default));
        // 1700 nm is refused, and the reading comes back null.
        Assert.Null(await std.GetPowerAsync(1700));
    }

    [Fact]
    public async Task SetConnParam_FalseWhereNothingAnswers()
    {
        // Nothing answers, so SetConnParam is false and Param stays null.
        using var port = new StubPort(null);
        var os = new Env_Os_JW8402();
        Assert.False(await os.SetConnParam(port.Param));
        Assert.Null(os.Param);
    }

    [Fact]
    public async Task CallBeforeSetConnParam_Throws()
    {
        await Assert.ThrowsAsync<ArgumentNullException>(() => new Env_Att_WG3020().SetAttAsync(1550, 1));
        await Assert.ThrowsAsync<ArgumentNullException>(() => new Env_PowerSupply_GPD_X303S().OutVoltAsync(1));
    }
}
