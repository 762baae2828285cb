/*
 * Checks the Runic Bow's loading on mana: CanBeLoaded equips an owned or newly made Runic Arrow
 * when the local owner's mana covers the cost, refuses with a notice otherwise, and leaves other
 * owners to the game's own check. Further tests cover shots spending the final cost, the game's
 * ammunition flow through WeaponLoadoutItem, range skills and loadout effects, and when the
 * no-ammunition notice is held back. The mana assertions agree on a base cost of 5 per shot: from
 * the default 100 that the remote character keeps, 5 × 0.5 leaves 97.5, and 6 − 5 leaves 1.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static RunicBow.RunicBowManager;

namespace RunicBow.Tests
{
    public class BowTests
    {
        /// <summary>
        /// Localization keys as the stub's ShowInfoNotificationLoc records them in
        /// CharacterUI.Shown.
        /// </summary>
        private const string NotEnoughMana = "Notification_Skill_NotEnoughtMana";
        private const string NoAmmunition = "Notification_ProjectileWeapon_NoAmmunition";

        /// <summary>
        /// Runs before each test, as xUnit builds a new instance for each one.
        /// </summary>
        public BowTests()
        {
            Host.Load();
        }

        /// <summary>
        /// With no ammunition at all, CanBeLoaded makes a Runic Arrow and equips it. Once the owner
        /// holds a Runic Arrow in the pouch and the equipped one is gone, CanBeLoaded equips that
        /// owned arrow rather than making another, which Assert.Same checks.
        /// </summary>
        [Fact]
        public void LoadingOnMana_EnoughManaEquipsARunicArrowAndLoads()
        {
            Character player = Host.Character();
            var loadout = Host.Give(player, RunicBowID).GetComponent<WeaponLoadout>();

            Assert.True(loadout.CanBeLoaded());
            Ammunition generated = player.Inventory.GetEquippedAmmunition();
            Assert.Equal(RunicArrowID, generated.ItemID);

            Item owned = Host.Give(player, RunicArrowID, false);
            player.Inventory.Equipment.UnequipItem(generated, false, player.Inventory.Pouch);
            // DestroyItem takes the generated arrow out of the inventory and out of WorldItems, so
            // only the owned arrow is left to equip.
            ItemManager.Instance.DestroyItem(generated.UID);
            Assert.True(loadout.CanBeLoaded());
            Assert.Same(owned, player.Inventory.GetEquippedAmmunition());
        }

        /// <summary>
        /// At 9 mana and a modifier of 2 the final cost is 5 × 2 = 10, above 9, so loading is
        /// refused and nothing is equipped. Two StartAttack calls without a release give a single
        /// NotEnoughMana notice, and the StartAttack after AttackReleased gives a second, so the
        /// notice comes once per attack press.
        /// </summary>
        [Fact]
        public void LoadingOnMana_RefusedOnLowManaOtherAmmunitionOrNoOwnerRemoteOwnerGetsTheGameAnswer()
        {
            Host.Step(3.1f);
            Character player = Host.Character(mana: 9f);
            player.Stats.ManaCostModifier = 2f;
            Item bow = Host.Give(player, RunicBowID);
            var loadout = bow.GetComponent<WeaponLoadout>();
            player.AttackReleased();

            Assert.False(loadout.CanBeLoaded());
            Assert.Null(player.Inventory.GetEquippedAmmunition());
            // The stub's StartAttack sets the charging flag and calls Load on the weapon's
            // loadout, and Load asks CanBeLoaded.
            player.StartAttack(0, 0);
            player.StartAttack(0, 0);
            Assert.Equal(new[] { NotEnoughMana }, player.CharacterUI.Shown);
            player.AttackReleased();
            player.StartAttack(0, 0);
            Assert.Equal(2, player.CharacterUI.Shown.Count);

            // With the modifier back at 1 the cost of 5 fits in 9 mana, yet an equipped plain
            // arrow still makes CanBeLoaded false for the local owner.
            player.Stats.ManaCostModifier = 1f;
            Host.Give(player, 5200001);
            Assert.False(loadout.CanBeLoaded());

            // The remote owner has 0 mana and gets the stub's own answer: false without equipped
            // ammunition, true once a plain arrow is equipped.
            Character remote = Host.Character(false, 0f);
            remote.Inventory.TakeItem(bow, true);
            Assert.False(loadout.CanBeLoaded());
            Host.Give(remote, 5200001);
            Assert.True(loadout.CanBeLoaded());

            // A freshly generated bow has no owner, and the answer is false.
            Assert.False(Host.Generate(RunicBowID).GetComponent<WeaponLoadout>().CanBeLoaded());
        }

        /// <summary>
        /// A modifier of 0.5 halves the cost of 5 to 2.5, so one shot leaves 97.5 mana. A second
        /// ReduceShotAmount at zero shots keeps the count at 0, where the stub's base decrement
        /// alone would reach -1. After the bow passes to a character made with false, a shot leaves
        /// that character's 100 mana untouched.
        /// </summary>
        [Fact]
        public void ShotsSpendMana_LocalOwnerSpendsTheFinalCostShotsStopAtZeroAndUnload()
        {
            Character player = Host.Character();
            player.Stats.ManaCostModifier = 0.5f;
            var loadout = Host.Give(player, RunicBowID).GetComponent<WeaponLoadout>();
            loadout.Load();
            Assert.Equal(1, loadout.RemainingShots);

            loadout.ReduceShotAmount(false);
            Assert.Equal(97.5f, player.Stats.CurrentMana);
            Assert.Equal(0, loadout.RemainingShots);
            // HasChanged has a private setter in the stub, so true here shows that the shot marked
            // the extension as changed.
            Assert.True(loadout.HasChanged);
            loadout.ReduceShotAmount(false);
            Assert.Equal(0, loadout.RemainingShots);

            Character remote = Host.Character(false);
            remote.Inventory.TakeItem(loadout.Item, true);
            loadout.ReduceShotAmount(false);
            Assert.Equal(100f, remote.Stats.CurrentMana);
        }

        /// <summary>
        /// Uses the plain bow 2200000, whose prefab carries WeaponLoadoutItem, with two plain
        /// arrows: first, given an amount of 2, and next, given with false. Traverse writes the
        /// private fields m_loadedAmmunition and m_lastLoadedItems by name, so these strings must
        /// match the field names in WeaponLoadoutItem.
        /// </summary>
        [Fact]
        public void ShotsSpendMana_OtherLoadoutsSendTheUseThenClearOrLoadTheNextAmmunition()
        {
            Character player = Host.Character();
            var loadout = Host.Give(player, 2200000).GetComponent<WeaponLoadoutItem>();
            var first = (Ammunition)Host.Give(player, 5200001);
            var next = (Ammunition)Host.Give(player, 5200001, false);
            first.RemainingAmount = 2;
            Traverse loaded = Traverse.Create(loadout).Field("m_loadedAmmunition");
            loaded.SetValue(first);
            Traverse.Create(loadout).Field("m_lastLoadedItems").SetValue(new List<Item> { first, next });
            // Load sets one shot because an ammunition is equipped.
            loadout.Load();

            // With destroyOnEmpty true, one unit of first is used (2 to 1) through the stub's
            // SendSkillUseItem on the master, the loaded ammunition is cleared and the shot count
            // falls to 0.
            loadout.ReduceShotAmount(true);
            Assert.Equal(1, first.RemainingAmount);
            Assert.Null(loaded.GetValue());
            Assert.Equal(0, loadout.RemainingShots);

            // With first loaded again and false passed, its last unit is used (1 to 0), it is
            // marked DeleteOnGameQuit, next becomes the loaded ammunition and is the only item
            // left in m_lastLoadedItems.
            loaded.SetValue(first);
            loadout.ReduceShotAmount(false);
            Assert.Equal(0, first.RemainingAmount);
            Assert.Equal(Item.SaveTypes.DeleteOnGameQuit, first.SaveType);
            Assert.Same(next, loaded.GetValue());
            // The list is read once and kept, so the later Assert.Empty sees this same list object
            // emptied, not a replacement.
            List<Item> lastLoaded = Traverse.Create(loadout).Field<List<Item>>("m_lastLoadedItems").Value;
            Assert.Equal(new Item[] { next }, lastLoaded);

            // Inside Host.AsClient the next ammunition also ends at 0 and the kept list is
            // emptied.
            Host.AsClient(() => loadout.ReduceShotAmount(false));
            Assert.Equal(0, next.RemainingAmount);
            Assert.Empty(lastLoaded);
        }

        /// <summary>
        /// At 6 mana the cost of 5 fits. The effect passes its conditions for the main hand only,
        /// while the stub's TryTriggerConditions looks only at the equipped ammunition and ignores
        /// MainHand. New skills have an empty RequiredWeaponTypes list, so the stub would answer
        /// false for both; the range skill passes with the runic bow and the melee skill does not.
        /// ActivateLocally then spends the shot: 6 − 5 = 1 mana and 0 shots.
        /// </summary>
        [Fact]
        public void RangeSkills_RangeSkillsAndLoadoutEffectsUseTheManaRuleForTheRunicBow()
        {
            Character player = Host.Character(mana: 6f);
            Item bow = Host.Give(player, RunicBowID);
            var effect = new GameObject("Effect").AddComponent<UseLoadoutAmunition>();
            effect.OwnerCharacter = player;
            Assert.True(effect.TryTriggerConditions());
            effect.MainHand = false;
            Assert.False(effect.TryTriggerConditions());

            var rangeSkill = new GameObject("RangeSkill").AddComponent<RangeAttackSkill>();
            var meleeSkill = new GameObject("MeleeSkill").AddComponent<AttackSkill>();
            rangeSkill.ChangeOwner(player);
            meleeSkill.ChangeOwner(player);
            Assert.True(rangeSkill.OwnerHasAllRequiredItems(true));
            Assert.False(meleeSkill.OwnerHasAllRequiredItems(true));

            effect.MainHand = true;
            bow.GetComponent<WeaponLoadout>().Load();
            effect.ActivateLocally(player, null);
            Assert.Equal(1f, player.Stats.CurrentMana);
            Assert.Equal(0, bow.GetComponent<WeaponLoadout>().RemainingShots);
        }

        /// <summary>
        /// At 0 mana CanBeLoaded is refused; a NoAmmunition notice right after is dropped while
        /// another notice passes, and one 0.6 later gets through. After a plain arrow is given,
        /// only one of the two NoAmmunition notices at 0.6 and 0.8 is shown, leaving three entries
        /// in all.
        /// </summary>
        [Fact]
        public void NoAmmunitionNotice_HeldBackAfterAManaRefusalOrAnArrowRestore()
        {
            Character player = Host.Character(mana: 0f);
            var loadout = Host.Give(player, RunicBowID).GetComponent<WeaponLoadout>();
            Host.Step(1f);
            loadout.CanBeLoaded();
            player.CharacterUI.ShowInfoNotificationLoc(NoAmmunition);
            player.CharacterUI.ShowInfoNotificationLoc("Notification_Other");
            Host.Step(0.6f);
            player.CharacterUI.ShowInfoNotificationLoc(NoAmmunition);
            Assert.Equal(new[] { "Notification_Other", NoAmmunition }, player.CharacterUI.Shown);

            // A plain arrow given to a runic-bow holder is what the quiver rule later moves to the
            // pouch, as ArrowTests checks.
            Host.Give(player, 5200001);
            Host.Step(0.6f);
            player.CharacterUI.ShowInfoNotificationLoc(NoAmmunition);
            Host.Step(0.2f);
            player.CharacterUI.ShowInfoNotificationLoc(NoAmmunition);
            Assert.Equal(3, player.CharacterUI.Shown.Count);
        }

        /// <summary>
        /// Only this character's attempts count: a quick-slot use of a plain Item and an attack
        /// started by another character leave no notice on the next CanBeLoaded. Starting to charge
        /// the bow, and then a quick-slot use of a Skill, each add a notice on the player's UI.
        /// </summary>
        [Fact]
        public void NoAmmunitionNotice_AttemptsAreMarkedByQuickslotSkillsAttackAndChargeStartsEvenWhenTheyThrow()
        {
            Host.Step(3.1f);
            Character player = Host.Character(mana: 0f);
            Item bow = Host.Give(player, RunicBowID);
            var loadout = bow.GetComponent<WeaponLoadout>();
            player.AttackReleased();

            new GameObject("Potion").AddComponent<Item>().TryQuickSlotUse();
            loadout.CanBeLoaded();
            Character unarmed = Host.Character(false);
            // This character holds no weapon, so CurrentWeapon is null in the stub's StartAttack.
            unarmed.StartAttack(0, 0);
            loadout.CanBeLoaded();
            Assert.Empty(player.CharacterUI.Shown);

            ((Weapon)bow).OnStartCharging();
            // The stub's OnStartCharging calls Load, so this one call both marks the attempt and
            // runs CanBeLoaded, giving the first notice.
            Assert.Single(player.CharacterUI.Shown);
            new GameObject("Skill").AddComponent<Skill>().TryQuickSlotUse();
            loadout.CanBeLoaded();
            Assert.Equal(2, player.CharacterUI.Shown.Count);
        }
    }
}
