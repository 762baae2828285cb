using System.Linq;
using Xunit;

namespace RunicBow.Tests
{
    public class StartTests
    {
        public StartTests()
        {
            Host.Load();
        }

        [Fact]
        public void Start_AwakeSetsThePluginAppliesItsPatchesAndHooksSideLoader()
        {
            Assert.NotNull(RunicBowPlugin.Instance);
            Assert.Equal("Runic Bow", RunicBowPlugin.Log.SourceName);
            Assert.Contains(RunicBowPlugin.harmony.GetPatchedMethods(), m => m.DeclaringType == typeof(WeaponLoadout) && m.Name == "CanBeLoaded");
            // 27 game methods, and the RaidMode postfix that BeforePacksLoaded patches.
            Assert.Equal(28, RunicBowPlugin.harmony.GetPatchedMethods().Count());
            Assert.NotNull(RunicBowManager.RunicBowTag);
            Assert.Equal("RunicQuiverDummy", SideLoader.CustomItemVisuals.GetOrAddVisualLink(ResourcesPrefabManager.Instance.GetItemPrefab(RunicBowManager.RunicArrowID)).ItemSpecialVisuals.name);
        }
    }
}
