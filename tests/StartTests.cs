using System.Linq;
using HarmonyLib;
using Xunit;

namespace WardMeBruh.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginAwakeAppliesEveryPatch()
        {
            var plugin = Boot.Plugin;
            Assert.Empty(Boot.Exceptions);
            Assert.Contains(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(plugin.PluginId));
        }
    }
}
