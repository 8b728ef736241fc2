/*
 * Runs Prod_Otdr_1000Mini against the otdr stub and checks the parameters the stub recorded for
 * each test run. It also checks that calling the driver before SetConnParam throws.
 */
using GLibV2.Device;
using GLibV2.IO;
using Xunit;

namespace GLibV2.Tests;

public class OtdrTests
{
    [Fact]
    public async Task TestOtdr_EveryParameterThenDefaults()
    {
        using var port = new StubPort("otdr");
        var otdr = new Prod_Otdr_1000Mini();
        Assert.True(await otdr.SetConnParam(port.Param));
        Assert.True(await Connection.RunProtocalGenAsync<bool>(otdr.Param!, otdr.FullProt.StartOtdr, null, default));
        // Run on its own with no parameters, the TestOtdr protocol returns false.
        Assert.False(await Connection.RunProtocalGenAsync<bool>(otdr.Param!, otdr.FullProt.TestOtdr, null, default));
        var started = DateTime.Now;
        Assert.True(await otdr.TestOtdr(1550, 1000, 2000, 1, GLibV2.Protocals.OtdrResolution.High));
        // The test with an average of 1 takes at least one second.
        Assert.True(DateTime.Now - started >= TimeSpan.FromSeconds(1));
        var parameters = ((InstrumentStub.Otdr)port.Instrument!).Parameters;
        string[] Sent() => new[] { "OTDR:WAV", "OTDR:PULSE", "OTDR:RANGE", "OTDR:AVG", "OTDR:RES" }.Select(k => parameters[k]).ToArray();
        Assert.Equal(new[] { "1550", "1000", "2000", "1", "HIGH" }, Sent());
        Assert.True(await otdr.TestOtdr(1310, 1));
        // The two-argument form sends 1 as the average and defaults for the rest: pulse 50000,
        // range 500000, resolution DEFAULT.
        Assert.Equal(new[] { "1310", "50000", "500000", "1", "DEFAULT" }, Sent());
    }

    [Fact]
    public async Task CallBeforeSetConnParam_Throws()
    {
        await Assert.ThrowsAsync<ArgumentNullException>(() => new Prod_Otdr_1000Mini().TestOtdr(1550, 1));
    }
}
