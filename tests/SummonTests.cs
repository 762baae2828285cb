/*
 * Tests summoned-equipment expiry, the Banished status and clearing of an orphaned Runic Bow
 * status. Expiry tests call FreeSummon and check whether the bow is still among WorldItems and
 * whether the RunicBow status remains. The other tests step frames through Host and check which
 * statuses survive.
 */
using HarmonyLib;
using SideLoader;
using UnityEngine;
using Xunit;
using static RunicBow.RunicBowManager;

namespace RunicBow.Tests
{
    public class SummonTests
    {
        public SummonTests()
        {
            Host.Load();
        }

        /// <summary>
        /// Adds the RunicBow status first, then gives and equips a Runic Bow, returned through out.
        /// </summary>
        private static Character PlayerWithBowStatus(out Item bow)
        {
            Character player = Host.Character();
            player.StatusEffectMngr.AddStatusEffect(ResourcesPrefabManager.Instance.GetStatusEffectPrefab("RunicBow"), player, null);
            bow = Host.Give(player, RunicBowID);
            return player;
        }

        [Fact]
        public void SummonExpiry_HeldMidDrawThenFreedAndTheStatusCleansed()
        {
            Character player = PlayerWithBowStatus(out Item bow);
            var summon = bow.GetComponent<SummonedEquipment>();
            player.StartAttack(0, 0);
            string output = Host.Output(() =>
            {
                // Two expiry calls mid-draw: the bow stays in the world, m_unsummonWanted is set
                // and the held message is logged only once.
                summon.FreeSummon(true);
                summon.FreeSummon(true);
            });
            Assert.True(Host.InWorld(bow));
            Assert.True(Traverse.Create(summon).Field<bool>("m_unsummonWanted").Value);
            Assert.Single(output.Split('\n'), l => l.Contains("Runic Bow expired mid-draw - held until the draw ends."));

            // After the release, one more expiry call removes the bow, logs the after-draw message
            // and drops the RunicBow status.
            player.AttackReleased();
            output = Host.Output(() => summon.FreeSummon(true));
            Assert.False(Host.InWorld(bow));
            Assert.Contains("Runic Bow expired after the draw ended.", output);
            Assert.Null(player.StatusEffectMngr.GetStatusEffectOfName("RunicBow"));
        }

        [Fact]
        public void SummonExpiry_RangeAimHoldsNonExpiryFreesAndOtherItemsAreTheGames()
        {
            Character player = PlayerWithBowStatus(out Item bow);
            // RangeSkillAim alone is enough to hold an expiring bow.
            player.RangeSkillAim = true;
            bow.GetComponent<SummonedEquipment>().FreeSummon(true);
            Assert.True(Host.InWorld(bow));

            Item other = Host.Give(player, 2200000);
            // A SummonedEquipment added to a non-Runic item is freed at once and leaves the
            // RunicBow status in place.
            other.gameObject.AddComponent<SummonedEquipment>().FreeSummon(true);
            Assert.False(Host.InWorld(other));
            Assert.NotNull(player.StatusEffectMngr.GetStatusEffectOfName("RunicBow"));

            // FreeSummon(false) frees the bow even while still aiming, and the status goes with
            // it.
            bow.GetComponent<SummonedEquipment>().FreeSummon(false);
            Assert.False(Host.InWorld(bow));
            Assert.Null(player.StatusEffectMngr.GetStatusEffectOfName("RunicBow"));
        }

        [Fact]
        public void Banished_RefusedForCharactersWithDeathEventsAndCleansedWhenAddedInactive()
        {
            var banished = new GameObject("Banished").AddComponent<StatusEffect>();
            banished.IdentifierName = "Banished";
            Character boss = Host.Character(false);
            boss.HasEventOnDeath = true;
            // A character with HasEventOnDeath refuses Banished, so AddStatusEffect returns null,
            // while a status such as Discipline is still accepted.
            Assert.Null(boss.StatusEffectMngr.AddStatusEffect(banished, null, null));
            Assert.NotNull(boss.StatusEffectMngr.AddStatusEffect(ResourcesPrefabManager.Instance.GetStatusEffectPrefab("Discipline"), null, null));

            Character character = Host.Character(false);
            Assert.NotNull(character.StatusEffectMngr.AddStatusEffect(banished, null, null));
            Host.Step(0.02f);
            Assert.NotNull(character.StatusEffectMngr.GetStatusEffectOfName("Banished"));

            Character other = Host.Character(false);
            // With the Banished GameObject inactive, the status is still added but is gone one
            // frame later.
            banished.gameObject.SetActive(false);
            Assert.NotNull(other.StatusEffectMngr.AddStatusEffect(banished, null, null));
            Host.Step(0.02f);
            Assert.Null(other.StatusEffectMngr.GetStatusEffectOfName("Banished"));
        }

        [Fact]
        public void OrphanedStatus_ClearedOnceTheLoadSettlesWithNoRunicBowInTheWorld()
        {
            // The values are copied to a list first, so the loop is not enumerating WorldItems
            // while DestroyItem runs.
            foreach (Item item in new System.Collections.Generic.List<Item>(ItemManager.Instance.WorldItems.Values))
            {
                if (item.ItemID == RunicBowID)
                {
                    ItemManager.Instance.DestroyItem(item.UID);
                }
            }
            Character player = Host.Character();
            StatusEffect bowStatus = ResourcesPrefabManager.Instance.GetStatusEffectPrefab("RunicBow");
            player.StatusEffectMngr.AddStatusEffect(bowStatus, player, null);
            // Simulates a load: scene loaded and first sync done, gameplay paused then resumed,
            // then one second with the scene unloaded before it reports loaded again.
            ItemManager.Instance.SceneLoaded = true;
            ItemManager.Instance.FirstSyncCompleted = true;
            NetworkLevelLoader.Instance.IsGameplayPaused = true;
            SL.ResumeGameplay();
            Host.Step(1f);
            ItemManager.Instance.SceneLoaded = false;
            NetworkLevelLoader.Instance.IsGameplayPaused = false;
            Host.Step(1f);
            ItemManager.Instance.SceneLoaded = true;
            // 0.2 seconds after the scene reports loaded, the status is still present; within 0.1
            // more seconds it is cleared and the message logged, since no Runic Bow is in the
            // world.
            Host.Step(0.2f);
            Assert.NotNull(player.StatusEffectMngr.GetStatusEffectOfName("RunicBow"));
            string output = Host.Output(() => Host.Step(0.1f));
            Assert.Null(player.StatusEffectMngr.GetStatusEffectOfName("RunicBow"));
            Assert.Contains("[Message:Runic Bow] Cleared an orphaned Runic Bow status", output);

            player.StatusEffectMngr.AddStatusEffect(bowStatus, player, null);
            // With a Runic Bow in the world, the status is not treated as orphaned.
            Item bow = Host.Generate(RunicBowID);
            SL.ResumeGameplay();
            Host.Step(0.5f);
            Assert.NotNull(player.StatusEffectMngr.GetStatusEffectOfName("RunicBow"));

            ItemManager.Instance.DestroyItem(bow.UID);
            ItemManager.Instance.SceneLoaded = false;
            SL.ResumeGameplay();
            // If the scene stays unloaded for more than 15 seconds after the resume, the status is
            // still present half a second after the scene reports loaded.
            Host.Step(15.1f);
            ItemManager.Instance.SceneLoaded = true;
            Host.Step(0.5f);
            Assert.NotNull(player.StatusEffectMngr.GetStatusEffectOfName("RunicBow"));
        }
    }
}
