/*
 * Checks that the framework plugin loads once with its eight network messages each registered a
 * single time. It also checks that calling Framework.Init again adds neither messages nor a second
 * copy of its hooks.
 */
using System.Linq;
using R2API.Networking;
using SurvivorFramework.Forms;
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

        [Fact]
        public void ASecondInitRegistersAndHooksNothingAgain()
        {
            Framework.Init();
            Assert.Equal(8, NetworkingAPI.registeredMessages.Count);
            FormController f = null;
            var b = Body(go => { f = go.AddComponent<FormController>(); f.forms.Add(new FormDef { buff = Buff("F"), speed = () => 0.5f }); });
            f.Request(1);
            Run(0.04f);
            // 10.5 is the base 7 with the form's 0.5 bonus applied a single time.
            Assert.Equal(10.5f, b.moveSpeed, 3);
        }
    }
}
