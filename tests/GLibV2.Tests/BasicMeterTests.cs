/*
 * Drives the basic power meters (Prod_Opm_Basic_Gen, _1000 and _1000Mini) against MeterBasic stubs
 * reached through StubPort, which each test disposes with using. Each test calls the driver and
 * asserts its replies, and where the stub exposes state it also checks what the stub recorded:
 * SavedLinear, Iso, VflOn, VflPower, VflCal, BTName. Expected powers are the stub's configured
 * level plus any ratio set, so every number can be traced from the arguments given.
 */
using GLibV2.Device;
using InstrumentStub;
using Xunit;

namespace GLibV2.Tests;

public class BasicMeterTests
{
    /// <summary>
    /// Returns the port with the meter so that the caller owns its disposal.
    /// </summary>
    private static async Task<(StubPort Port, Prod_Opm_Basic_Gen Meter)> Gen(double power = -10)
    {
        var port = new StubPort("basic-gen", power);
        var meter = new Prod_Opm_Basic_Gen();
        Assert.True(await meter.SetConnParam(port.Param));
        return (port, meter);
    }

    [Fact]
    public async Task Gen_VersionNameAndSn()
    {
        var (port, meter) = await Gen();
        using var _ = port;
        Assert.True(await meter.SetNameAsync("OPM-X"));
        Assert.True(await meter.SetSnAsync("S123"));
        Assert.Equal(("OPM-X", "S123"), await meter.GetVerAsync());
    }

    [Fact]
    public async Task Gen_WavelengthAndPowerAtAWavelength()
    {
        var (port, meter) = await Gen(-3.21);
        using var _ = port;
        Assert.True(await meter.SetWavelengthAsync(1550));
        Assert.Equal(1550, await meter.GetWavelengthAsync());
        // The reading is the configured -3.21 dBm whatever the wavelength. Asking at 1310 also
        // switches the meter, as the next line reads 1310 back.
        Assert.Equal(-3.21f, await meter.GetPowerAsync(1310));
        Assert.Equal(1310, await meter.GetWavelengthAsync());
    }

    [Fact]
    public async Task Gen_CalibrationWithSaveAndWipe_AndPoint3Refused()
    {
        var (port, meter) = await Gen();
        using var _ = port;
        // Outside calibration mode SetLevelAsync is refused.
        Assert.False(await meter.SetLevelAsync(1));
        Assert.True(await meter.EnterCalModeAsync(1310));
        // The three-argument form stores at point 1 of level 2. The two-argument form on the next
        // line ends up at point 2 of level 2, as the saved table checked below shows.
        Assert.True(await meter.SetLinearAsync(2, 1, -10f));
        Assert.True(await meter.SetLinearAsync(2, -20f));
        await Assert.ThrowsAsync<ArgumentException>(() => meter.SetLinearAsync(3, -30f));
        Assert.True(await meter.ExitCalModeAsync(save: true));
        // saved is the stub's table itself, so the Empty check after the wipe requires the wipe to
        // clear that same collection.
        var saved = ((MeterBasic)port.Instrument!).SavedLinear;
        Assert.Equal(new[] { ((2, 1), -10.0), ((2, 2), -20.0) }, saved.OrderBy(p => p.Key.Point).Select(p => (p.Key, p.Value)));
        // After ExitCalModeAsync, SetLevelAsync is refused again.
        Assert.False(await meter.SetLevelAsync(1));
        Assert.True(await meter.WipeLinearAsync());
        Assert.Empty(saved);
    }

    [Fact]
    public async Task Gen_Ratio()
    {
        var (port, meter) = await Gen(-10);
        using var _ = port;
        Assert.True(await meter.SetRatioAsync(1550, 0.5f));
        // The ratio is added to the reading: -10 + 0.5 = -9.5 dBm. Wiping it gives -10 again.
        Assert.Equal(-9.5f, await meter.GetPowerAsync());
        Assert.True(await meter.WipeRatioAsync());
        Assert.Equal(-10f, await meter.GetPowerAsync());
    }

    [Fact]
    public async Task Gen_Iso_1310Refused()
    {
        var (port, meter) = await Gen();
        using var _ = port;
        Assert.True(await meter.SetIsoAsync(1490));
        Assert.Equal(1490, ((MeterBasic)port.Instrument!).Iso);
        // 1490 nm is accepted for Iso and 1310 nm is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => meter.SetIsoAsync(1310));
    }

    [Fact]
    public async Task Gen_HistoryCountRecordAndWipe_Id0Refused()
    {
        var (port, meter) = await Gen(-4.5);
        using var _ = port;
        Assert.True(await meter.SetWavelengthAsync(1490));
        await meter.GetPowerAsync();
        await meter.GetPowerAsync();
        // Each of the two readings adds one history record.
        Assert.Equal(2, await meter.GetHistoryCountAsync());
        Assert.Equal(new GLibV2.Protocals.OpmRecord(1490, -4.5f), await meter.GetHistoryAsync(2));
        // Records are numbered from 1, so id 0 is out of range.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => meter.GetHistoryAsync(0));
        Assert.True(await meter.WipeHistoryAsync());
        Assert.Equal(0, await meter.GetHistoryCountAsync());
    }

    [Fact]
    public async Task Gen_VflOnItsPowerAndOff()
    {
        var (port, meter) = await Gen();
        using var _ = port;
        var vfl = (MeterBasic)port.Instrument!;
        // VFL power is refused while the VFL is off.
        Assert.False(await meter.SetVflPowerAsync(1.5f));
        Assert.True(await meter.TurnVflAsync(true, 2));
        Assert.True(await meter.SetVflPowerAsync(1.5f));
        Assert.True(await meter.CalVflPowerAsync(1.4f));
        Assert.Equal((true, 1.5, 1.4), (vfl.VflOn, vfl.VflPower, vfl.VflCal));
        Assert.True(await meter.TurnVflAsync(false, 0));
        Assert.False(vfl.VflOn);
    }

    [Fact]
    public async Task Gen_BluetoothName()
    {
        var (port, meter) = await Gen();
        using var _ = port;
        Assert.True(await meter.SetBTNameAsync("OPM-BT"));
        Assert.Equal("OPM-BT", ((MeterBasic)port.Instrument!).BTName);
    }

    [Fact]
    public async Task Gen_ExtraWavelengthInsertListDelete()
    {
        var (port, meter) = await Gen();
        using var _ = port;
        Assert.True(await meter.SetExtraWavelengthAsync(1625, true));
        Assert.True(await meter.SetExtraWavelengthAsync(1270, true));
        // The list comes back in ascending order even though 1625 was inserted first.
        Assert.Equal(new[] { 1270, 1625 }, await meter.GetExtraWavelengthsAsync());
        Assert.True(await meter.SetExtraWavelengthAsync(1625, false));
        // Deleting a wavelength that is no longer listed returns false.
        Assert.False(await meter.SetExtraWavelengthAsync(1625, false));
        Assert.Equal(new[] { 1270 }, await meter.GetExtraWavelengthsAsync());
    }

    [Fact]
    public async Task Basic1000_PowerRatioExitRatioModeAndWipe()
    {
        using var port = new StubPort("basic-1000", -8);
        var meter = new Prod_Opm_Basic_1000();
        Assert.True(await meter.SetConnParam(port.Param));
        Assert.True(await meter.SetRatioAsync(1550, 1.25f));
        // -8 + 1.25 = -6.75 dBm at 1550 nm.
        Assert.Equal(-6.75f, await meter.GetPowerAsync(1550));
        Assert.True(await meter.ExitRatioModeAsync());
        // Leaving ratio mode drops the offset but keeps 1550 nm as the wavelength.
        Assert.Equal(-8f, await meter.GetPowerAsync());
        Assert.Equal(1550, await meter.GetWavelengthAsync());
        Assert.True(await meter.WipeRatioAsync());
    }

    [Fact]
    public async Task Basic1000Mini_PowerRatioAndExitRatioMode()
    {
        using var port = new StubPort("basic-1000mini", -8);
        var meter = new Prod_Opm_Basic_1000Mini();
        Assert.True(await meter.SetConnParam(port.Param));
        Assert.Equal(-8f, await meter.GetPowerAsync(1310));
        Assert.Equal(1310, await meter.GetWavelengthAsync());
        // The 1000Mini's ratio takes no wavelength: -8 + 0.5 = -7.5 dBm.
        Assert.True(await meter.SetRatioAsync(0.5f));
        Assert.Equal(-7.5f, await meter.GetPowerAsync());
        Assert.True(await meter.ExitRatioModeAsync());
        Assert.Equal(-8f, await meter.GetPowerAsync());
    }

    [Fact]
    public async Task SetConnParam_FalseOnAnotherInstrument()
    {
        using var wg3020 = new StubPort("wg3020");
        // SetConnParam checks which instrument answers. The Gen driver refuses a WG3020 and also
        // another basic model, and the 1000 driver refuses an OTDR.
        Assert.False(await new Prod_Opm_Basic_Gen().SetConnParam(wg3020.Param));
        using var basic1000 = new StubPort("basic-1000");
        Assert.False(await new Prod_Opm_Basic_Gen().SetConnParam(basic1000.Param));
        using var otdr = new StubPort("otdr");
        Assert.False(await new Prod_Opm_Basic_1000().SetConnParam(otdr.Param));
    }

    [Fact]
    public async Task CallBeforeSetConnParam_Throws()
    {
        // Before SetConnParam, Param is unset and calls throw ArgumentNullException.
        await Assert.ThrowsAsync<ArgumentNullException>(() => new Prod_Opm_Basic_Gen().GetVerAsync());
        await Assert.ThrowsAsync<ArgumentNullException>(() => new Prod_Opm_Basic_1000().GetPowerAsync(1310));
    }
}
