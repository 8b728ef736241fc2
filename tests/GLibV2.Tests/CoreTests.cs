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

    [Fact]
    public void IsDisable_MemberGivenOrLeftOut()
    {
        Assert.False(ProtocalEx.IsDisable(new Prot_ProdPon_Gen(), "GetHistoryCountAsync"));
        Assert.False(ProtocalEx.IsDisable(new Prot_ProdPon_Gen(), "TurnVfl"));
        Assert.True(ProtocalEx.IsDisable(new Prot_ProdPon_Gen(), "GetThresholdSetAsync"));
        Assert.True(ProtocalEx.IsDisable(new Prot_ProdBasic_1000(), "GetVerAsync"));
    }
}
