using GarviRia.Operator.Services;

namespace GarviRia.Operator.Tests;

// MarketService's instances take a WPF Dispatcher and can't be built here; its static members can.
public sealed class DmChannelTests
{
    [Fact]
    public void BothPeersGetTheSameDmKey()
    {
        Assert.Equal("dm:alice:bob", MarketService.DmChannel("Bob", "alice"));
        Assert.Equal(MarketService.DmChannel(" alice", "BOB"), MarketService.DmChannel("bob", "Alice"));
    }
}
