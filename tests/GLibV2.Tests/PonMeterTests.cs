/*
 * Tests the PON power meter drivers against an emulated instrument reached over a serial pty pair.
 * Each test builds a StubPort serving a named instrument with given power levels and connects a
 * driver through SetConnParam. It then issues commands and checks the returned values and, where
 * no read command exists, the instrument's own state. The Gen tests cover history, clock,
 * thresholds, offsets, identity and calibration. The theory runs one command sequence against two
 * frame formats, and the remaining tests cover refused input, a malformed line and calls made
 * before connecting.
 */
using GLibV2.Device;
using GLibV2.Protocals;
using InstrumentStub;
using Xunit;

namespace GLibV2.Tests;

public class PonMeterTests
{
    /// <summary>
    /// Creates the port first so the device path exists, then a fresh driver. The assertion fails
    /// the test if the driver rejects the connection parameters. The caller owns the returned port
    /// and must dispose it.
    /// </summary>
    private static async Task<(StubPort Port, T Meter)> Connect<T>(string instrument, params double[] levels) where T : IDevice, new()
    {
        var port = new StubPort(instrument, levels);
        var meter = new T();
        Assert.True(await meter.SetConnParam(port.Param));
        return (port, meter);
    }

    [Fact]
    public async Task Gen_HistoryCountAndRecord()
    {
        var (port, pon) = await Connect<Prod_Opm_Pon_Gen>("pon-gen", -11.5);
        using var _ = port;
        // The single reading here is what history record 1 later holds: wavelength 1490 and level
        // -11.5.
        Assert.Equal(-11.5f, await pon.GetPowerAsync(1490, false));
        Assert.Equal(1, await pon.GetHistoryCountAsync());
        var record = await pon.GetHistoryAsync(1);
        Assert.Equal(new[] { new OpmRecord(1490, -11.5f) }, record!.OpmRecords);
        // No SetTime call precedes the reading, and the stored year is 2000;
        // Gen_TimeSetsTheMetersClock checks the case where the clock was set.
        Assert.Equal(2000, record.TestTime!.Value.Year);
        Assert.True(await pon.WipeHistoryAsync());
        Assert.Equal(0, await pon.GetHistoryCountAsync());
    }

    [Fact]
    public async Task Gen_TimeSetsTheMetersClock()
    {
        var (port, pon) = await Connect<Prod_Opm_Pon_Gen>("pon-gen");
        using var _ = port;
        // The reading is taken after SetTime so its history timestamp comes from the clock just
        // set. The one-minute window allows for test latency.
        Assert.True(await pon.SetTime());
        await pon.GetPowerAsync(1310, false);
        Assert.InRange((await pon.GetHistoryAsync(1))!.TestTime!.Value, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
    }

    [Fact]
    public async Task Gen_ThresholdNameAndThresholdPerWavelength()
    {
        var (port, pon) = await Connect<Prod_Opm_Pon_Gen>("pon-gen");
        using var _ = port;
        Assert.True(await pon.SetThresholdNameAsync(2, "GPON"));
        Assert.Equal("GPON", await pon.GetThresholdNameAsync(2));
        // Two wavelengths go into slot 2, so reading 1490 shows that entries are kept per
        // wavelength and not overwritten by the later 1550 write.
        Assert.True(await pon.SetThresholdAsync(2, 1490, new ThresholdRecord(-25f, -28f)));
        Assert.True(await pon.SetThresholdAsync(2, 1550, new ThresholdRecord(-20f, -23f)));
        Assert.Equal(new ThresholdRecord(-25f, -28f), await pon.GetThresholdAsync(2, 1490));
    }

    [Fact]
    public async Task Gen_OffsetSetReadAndWipe()
    {
        var (port, pon) = await Connect<Prod_Opm_Pon_Gen>("pon-gen", -10);
        using var _ = port;
        // The offset is stored per wavelength and per flag, so 1550/true reads 0.75 while
        // 1550/false stays 0. A reading with the flag true applies it: -10 + 0.75 = -9.25.
        Assert.True(await pon.SetOffsetAsync(1550, true, 0.75f));
        Assert.Equal(0.75f, await pon.GetOffsetAsync(1550, true));
        Assert.Equal(0f, await pon.GetOffsetAsync(1550, false));
        Assert.Equal(-9.25f, await pon.GetPowerAsync(1550, true));
        // After the wipe, the 1550/true offset reads 0 again.
        Assert.True(await pon.WipeOffsetAsync());
        Assert.Equal(0f, await pon.GetOffsetAsync(1550, true));
    }

    [Fact]
    public async Task Gen_VersionNameSnAndBluetoothName()
    {
        var (port, pon) = await Connect<Prod_Opm_Pon_Gen>("pon-gen");
        using var _ = port;
        Assert.True(await pon.SetNameAsync("PON-X"));
        Assert.True(await pon.SetSnAsync("P42"));
        Assert.Equal(("PON-X", "P42"), await pon.GetVerAsync());
        // The Bluetooth name is checked on the emulated instrument's state because no read command
        // is used for it.
        Assert.True(await pon.SetBTName("PON-BT"));
        Assert.Equal("PON-BT", ((MeterPon)port.Instrument!).Basic.BTName);
    }

    [Fact]
    public async Task Gen_CalibrationSequence()
    {
        var (port, pon) = await Connect<Prod_Opm_Pon_Gen>("pon-gen");
        using var _ = port;
        // Calibration runs in this order: choose the wavelength, enter calibration mode, set the
        // level, write two linear points, save, exit. The saved point count is then checked on the
        // instrument.
        Assert.True(await pon.SetWavelengthAsync(1310, false));
        Assert.True(await pon.EnterCalModeAsync());
        Assert.True(await pon.SetLevelAsync(3));
        Assert.True(await pon.SetLinearAsync(1, -10f));
        Assert.True(await pon.SetLinearAsync(2, -30f));
        Assert.True(await pon.SaveCalAsync());
        Assert.True(await pon.ExitCalModeAsync());
        Assert.Equal(2, ((MeterPon)port.Instrument!).Basic.SavedLinear.Count);
        // Once calibration mode has been exited, SetLevelAsync is refused and returns false.
        Assert.False(await pon.SetLevelAsync(1));
    }

    [Fact]
    public async Task Gen_ThresholdSetLeftOut_NotSupported()
    {
        var (port, pon) = await Connect<Prod_Opm_Pon_Gen>("pon-gen");
        using var _ = port;
        // The Gen driver has no threshold-set command and throws instead of returning a value.
        await Assert.ThrowsAsync<NotSupportedException>(() => pon.GetThresholdSetAsync(1));
    }

    [Theory]
    [InlineData("pon-hex", 1310)]
    [InlineData("pon-3g10", 1577)]
    public async Task G10_FramesRoundTrip(string instrument, int third)
    {
        using var port = new StubPort(instrument, -10);
        // pon-3g10 is driven by the Prod_Opm_Pon_3G10 subclass. Its third threshold wavelength is
        // 1577, where pon-hex uses 1310.
        Prod_Opm_Pon_2G10 pon = instrument == "pon-hex" ? new Prod_Opm_Pon_2G10() : new Prod_Opm_Pon_3G10();
        Assert.True(await pon.SetConnParam(port.Param));
        Assert.True(await pon.SetNameAsync("PON-X"));
        Assert.True(await pon.SetSnAsync("P42"));
        Assert.Equal(("PON-X", "P42"), await pon.GetVerAsync());
        Assert.True(await pon.SetTime());
        Assert.True(await pon.SetOffsetAsync(1550, true, 0.75f));
        // With the 1550/true offset of 0.75, -10 reads as -9.25, while the flag false gives the
        // raw -10.
        Assert.Equal(-9.25f, await pon.GetPowerAsync(1550, true));
        Assert.Equal(-10f, await pon.GetPowerAsync(1550, false));
        // The two readings make two history records. Record 1 is the offset reading (1550, -9.25),
        // timestamped after SetTime.
        Assert.Equal(2, await pon.GetHistoryCountAsync());
        var record = await pon.GetHistoryAsync(1);
        Assert.Equal(new[] { new OpmRecord(1550, -9.25f) }, record!.OpmRecords);
        Assert.InRange(record.TestTime!.Value, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        Assert.True(await pon.SetThresholdAsync(3, 1490, new ThresholdRecord(-24f, -27f)));
        Assert.Equal(new ThresholdRecord(-24f, -27f), await pon.GetThresholdAsync(3, 1490));
        var set = new[] { (1490, new ThresholdRecord(-25f, -28f)), (1550, new ThresholdRecord(-20f, -23.5f)), (third, new ThresholdRecord(-18f, -21f)) };
        Assert.True(await pon.SetThresholdSetAsync(3, set));
        // The read returns entries sorted by wavelength, so the expected value is ordered by
        // Item1. For pon-hex this moves 1310 to the front.
        Assert.Equal(set.OrderBy(t => t.Item1), await pon.GetThresholdSetAsync(3));
    }

    [Fact]
    public async Task G3G10_ThresholdSetOfOtherWavelengthsRefused()
    {
        var (port, pon) = await Connect<Prod_Opm_Pon_3G10>("pon-3g10");
        using var _ = port;
        var set = new[] { (1310, new ThresholdRecord(-25f, -28f)), (1490, new ThresholdRecord(-20f, -23f)), (1550, new ThresholdRecord(-18f, -21f)) };
        // A set that includes 1310, a wavelength outside those pon-3g10 uses in
        // G10_FramesRoundTrip, is refused with ArgumentOutOfRangeException.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => pon.SetThresholdSetAsync(1, set));
    }

    [Fact]
    public void G3G10_LineThatIsNotHexIsAnAnalysisError()
    {
        // The parser runs directly on a raw line whose characters after the prefix are not hex
        // digits. It reports failure and hands back an AnalysisException instead of throwing.
        Assert.False(new Prot_ProdPon_3G10HexString().GetPower!.TryAnalysisGen("A5ZZ\r\n"u8.ToArray(), out _, out var ex));
        Assert.IsType<AnalysisException>(ex);
    }

    [Fact]
    public async Task Hex_AllAdcChannelPowers()
    {
        // The first level, -10, does not appear in the result. The other three levels come back,
        // in order, as the three ADC channel powers.
        var (port, pon) = await Connect<Prod_Opm_Pon_Hex>("pon-hex", -10, -1.5, -20.25, -40);
        using var _ = port;
        Assert.Equal(new[] { -1.5f, -20.25f, -40f }, await pon.GetAllPower_Adc_ChannelAsync());
    }

    [Fact]
    public async Task CallBeforeSetConnParam_Throws()
    {
        // Without SetConnParam the drivers have no port, and these commands throw
        // ArgumentNullException.
        await Assert.ThrowsAsync<ArgumentNullException>(() => new Prod_Opm_Pon_Gen().GetHistoryCountAsync());
        await Assert.ThrowsAsync<ArgumentNullException>(() => new Prod_Opm_Pon_Hex().GetAllPower_Adc_ChannelAsync());
    }
}
