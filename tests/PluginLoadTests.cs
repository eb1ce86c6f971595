using System.Linq;
using R2API.Networking;
using Xunit;

namespace SurvivorFramework.Tests
{
    public class PluginLoadTests : Scene
    {
        [Fact]
        public void LoadingThePluginRegistersEveryMessageOnce()
        {
            Assert.Single(Plugins);
            Assert.Equal(8, NetworkingAPI.registeredMessages.Count);
            Assert.Equal(8, NetworkingAPI.registeredMessages.Distinct().Count());
        }
    }
}
