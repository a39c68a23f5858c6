using Xunit;

namespace SoltaTor.Tests;

public class StartTests
{
    [Fact]
    public void EveryFeatureIsEnabledAtStart()
    {
        using var host = new Host();
        Assert.Contains("Ready: 11 independent features enabled", Host.Log);
        Assert.DoesNotContain("Feature disabled", Host.Log);
    }
}
