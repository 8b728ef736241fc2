using GLibV2.Protocals;
using GLibV2.Utils;
using Xunit;

namespace GLibV2.Tests;

public class CoreTests
{
    [Fact]
    public void VerifyParams_ChecksCountTypeAndNull()
    {
        var attr = new ParamsVerifyAttribute(typeof(int), typeof(string), typeof(int?));
        Assert.True(attr.VerifyParams(1, "a", null!));
        Assert.True(attr.VerifyParams(1, null!, null!));
        Assert.False(attr.VerifyParams(1.0, "a", null!));
        Assert.False(attr.VerifyParams(null!, "a", null!));
        Assert.False(attr.VerifyParams(1, "a"));
    }

    private sealed class PartProt : IProt_ProdCalEx
    {
        public Protocal Idn { get; } = new("Idn", (out byte[]? o, out Exception? e, VerifyParams? vp, object[] a) => { o = new byte[] { 1 }; e = null; return true; },
            (byte[] d, out object? r, out AnalysisException? e) => { r = d; e = null; return true; }, TimeSpan.FromSeconds(1));
        public Protocal<float[]?>? GetAllPower_Adc_Channel => null;
    }

    [Fact]
    public void IsDisable_MemberGivenOrLeftOut()
    {
        var prot = new PartProt();
        Assert.False(ProtocalEx.IsDisable(prot, "IdnAsync"));
        Assert.True(ProtocalEx.IsDisable(prot, "GetAllPower_Adc_ChannelAsync"));
    }
}
