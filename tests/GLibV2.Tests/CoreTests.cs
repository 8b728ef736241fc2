/*
 * Checks GLibV2 core pieces. It covers how ParamsVerifyAttribute matches arguments to declared
 * types, and how Connection behaves when verification refuses or no readable reply arrives over a
 * serial StubPort. It also checks the results ProtocalEx.IsDisable gives for a few protocol
 * members.
 */
using GLibV2.IO;
using GLibV2.Protocals;
using GLibV2.Utils;
using Xunit;

namespace GLibV2.Tests;

public class CoreTests
{
    [Fact]
    public void VerifyParams_ChecksCountTypeAndNull()
    {
        // null passes for string and int? but fails for int. A double fails for int, and too few
        // arguments fail.
        var attr = new ParamsVerifyAttribute(typeof(int), typeof(string), typeof(int?));
        Assert.True(attr.VerifyParams(1, "a", null!));
        Assert.True(attr.VerifyParams(1, null!, null!));
        Assert.False(attr.VerifyParams(1.0, "a", null!));
        Assert.False(attr.VerifyParams(null!, "a", null!));
        Assert.False(attr.VerifyParams(1, "a"));
    }

    [Fact]
    public async Task RunProtocalAsync_RefusingVpThrowsBeforeSending()
    {
        using var port = new StubPort("wg3023");
        Connection.SerialConnParamInLock(port.Param);
        var setChannel = new Prot_EnvOs_WG3023().SetChannel;
        // The analyser accepts any reply bytes as the result, so only verification can stop this
        // call.
        var p = new Protocal("SetChannel", setChannel.TryGenerateOrder, (byte[] data, out object? result, out AnalysisException? ex) => { (result, ex) = (data, null); return true; }, TimeSpan.FromSeconds(2));
        var refused = new ArgumentOutOfRangeException("args");
        VerifyParams vp = (out ArgumentException? ex, object[] args) => { ex = refused; return false; };
        // The exact exception from the verifier comes back out, and the stub's Sets count of 0
        // shows that no order reached the switch.
        Assert.Same(refused, await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => Connection.RunProtocalAsync(port.Param, p, vp, default, 4)));
        Assert.Equal(0, ((InstrumentStub.Switch)port.Instrument!).Sets);
    }

    [Fact]
    public void TryRunProtocalSerialGen_FalseWithoutAReply_AndAnalysisErrorGiven()
    {
        // A StubPort given no instrument name: the tests expect nothing to answer on it.
        using var silent = new StubPort(null);
        Connection.SerialConnParamInLock(silent.Param);
        Assert.False(Connection.TryRunProtocalSerialGen(silent.Param, new Prot_EnvOs_WG3023().SetChannel, null, out _, out _, 4));
        using var other = new StubPort("wg3020");
        Connection.SerialConnParamInLock(other.Param);
        // A WG3020 answers, but the WG3023 GetChannel analyser cannot read the reply, so the error
        // given is an AnalysisException.
        Assert.False(Connection.TryRunProtocalSerialGen(other.Param, new Prot_EnvOs_WG3023().GetChannel, null, out _, out var ex));
        Assert.IsType<AnalysisException>(ex);
    }

    [Fact]
    public void IsDisable_MemberGivenOrLeftOut()
    {
        // Expected results: the PON Gen protocol enables GetHistoryCountAsync and TurnVfl but
        // disables GetThresholdSetAsync, and the Basic 1000 protocol disables GetVerAsync.
        Assert.False(ProtocalEx.IsDisable(new Prot_ProdPon_Gen(), "GetHistoryCountAsync"));
        Assert.False(ProtocalEx.IsDisable(new Prot_ProdPon_Gen(), "TurnVfl"));
        Assert.True(ProtocalEx.IsDisable(new Prot_ProdPon_Gen(), "GetThresholdSetAsync"));
        Assert.True(ProtocalEx.IsDisable(new Prot_ProdBasic_1000(), "GetVerAsync"));
    }
}
