/*
 * Checks what plugin startup and pack loading leave behind: the plugin instance, logger and
 * Harmony patches, the Runic Bow tag, the guard that skips the RaidMode postfix while a Runic Bow
 * is held, and the prefab changes made when SideLoader packs load. The last test runs
 * OnPacksLoaded again against an altered prefab table to reach the error and warning paths.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static RunicBow.RunicBowManager;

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
            // 27 game methods, and the RaidMode postfix that BeforePacksLoaded patches.
            Assert.Equal(28, RunicBowPlugin.harmony.GetPatchedMethods().Count());
            Assert.NotNull(RunicBowManager.RunicBowTag);
            Assert.Equal("RunicQuiverDummy", SideLoader.CustomItemVisuals.GetOrAddVisualLink(Host.Prefab(RunicArrowID)).ItemSpecialVisuals.name);
        }

        [Fact]
        public void TagAndRaidModeGuard_RaidModeSkippedOnlyWhileARunicBowIsHeld()
        {
            Character player = Host.Character();
            Item bow = Host.Give(player, RunicBowID);
            Assert.True(bow.HasTag(RunicBowManager.RunicBowTag));
            // Runs is read first because other tests may already have called the postfix.
            int runs = RaidMode.CharacterEquipment_Update.Runs;

            // Called directly while the Runic Bow is equipped, the postfix body is skipped and
            // Runs stays the same.
            RaidMode.CharacterEquipment_Update.Postfix(player.Inventory.Equipment);
            Assert.Equal(runs, RaidMode.CharacterEquipment_Update.Runs);

            // After item 2200000 is given and equipped, the same call runs the body once.
            Host.Give(player, 2200000);
            RaidMode.CharacterEquipment_Update.Postfix(player.Inventory.Equipment);
            Assert.Equal(runs + 1, RaidMode.CharacterEquipment_Update.Runs);
        }

        [Fact]
        public void PackSetup_ArrowGetsItsQuiverVisualAndProjectileBowItsIconSkillsAcceptBows()
        {
            var arrow = (Ammunition)Host.Prefab(RunicArrowID);
            var vanilla = (Ammunition)Host.Prefab(5200001);
            var projectile = arrow.ProjectileFXPrefab.GetComponent<ProjectileItem>();
            var raycast = projectile.GetComponent<RaycastProjectile>();
            // The arrow must get its own projectile prefab rather than sharing item 5200001's, set
            // to end at the end of its trajectory and pointing back to the arrow.
            Assert.NotSame(vanilla.ProjectileFXPrefab, arrow.ProjectileFXPrefab);
            Assert.True(projectile.EphemeralProjectile);
            Assert.Equal(ProjectileItem.CollisionBehaviorTypes.AtEndOfTrajectory, projectile.CollisionBehavior);
            Assert.Equal(RunicArrowID, Traverse.Create(projectile).Field<int>("m_itemID").Value);
            Assert.Same(arrow, Traverse.Create(projectile).Field<Item>("m_item").Value);
            Assert.Same(projectile.gameObject, raycast.ProjectileVisualsToDisable);
            Assert.Equal(EquipmentSoundMaterials.None, raycast.ImpactSoundMaterial);

            var summoned = Host.Prefab(RunicBowID).GetComponent<SummonedEquipment>();
            Assert.Same(ResourcesPrefabManager.Instance.GetStatusEffectPrefab("RunicBow").StatusIcon, summoned.StatusIcon);
            // Each listed attack skill must include bows among its required weapon types.
            foreach (int skillID in new[] { 8200100, 8200101, 8200102, 8200103, 2502001, 8200310 })
            {
                Assert.Contains(Weapon.WeaponType.Bow, ((AttackSkill)Host.Prefab(skillID)).RequiredWeaponTypes);
            }
        }

        [Fact]
        public void PackSetup_NoArrowPrefabIsAnErrorAndABowWithoutSummonedEquipmentAWarning()
        {
            var prefabs = ResourcesPrefabManager.Instance.ItemPrefabs;
            var arrow = (Ammunition)prefabs[RunicArrowID];
            Item bow = prefabs[RunicBowID];
            Transform projectile = arrow.ProjectileFXPrefab;

            prefabs.Remove(RunicArrowID);
            // With the arrow removed from the shared prefab table, OnPacksLoaded logs an error
            // naming the expected pack path and leaves the arrow's projectile prefab unchanged.
            string output = Host.Output(RunicBowManager.OnPacksLoaded);
            // Prefabs are restored right after each call and before any assertion, so a failure
            // cannot leave the table altered for later tests.
            prefabs[RunicArrowID] = arrow;
            Assert.Contains("[Error] [Runic Bow] Could not find the Runic Arrow prefab", output);
            Assert.Contains("SideLoader/Items/-88001_RunicArrow", output);
            Assert.Same(projectile, arrow.ProjectileFXPrefab);

            prefabs[RunicBowID] = prefabs[2200000];
            output = Host.Output(RunicBowManager.OnPacksLoaded);
            prefabs[RunicBowID] = bow;
            Assert.Contains("[Warning] [Runic Bow] No SummonedEquipment on the bow prefab", output);
        }
    }
}
