/*
 * Exercises the mod's behavior fixes on top of the shared Host: draw-state resets, projectile and
 * effect guards, renaming of network item names and moving imbue particles onto a Runic Bow's
 * skinned mesh. Each test builds its own objects, calls the patched game methods directly and
 * reads private fields through Harmony's Traverse. Log limits are checked by capturing console
 * output around repeated calls.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static RunicBow.RunicBowManager;

namespace RunicBow.Tests
{
    public class FixTests
    {
        /// <summary>
        /// Makes sure Host's shared setup has run before the test body.
        /// </summary>
        public FixTests()
        {
            Host.Load();
        }

        [Fact]
        public void BowDrawResets_StatsUpdateClearsAnUnstartedDrawAndABentRunicBowWithoutAQuiverItemIsReleased()
        {
            Character player = Host.Character();
            var bow = (ProjectileWeapon)Host.Give(player, RunicBowID);
            var charger = bow.GetComponent<WeaponCharger>();
            // Traverse handles on private Character fields let the test set up a mid-draw state
            // without input and read it back after each call.
            Traverse charging = Traverse.Create(player).Field("m_currentlyChargingAttack");
            Traverse drawn = Traverse.Create(player).Field("m_bowDrawn");
            charging.SetValue(true);
            drawn.SetValue(true);
            // With StartChargeTime at 1 the stats update keeps the drawn flag; at -1 the draw
            // counts as unstarted and both flags must be cleared.
            charger.StartChargeTime = 1f;
            ((PlayerCharacterStats)player.Stats).OnUpdateStats();
            Assert.True((bool)drawn.GetValue());
            charger.StartChargeTime = -1f;
            ((PlayerCharacterStats)player.Stats).OnUpdateStats();
            Assert.False((bool)charging.GetValue());
            Assert.False((bool)drawn.GetValue());

            // With a Runic Arrow in the quiver slot, a started charge makes UpdateProcessing mark
            // the bow fully bent.
            Host.Give(player, RunicArrowID);
            charger.ChargeStarted = true;
            bow.UpdateProcessing();
            Assert.True(Traverse.Create(bow).Field<bool>("m_fullyBent").Value);
            // Moving the equipped arrow into the pouch leaves a bent bow with no quiver item; the
            // next UpdateProcessing must clear the bent flag, the drawn flag and the charger's
            // start.
            player.Inventory.Equipment.UnequipItem(player.Inventory.GetEquippedAmmunition(), false, player.Inventory.Pouch);
            drawn.SetValue(true);
            bow.UpdateProcessing();
            Assert.False(Traverse.Create(bow).Field<bool>("m_fullyBent").Value);
            Assert.False((bool)drawn.GetValue());
            Assert.False(charger.ChargeStarted);
        }

        [Fact]
        public void ProjectileAndEffectGuards_ShotActivatedVisualAssignedReturnSwallowedCategoriesCreated()
        {
            var projectile = new GameObject("Projectile").AddComponent<ProjectileItem>();
            var raycast = projectile.gameObject.AddComponent<RaycastProjectile>();
            projectile.gameObject.SetActive(false);
            // Item 2200000's loadout shoots a projectile whose GameObject is inactive; the patched
            // path must reactivate it.
            var loadout = Host.Generate(2200000).GetComponent<WeaponLoadoutItem>();
            loadout.ShootItemFromLoadout(projectile);
            Assert.True(projectile.gameObject.activeSelf);

            // AssignVisual is called after ForceReturn and must still bind the RaycastProjectile
            // as m_projectile.
            projectile.ForceReturn();
            projectile.AssignVisual();
            Assert.Same(raycast, Traverse.Create(projectile).Field<Projectile>("m_projectile").Value);

            var synchronizer = new GameObject("Synchronizer").AddComponent<EffectSynchronizer>();
            // Registering into category 2 of a fresh synchronizer needs the per-category lists:
            // the array has EffectCategoriesCount slots and slot 2 holds the one name.
            synchronizer.RegisterEffectReference(2, "effect");
            var categories = Traverse.Create(synchronizer).Field<List<string>[]>("m_categoryEffects").Value;
            Assert.Equal(EffectSynchronizer.EffectCategoriesCount, categories.Length);
            Assert.Equal(new[] { "effect" }, categories[2]);
        }

        [Fact]
        public void ItemNameSync_NetworkNamesAreRenamedToTheShortStringAndLoggedFiveTimes()
        {
            var items = new List<Item>();
            // Six bows named in the network form, ID_RunicBow_ plus the first ten UID characters;
            // one frame must rename each to its short string.
            for (int i = 0; i < 6; i++)
            {
                Item item = Host.Generate(RunicBowID);
                item.name = item.ItemID + "_RunicBow_" + item.UID.Substring(0, 10);
                items.Add(item);
            }
            Item other = Host.Generate(RunicBowID);
            other.name = "Runic Bow";
            string output = Host.Output(() => Host.Step(0.02f));
            items.ForEach(item => Assert.Equal(item.ToShortString(), item.name));
            Assert.Equal("Runic Bow", other.name);
            // All six are renamed, but the log counter stops at five, so no (6/5) entry may
            // appear.
            Assert.Contains("[NameSync] (5/5) renamed", output);
            Assert.DoesNotContain("(6/5)", output);
        }

        [Fact]
        public void ImbueFX_RunicBowParticlesMoveOntoTheSkinnedMeshAndPlayLoggedThreeTimes()
        {
            var visual = new GameObject("BowVisual").AddComponent<ItemVisual>();
            var skin = visual.gameObject.AddComponent<SkinnedMeshRenderer>();
            var mesh = visual.gameObject.AddComponent<MeshRenderer>();
            var fx = new[] { new GameObject("FX").AddComponent<ParticleSystem>(), new GameObject("FX").AddComponent<ParticleSystem>() };
            var stack = new ImbueStack { ParticleSystems = fx };
            foreach (ParticleSystem ps in fx)
            {
                ParticleSystem.ShapeModule shape = ps.shape;
                shape.shapeType = ParticleSystemShapeType.MeshRenderer;
                shape.meshRenderer = mesh;
            }
            // With item 2200000 nothing changes: the shape keeps MeshRenderer and the systems stay
            // stopped.
            visual.AddImbueFX(stack, (Weapon)Host.Generate(2200000));
            Assert.Equal(ParticleSystemShapeType.MeshRenderer, fx[0].shape.shapeType);
            Assert.False(fx[0].isPlaying);

            // Four calls with Runic Bows re-target both systems to the skinned mesh and play them;
            // the log counts to three and then stays quiet.
            string output = Host.Output(() =>
            {
                for (int i = 0; i < 4; i++)
                {
                    visual.AddImbueFX(stack, (Weapon)Host.Generate(RunicBowID));
                }
            });
            foreach (ParticleSystem ps in fx)
            {
                Assert.Equal(ParticleSystemShapeType.SkinnedMeshRenderer, ps.shape.shapeType);
                Assert.Same(skin, ps.shape.skinnedMeshRenderer);
                Assert.Null(ps.shape.meshRenderer);
                Assert.True(ps.isPlaying);
            }
            Assert.Contains("[Runic Bow] imbue (1/3) 2 system(s) ? was MeshRenderer on BowVisual -> the bow's skinned mesh BowVisual", output);
            Assert.Contains("(3/3)", output);
            Assert.DoesNotContain("(4/3)", output);
        }
    }
}
