/*
 * Checks the rules the Runic Bow code keeps for Runic Arrows (RunicArrowID): a runic-bow holder's
 * quiver is kept on a Runic Arrow, arrow swaps make no equip sounds, a former owner's arrows are
 * destroyed when the bow leaves them, and NPCs may not keep Runic Arrows in their pouch. Each test
 * builds its characters and items through Host and moves time with Host.Step, so rules that act on
 * later frames are only checked after a step. ID 5200001 is the plain Arrow of the stub prefabs
 * and serves as the other ammunition throughout.
 */
using Xunit;
using static RunicBow.RunicBowManager;

namespace RunicBow.Tests
{
    public class ArrowTests
    {
        /// <summary>
        /// xUnit makes a new instance of the class for each test, so Host.Load runs before every
        /// test here.
        /// </summary>
        public ArrowTests()
        {
            Host.Load();
        }

        /// <summary>
        /// Three ways of losing the Runic Arrow from the quiver are tried: another ammunition given
        /// after it, a direct unequip, and an unequip and re-equip of the bow. In each case one
        /// step of 0.1 is enough for the Runic Arrow to be back in the Quiver slot while the plain
        /// arrow stays in the pouch.
        /// </summary>
        [Fact]
        public void ArrowKeptInTheQuiver_OtherAmmunitionOrAnUnequipIsUndoneOnTheNextFrames()
        {
            Character player = Host.Character();
            Item bow = Host.Give(player, RunicBowID);
            Item arrow = Host.Give(player, RunicArrowID);
            Item other = Host.Give(player, 5200001);
            Host.Step(0.1f);
            Assert.Same(arrow, player.Inventory.GetEquippedAmmunition());
            Assert.Contains(other, player.Inventory.Pouch.Items);

            // The stub's UnequipItem moves the arrow into the pouch and leaves the Quiver slot
            // empty until the rule acts on a following frame.
            player.Inventory.Equipment.UnequipItem((Equipment)arrow, false, player.Inventory.Pouch);
            Host.Step(0.1f);
            Assert.Same(arrow, player.Inventory.GetEquippedAmmunition());

            // Unequipping the bow as well and equipping it again checks that the arrow is still
            // put back once the bow is in the right hand again.
            player.Inventory.Equipment.UnequipItem((Equipment)arrow, false, player.Inventory.Pouch);
            player.Inventory.Equipment.UnequipItem((Equipment)bow, false, player.Inventory.Pouch);
            player.Inventory.Equipment.EquipItem((Equipment)bow, false);
            Host.Step(0.1f);
            Assert.Same(arrow, player.Inventory.GetEquippedAmmunition());
        }

        /// <summary>
        /// Without a Runic Arrow the plain arrow is still equipped after 0.3 and is in the pouch by
        /// 0.6, so this removal waits longer than the 0.1 restore above. The rule acts neither for
        /// a character made with false, even though it holds the bow and a Runic Arrow, nor for a
        /// character with a Runic Arrow but no bow.
        /// </summary>
        [Fact]
        public void ArrowKeptInTheQuiver_WithNoRunicArrowOtherAmmunitionGoesToThePouchNothingForOthers()
        {
            Character player = Host.Character();
            Host.Give(player, RunicBowID);
            Item other = Host.Give(player, 5200001);
            Host.Step(0.3f);
            Assert.Same(other, player.Inventory.GetEquippedAmmunition());
            Host.Step(0.3f);
            Assert.Null(player.Inventory.GetEquippedAmmunition());
            Assert.Contains(other, player.Inventory.Pouch.Items);

            Character remote = Host.Character(false);
            Host.Give(remote, RunicBowID);
            // Passing false puts the Runic Arrow in the pouch without equipping it, as the pouch
            // check at the end of the NPC test shows.
            Host.Give(remote, RunicArrowID, false);
            Character bowless = Host.Character();
            Host.Give(bowless, RunicArrowID, false);
            Item remoteOther = Host.Give(remote, 5200001);
            Item bowlessOther = Host.Give(bowless, 5200001);
            Host.Step(0.6f);
            Assert.Same(remoteOther, remote.Inventory.GetEquippedAmmunition());
            Assert.Same(bowlessOther, bowless.Inventory.GetEquippedAmmunition());
        }

        /// <summary>
        /// The stub's EquipItem and UnequipItem call PlayEquipSFX and PlayUnequipSFX for every
        /// item, so a list holding only the plain arrow's two sounds means the Runic Arrow's own
        /// equip, and any move of it out of the quiver, made no sound.
        /// </summary>
        [Fact]
        public void SilentArrowSwaps_EquipAndUnequipSoundsOnlyForOtherEquipment()
        {
            Character player = Host.Character();
            Host.Give(player, RunicArrowID);
            Item other = Host.Give(player, 5200001);
            player.Inventory.Equipment.UnequipItem((Equipment)other, false, player.Inventory.Pouch);
            Assert.Equal(new[] { "equip 5200001", "unequip 5200001" }, player.Inventory.PlayedSounds);
        }

        /// <summary>
        /// Taking the bow goes through TakeItemToPouch, which first removes it from the former
        /// owner; both of that owner's Runic Arrows, the equipped one and the one in the pouch, are
        /// gone from the world straight after. Destroying the bow instead leaves the new owner's
        /// arrow in place until a step of 0.02, so that cleanup happens on a later frame.
        /// </summary>
        [Fact]
        public void ArrowCleanup_FormerOwnersArrowsGoWhenTheBowChangesOwnerOrIsDestroyed()
        {
            Character player = Host.Character();
            Item bow = Host.Give(player, RunicBowID);
            Item equipped = Host.Give(player, RunicArrowID);
            Item owned = Host.Give(player, RunicArrowID, false);
            Character taker = Host.Character(false);
            // TakeItem with true also equips the bow for the taker, after the stub's
            // TakeItemToPouch has changed its owner.
            taker.Inventory.TakeItem(bow, true);
            Assert.False(Host.InWorld(equipped));
            Assert.False(Host.InWorld(owned));

            Host.Give(taker, RunicArrowID, false);
            // The stub's DestroyItem removes the bow from its owner's inventory and from
            // WorldItems before destroying it.
            ItemManager.Instance.DestroyItem(bow.UID);
            Assert.True(taker.Inventory.OwnsItem(RunicArrowID));
            Host.Step(0.02f);
            Assert.False(taker.Inventory.OwnsItem(RunicArrowID));
        }

        /// <summary>
        /// The former owner keeps its Runic Arrow after losing one bow, because it still owns the
        /// second runic bow given with false. Inside Host.AsClient, destroying a bow and stepping
        /// leaves the other character's arrow in place, so the destroy cleanup does not act there.
        /// </summary>
        [Fact]
        public void ArrowCleanup_KeptOnANonMasterClientOrWhileTheOwnerStillOwnsARunicBow()
        {
            Character player = Host.Character();
            Item bow = Host.Give(player, RunicBowID);
            Host.Give(player, RunicBowID, false);
            Host.Give(player, RunicArrowID, false);
            Host.Character(false).Inventory.TakeItem(bow, true);
            Assert.True(player.Inventory.OwnsItem(RunicArrowID));

            Character other = Host.Character();
            Item otherBow = Host.Give(other, RunicBowID);
            Host.Give(other, RunicArrowID, false);
            Host.AsClient(() =>
            {
                ItemManager.Instance.DestroyItem(otherBow.UID);
                Host.Step(0.02f);
            });
            Assert.True(other.Inventory.OwnsItem(RunicArrowID));
        }

        /// <summary>
        /// A character made with false whose OwnerPlayerSys is cleared to null plays the NPC. On
        /// the master the Runic Arrow never reaches its pouch and is gone from the world, with a
        /// log line; inside Host.AsClient the arrow is also kept out of the pouch but stays in the
        /// world. Plain ammunition still enters the NPC's pouch, and a default character may keep a
        /// Runic Arrow in its pouch.
        /// </summary>
        [Fact]
        public void NpcRunicArrows_KeptOutOfAnNpcPouchAndDestroyedOnTheMasterOnly()
        {
            Character npc = Host.Character(false);
            npc.OwnerPlayerSys = null;
            Item arrow = Host.Generate(RunicArrowID);
            // Host.Output returns what the action writes as text, which is searched here for the
            // log line.
            string output = Host.Output(() => npc.Inventory.TakeItemToPouch(arrow));
            Assert.Empty(npc.Inventory.Pouch.Items);
            Assert.False(Host.InWorld(arrow));
            Assert.Contains("[Runic Bow] (1/3) kept a Runic Arrow out of Character's pouch", output);

            Host.AsClient(() =>
            {
                arrow = Host.Generate(RunicArrowID);
                npc.Inventory.TakeItemToPouch(arrow);
            });
            Assert.Empty(npc.Inventory.Pouch.Items);
            Assert.True(Host.InWorld(arrow));

            output = Host.Output(() =>
            {
                npc.Inventory.TakeItemToPouch(Host.Generate(RunicArrowID));
                npc.Inventory.TakeItemToPouch(Host.Generate(RunicArrowID));
            });
            // Of the two takes only one writes the line, so the message is not logged on every
            // take; splitting on newlines counts each written line once.
            Assert.Single(output.Split('\n'), l => l.Contains("kept a Runic Arrow"));

            Host.Give(npc, 5200001, false);
            Assert.Single(npc.Inventory.Pouch.Items);
            Character player = Host.Character();
            Host.Give(player, RunicArrowID, false);
            Assert.Single(player.Inventory.Pouch.Items);
        }
    }
}
