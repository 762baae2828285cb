/*
 * Turns a summoned bow into a weapon that spends mana instead of arrows by patching the game's
 * loading, shooting, equipping, notification and status code with Harmony. The loadout's
 * CanBeLoaded gate checks mana and makes sure a Runic Arrow is equipped, generating one if needed.
 * ReduceShotAmount then takes the mana in place of ammunition. Equip and unequip hooks start
 * coroutines that put the Runic Arrow back while the bow is owned. Static timestamps and the
 * InAttackAttempt/ManaNotified flags decide which notifications appear. BeforePacksLoaded creates
 * the tag before the SideLoader packs load, OnPacksLoaded configures the prefabs, and owner
 * changes, destruction and reloads clean up arrows and the bow status.
 */
using System;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;
using SideLoader;


namespace RunicBow
{
    /// <summary>
    /// Static holder for the bow's IDs and tag, cached accessors to private game members, the
    /// timing state shared between patches, and every Harmony patch class, nested so they can read
    /// its private fields.
    /// </summary>
    public static class RunicBowManager
    {
        /// <summary>
        /// Passed to CustomTags.CreateTag in BeforePacksLoaded; the resulting Tag, not this string,
        /// is what item checks use.
        /// </summary>
        private const string RunicBowTagString = "RunicBow";

        /// <summary>
        /// Arrow and bow item IDs, compared against ItemID in ownership checks, world scans,
        /// cleanup and most patches.
        /// </summary>
        public const int RunicArrowID = -88001;
        public const int RunicBowID = -88000;
        /// <summary>
        /// Base mana per shot, passed through GetFinalManaConsumption before use. CanBeLoaded
        /// refuses when current mana minus the final cost is below zero: 7 mana against a final
        /// cost of 5 loads, 4 mana does not.
        /// </summary>
        public const float RunicBowCost = 5f;

        /// <summary>
        /// Set only in BeforePacksLoaded; IsRunicBow and Item_ChangeOwner test items against it, so
        /// those patches depend on that call having run first.
        /// </summary>
        public static Tag RunicBowTag;

        // Time of the last vanilla "not enough mana" rejection in CanBeLoaded.
        private static float ManaRefusedAt = -99f;

        // True only while an attack start or a bow charge start is running.
        private static bool InAttackAttempt;

        // Last time a Skill was used from a quickslot.
        private static float SkillAttemptAt = -99f;

        // Window after a mana refusal in which the no-ammunition notification is suppressed.
        private const float ManaRefusalWindow = 0.5f;

        // A quickslotted Skill counts as an attempt for this long.
        private const float SkillAttemptWindow = 3f;

        // Per-attempt latch so a held button cannot spam notifications.
        private static bool ManaNotified;

        // Time a Runic Arrow restore was last scheduled.
        private static float ArrowRestoreAt = -999f;

        // Shared window for unequip restore and unequip fallback.
        private const float ArrowUnequipSettleWindow = 0.5f;

        // Longer window for incidental vanilla ammo notifications.
        private const float ArrowRestoreWindow = 0.75f;

        // Maximum time to wait for the item manager to load the scene and finish its first sync.
        private const float LoadWaitTimeout = 15f;

        // Extra grace after SceneLoaded/FirstSyncCompleted.
        private const float LoadSettleGrace = 0.25f;

        // The RunicBow status effect's IdentifierName, used by the reconcile coroutine.
        private const string RunicBowStatusIdentifier = "RunicBow";

        // The Banished status effect's IdentifierName.
        private const string BanishedStatusIdentifier = "Banished";

        // Cached reflection for the draw-state fields.
        private static readonly AccessTools.FieldRef<Character, bool> CharChargingAttack =
            AccessTools.FieldRefAccess<Character, bool>("m_currentlyChargingAttack");
        /// <summary>
        /// Read together with CharChargingAttack by the stats finalizer, which clears both when a
        /// bow draw is stuck without a started charge.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, bool> CharBowDrawn =
            AccessTools.FieldRefAccess<Character, bool>("m_bowDrawn");

        // Cached field refs.
        private static readonly AccessTools.FieldRef<SummonedEquipment, bool> SummonUnsummonWanted =
            AccessTools.FieldRefAccess<SummonedEquipment, bool>("m_unsummonWanted");
        // CharacterEquipment's private m_character field.
        private static readonly AccessTools.FieldRef<CharacterEquipment, Character> EquipmentOwner =
            AccessTools.FieldRefAccess<CharacterEquipment, Character>("m_character");
        // The projectile's item ID and item prefab.
        private static readonly AccessTools.FieldRef<ProjectileItem, int> ProjectileItemID =
            AccessTools.FieldRefAccess<ProjectileItem, int>("m_itemID");
        /// <summary>
        /// Written in OnPacksLoaded together with ProjectileItemID, so the cloned projectile refers
        /// to the Runic Arrow prefab as its item.
        /// </summary>
        private static readonly AccessTools.FieldRef<ProjectileItem, Item> ProjectileItemPrefab =
            AccessTools.FieldRefAccess<ProjectileItem, Item>("m_item");
        /// <summary>
        /// The Runic Bow branch of ReduceShotAmount decrements this directly, clamps it at zero and
        /// unloads at zero.
        /// </summary>
        private static readonly AccessTools.FieldRef<WeaponLoadout, int> RemainingShots =
            AccessTools.FieldRefAccess<WeaponLoadout, int>("m_remainingShots");
        /// <summary>
        /// Used only on the WeaponLoadoutItem path of ReduceShotAmount to read and replace the
        /// currently loaded ammunition.
        /// </summary>
        private static readonly AccessTools.FieldRef<WeaponLoadoutItem, Ammunition> LoadedAmmunition =
            AccessTools.FieldRefAccess<WeaponLoadoutItem, Ammunition>("m_loadedAmmunition");
        /// <summary>
        /// Queue of previously loaded items; when the loaded ammunition runs out, its head is
        /// removed and the next entry becomes the loaded ammunition.
        /// </summary>
        private static readonly AccessTools.FieldRef<WeaponLoadoutItem, List<Item>> LastLoadedItems =
            AccessTools.FieldRefAccess<WeaponLoadoutItem, List<Item>>("m_lastLoadedItems");

        /// <summary>
        /// Delegate to the private SetHasChanged method, called after the bow's shot count changes
        /// so the loadout extension is flagged as modified.
        /// </summary>
        private static readonly Action<ItemExtension> SetHasChanged =
            AccessTools.MethodDelegate<Action<ItemExtension>>(
                AccessTools.Method(typeof(ItemExtension), "SetHasChanged"));

        /// <summary>
        /// Tag-based test; Unity's bool conversion makes a null or destroyed item return false.
        /// Other checks in this class use RunicBowID instead of the tag.
        /// </summary>
        public static bool IsRunicBow(Item item)
        {
            return item && item.HasTag(RunicBowTag);
        }

        /// <summary>
        /// Destroys every Runic Arrow an owner holds once they no longer own a Runic Bow. UIDs are
        /// gathered first and destroyed afterwards, so each arrow is destroyed once even if it is
        /// found both in the ammunition slot and among owned items.
        /// </summary>
        private static void CleanupArrowsIfBowGone(Character owner)
        {
            // Only the master client removes the items; every other client returns here.
            if (!PhotonNetwork.isMasterClient)
            {
                return;
            }

            if (!owner || owner.Inventory == null)
            {
                return;
            }

            // While the owner still has a bow, the arrows are left alone.
            if (owner.Inventory.OwnsItem(RunicBowID))
            {
                return;
            }

            var uids = new List<string>();

            // The equipped arrow is collected separately; the Contains check below skips it if
            // GetOwnedItems also returns it.
            Ammunition equipped = owner.Inventory.GetEquippedAmmunition();
            if (equipped && equipped.ItemID == RunicArrowID)
            {
                uids.Add(equipped.UID);
            }

            var owned = owner.Inventory.GetOwnedItems(RunicArrowID);
            if (owned != null)
            {
                for (int i = 0; i < owned.Count; i++)
                {
                    if (owned[i] != null && !uids.Contains(owned[i].UID))
                    {
                        uids.Add(owned[i].UID);
                    }
                }
            }

            for (int i = 0; i < uids.Count; i++)
            {
                ItemManager.Instance.DestroyItem(uids[i]);
            }
        }

        /// <summary>
        /// Called from the bow's AboutToBeDestroyed prefix, when the bow is still in the inventory;
        /// waiting one frame lets OwnsItem stop seeing it before the check.
        /// </summary>
        private static IEnumerator CleanupNextFrame(Character owner)
        {
            yield return null;
            CleanupArrowsIfBowGone(owner);
        }

        /// <summary>
        /// Scans every world item for the bow ID. It returns true when the item manager or its list
        /// is missing, so the reconcile coroutine leaves the status in place when it cannot tell.
        /// </summary>
        private static bool AnyRunicBowExists()
        {
            ItemManager itemManager = ItemManager.Instance;
            if (!itemManager || itemManager.WorldItems == null)
            {
                return true;
            }

            for (int i = 0; i < itemManager.WorldItems.Count; i++)
            {
                Item item = itemManager.WorldItems.Values[i];
                if (item && item.ItemID == RunicBowID)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the first character flagged IsLocalPlayer, or null when the manager is absent or
        /// no such character exists.
        /// </summary>
        private static Character LocalPlayer()
        {
            if (!CharacterManager.Instance)
            {
                return null;
            }

            foreach (Character c in CharacterManager.Instance.Characters.Values)
            {
                if (c && c.IsLocalPlayer)
                {
                    return c;
                }
            }

            return null;
        }

        /// <summary>
        /// Coroutines need a MonoBehaviour host, so without the plugin instance nothing is
        /// scheduled.
        /// </summary>
        internal static void OnGameplayResumed()
        {
            if (!RunicBowPlugin.Instance)
            {
                return;
            }

            RunicBowPlugin.Instance.StartCoroutine(ReconcileBowStatusAfterLoad());
        }

        /// <summary>
        /// Waits until gameplay is unpaused, then for the item manager to report SceneLoaded and
        /// FirstSyncCompleted, then a short grace period. If no Runic Bow exists anywhere in the
        /// world items, the local player's leftover bow status is cleansed. A timeout or a missing
        /// player ends it without changes.
        /// </summary>
        private static IEnumerator ReconcileBowStatusAfterLoad()
        {
            while (NetworkLevelLoader.Instance && NetworkLevelLoader.Instance.IsGameplayPaused)
            {
                yield return null;
            }

            // The 15-second deadline starts when the pause ends, not when the coroutine starts: a
            // pause ending at t=12 gives a deadline of t=27.
            float deadline = Time.time + LoadWaitTimeout;
            // If ItemManager.Instance is gone the loop exits, and AnyRunicBowExists then returns
            // true, so nothing is cleansed.
            while (ItemManager.Instance && (!ItemManager.Instance.SceneLoaded || !ItemManager.Instance.FirstSyncCompleted))
            {
                // Running out of time abandons the reconcile without touching the status.
                if (Time.time > deadline)
                {
                    yield break;
                }
                yield return null;
            }

            yield return new WaitForSeconds(LoadSettleGrace);

            Character owner = LocalPlayer();
            if (!owner || owner.StatusEffectMngr == null)
            {
                yield break;
            }

            // A bow held by anyone, or lying in the world, keeps the status.
            if (AnyRunicBowExists())
            {
                yield break;
            }

            StatusEffect bowStatus = owner.StatusEffectMngr.GetStatusEffectOfName(RunicBowStatusIdentifier);
            if (bowStatus)
            {
                owner.StatusEffectMngr.CleanseStatusEffect(bowStatus);
                RunicBowPlugin.Log.LogMessage("Cleared an orphaned Runic Bow status - the bow did not survive the load.");
            }
        }

        /// <summary>
        /// Must run before the packs load so RunicBowTag exists when items are checked. It also
        /// hooks the RaidMode equipment-update postfix when that type can be found; when it is
        /// absent, no patch is made.
        /// </summary>
        public static void BeforePacksLoaded()
        {
            RunicBowTag = CustomTags.CreateTag(RunicBowTagString);


            // At.GetTypeByName is SideLoader's lookup by full type name; a null result means the
            // RaidMode assembly is not loaded.
            Type type = At.GetTypeByName("RaidMode.CharacterEquipment_Update");
            if (type != null)
            {
                MethodInfo method = type.GetMethod("Postfix", BindingFlags.Public | BindingFlags.Static);
                RunicBowPlugin.harmony.Patch(method, new HarmonyMethod(typeof(RunicBowManager), "FixRaidModePatch"));
            }
        }

        /// <summary>
        /// Installed as a Harmony prefix on RaidMode's Postfix; returning false skips that postfix
        /// whenever the owner of the CharacterEquipment passed as its first argument is wielding a
        /// Runic Bow. IsRunicBow handles a null current weapon.
        /// </summary>
        public static bool FixRaidModePatch(CharacterEquipment __0)
        {
            if (IsRunicBow(EquipmentOwner.Invoke(__0).CurrentWeapon))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Configures the Runic Arrow, its projectile and the bow prefab once SideLoader has loaded
        /// them, then schedules LateFix. When the arrow prefab is missing, it logs an error and
        /// does none of the later setup.
        /// </summary>
        public static void OnPacksLoaded()
        {
            Ammunition runicArrow = ResourcesPrefabManager.Instance.GetItemPrefab(RunicArrowID) as Ammunition;

            if (!runicArrow)
            {
                Debug.LogError("[Runic Bow] Could not find the Runic Arrow prefab (ID " + RunicArrowID + "). "
                               + "Check that SideLoader/Items/-88001_RunicArrow is present and its New_ItemID matches.");
                return;
            }

            // Gives the arrow a visuals link whose special visuals are an empty GameObject kept
            // across scene loads.
            CustomItemVisuals.ItemVisualsLink link = CustomItemVisuals.GetOrAddVisualLink(runicArrow);
            link.ItemSpecialVisuals = new GameObject("RunicQuiverDummy").transform;
            UnityEngine.Object.DontDestroyOnLoad(link.ItemSpecialVisuals.gameObject);

            // Unity's Instantiate copies the active state, so deactivating the source first makes
            // the clone start inactive and then restores the source.
            // WeaponLoadoutItem_ShootItemFromLoadout activates such inactive projectiles before
            // they are shot.
            GameObject fxPrefab = runicArrow.ProjectileFXPrefab.gameObject;
            fxPrefab.SetActive(false);
            runicArrow.ProjectileFXPrefab = UnityEngine.Object.Instantiate(fxPrefab).transform;
            fxPrefab.SetActive(true);

            // Copies the bow status effect's icon onto the bow's SummonedEquipment. When either
            // prefab is missing this is skipped silently; a missing component only logs a warning.
            Item runicBowPrefab = ResourcesPrefabManager.Instance.GetItemPrefab(RunicBowID);
            StatusEffect runicBowStatusEffect = ResourcesPrefabManager.Instance.GetStatusEffectPrefab(RunicBowStatusIdentifier);
            if (runicBowPrefab && runicBowStatusEffect)
            {
                SummonedEquipment summonedEquipment = runicBowPrefab.GetComponent<SummonedEquipment>();
                if (summonedEquipment)
                {
                    summonedEquipment.StatusIcon = runicBowStatusEffect.StatusIcon;
                }
                else
                {
                    Debug.LogWarning("[Runic Bow] No SummonedEquipment on the bow prefab - check that SideLoader/Items/-88000_RunicBow has the SL_SummonedEquipment extension.");
                }
            }

            // The cloned projectile must persist across scenes because it now belongs to the arrow
            // prefab.
            UnityEngine.Object.DontDestroyOnLoad(runicArrow.ProjectileFXPrefab.gameObject);
            // The projectile collides at the end of its trajectory, is ephemeral, and its private
            // item ID and item prefab point to the Runic Arrow.
            ProjectileItem projectile = runicArrow.ProjectileFXPrefab.GetComponent<ProjectileItem>();
            projectile.CollisionBehavior = ProjectileItem.CollisionBehaviorTypes.AtEndOfTrajectory;
            projectile.EphemeralProjectile = true;
            ProjectileItemID(projectile) = RunicArrowID;
            ProjectileItemPrefab(projectile) = ResourcesPrefabManager.Instance.GetItemPrefab(RunicArrowID);
            // The raycast projectile disables its own projectile object as its visuals and plays
            // no impact sound.
            RaycastProjectile raycastProjectile = projectile.GetComponent<RaycastProjectile>();
            raycastProjectile.ProjectileVisualsToDisable = projectile.gameObject;
            raycastProjectile.ImpactSoundMaterial = EquipmentSoundMaterials.None;

            RunicBowPlugin.Instance.StartCoroutine(LateFix());
        }

        /// <summary>
        /// After one second, adds Bow to RequiredWeaponTypes on each listed skill prefab that is an
        /// AttackSkill. IDs that are missing or are not AttackSkills are skipped.
        /// </summary>
        private static IEnumerator LateFix()
        {
            yield return new WaitForSeconds(1f);

            List<int> ids = new List<int>
            {
                8200100,
                8200101,
                8200102,
                8200103,
                2502001,
                8200310
            };

            foreach (int skillId in ids)
            {
                AttackSkill skillObj = ResourcesPrefabManager.Instance.GetItemPrefab(skillId) as AttackSkill;
                // The Contains check keeps the Bow entry from being added twice if this runs
                // again.
                if (skillObj != null && !skillObj.RequiredWeaponTypes.Contains(Weapon.WeaponType.Bow))
                {
                    skillObj.RequiredWeaponTypes.Add(Weapon.WeaponType.Bow);
                }
            }
        }

        /// <summary>
        /// Started from Equipment_OnEquip after other ammunition or the bow is equipped. One frame
        /// later it stops if the bow is gone or a Runic Arrow is already equipped. Otherwise it
        /// polls for an owned Runic Arrow for up to 0.5 s of frame time and equips the first one
        /// found. If none appears, it unequips whatever ammunition is there into the pouch. At 60
        /// fps the poll lasts about 30 frames.
        /// </summary>
        private static IEnumerator RestoreRunicArrowNextFrame(Character owner)
        {
            yield return null;

            if (!owner || owner.Inventory == null)
            {
                yield break;
            }

            if (!owner.Inventory.OwnsItem(RunicBowID))
            {
                yield break;
            }

            Ammunition equipped = owner.Inventory.GetEquippedAmmunition();
            if (equipped && equipped.ItemID == RunicArrowID)
            {
                yield break;
            }

            Equipment arrow = null;
            float waited = 0f;
            while (waited < ArrowUnequipSettleWindow)
            {
                if (!owner || owner.Inventory == null)
                {
                    yield break;
                }

                if (!owner.Inventory.OwnsItem(RunicBowID))
                {
                    yield break;
                }

                var owned = owner.Inventory.GetOwnedItems(RunicArrowID);
                // An owned arrow that is not Equipment casts to null and counts as not found, so
                // polling continues.
                arrow = owned != null && owned.Count > 0 ? owned[0] as Equipment : null;

                if (arrow)
                {
                    break;
                }

                waited += Time.deltaTime;
                yield return null;
            }

            if (arrow)
            {
                // Equipping a Runic Arrow does not trigger Equipment_OnEquip's restore, which only
                // reacts to other ammunition or the bow, so this does not start another restore.
                owner.Inventory.Equipment.EquipItem(arrow, false);
                yield break;
            }

            // No Runic Arrow came into reach: unequip whatever ammunition is there.
            equipped = owner.Inventory.GetEquippedAmmunition();
            if (equipped)
            {
                // Leaves the ammunition slot empty, so the next CanBeLoaded call takes or
                // generates a Runic Arrow.
                owner.Inventory.Equipment.UnequipItem(equipped, false, owner.Inventory.Pouch);
            }
        }

        /// <summary>
        /// Started when a Runic Arrow is unequipped while the bow is owned. It waits one frame,
        /// then up to 0.5 s for the ammunition slot to hold something other than a Runic Arrow, or
        /// nothing at all. If a Runic Arrow is equipped at the end it stops; otherwise it re-equips
        /// the same arrow instance.
        /// </summary>
        private static IEnumerator ReEquipArrowNextFrame(Character owner, Equipment arrow)
        {
            yield return null;

            if (!owner || !arrow || owner.Inventory == null)
            {
                yield break;
            }

            if (!owner.Inventory.OwnsItem(RunicBowID))
            {
                yield break;
            }

            float waited = 0f;
            while (waited < ArrowUnequipSettleWindow)
            {
                if (!owner || !arrow || owner.Inventory == null)
                {
                    yield break;
                }

                if (!owner.Inventory.OwnsItem(RunicBowID))
                {
                    yield break;
                }

                Ammunition equippedNow = owner.Inventory.GetEquippedAmmunition();
                // Leaves the wait as soon as the slot is empty or holds other ammunition; the
                // final check below then decides whether to re-equip.
                if (!equippedNow || equippedNow.ItemID != RunicArrowID)
                {
                    break;
                }

                waited += Time.deltaTime;
                yield return null;
            }

            Ammunition equippedFinal = owner.Inventory.GetEquippedAmmunition();
            if (equippedFinal && equippedFinal.ItemID == RunicArrowID)
            {
                yield break;
            }

            // Re-equips even when other ammunition now fills the slot, so the Runic Arrow replaces
            // it.
            owner.Inventory.Equipment.EquipItem(arrow, false);
        }

        // Make sure the projectile is active before it is shot.
        [HarmonyPatch(typeof(WeaponLoadoutItem), "ShootItemFromLoadout")]
        public class WeaponLoadoutItem_ShootItemFromLoadout
        {
            /// <summary>
            /// Projectiles cloned inactive in OnPacksLoaded are switched on here; already active
            /// ones and null are left untouched.
            /// </summary>
            [HarmonyPrefix]
            public static void Prefix(ProjectileItem _projItem)
            {
                if (_projItem == null || _projItem.gameObject.activeSelf)
                {
                    return;
                }

                _projItem.gameObject.SetActive(true);
            }
        }

        // Bracket attack starts and bow charge starts, so a mana refusal inside them may notify.
        [HarmonyPatch]
        public class AttackAttempt_Begin
        {
            /// <summary>
            /// Both StartAttack and OnStartCharging get the same prefix and finalizer, so
            /// InAttackAttempt is true only for the duration of either call.
            /// </summary>
            public static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(Character), "StartAttack");
                yield return AccessTools.Method(typeof(Weapon), "OnStartCharging");
            }

            /// <summary>
            /// Raises the flag that lets CanBeLoaded show the not-enough-mana notification during
            /// this call.
            /// </summary>
            [HarmonyPrefix]
            public static void Prefix()
            {
                RunicBowManager.InAttackAttempt = true;
            }

            /// <summary>
            /// A finalizer runs even when the original throws, so the flag is cleared either way;
            /// returning null tells Harmony not to rethrow any exception.
            /// </summary>
            [HarmonyFinalizer]
            public static Exception Finalizer()
            {
                RunicBowManager.InAttackAttempt = false;
                return null;
            }
        }

        // A release ends the attempt, so a later refusal can notify again.
        [HarmonyPatch(typeof(Character), "AttackReleased")]
        public class Character_AttackReleased
        {
            /// <summary>
            /// Clearing the latch lets the next refused attempt show the not-enough-mana
            /// notification again.
            /// </summary>
            [HarmonyPostfix]
            public static void Postfix()
            {
                RunicBowManager.ManaNotified = false;
            }
        }

        // Suppress the no-ammunition notification right after a mana refusal
        // or a Runic Arrow restore.
        [HarmonyPatch(typeof(CharacterUI), "ShowInfoNotificationLoc", new Type[] { typeof(string) })]
        public class CharacterUI_ShowInfoNotificationLoc
        {
            // Only the no-ammunition key is filtered; every other key passes. It is hidden within
            // 0.5 s of a mana refusal or 0.75 s of a scheduled arrow restore: a refusal at t=10.0
            // hides the notification at t=10.4 but not at t=10.6, unless a restore was scheduled
            // from t=9.85 onwards.
            [HarmonyPrefix]
            public static bool Prefix(string _localizationKey)
            {
                if (_localizationKey != "Notification_ProjectileWeapon_NoAmmunition")
                {
                    return true;
                }

                if (Time.time - RunicBowManager.ManaRefusedAt <= ManaRefusalWindow)
                {
                    return false;
                }

                if (Time.time - RunicBowManager.ArrowRestoreAt <= ArrowRestoreWindow)
                {
                    return false;
                }

                return true;
            }
        }

        // Assign the projectile component before the visual is set up.
        [HarmonyPatch(typeof(ProjectileItem), "AssignVisual")]
        public class ProjectileItem_AssignVisual
        {
            /// <summary>
            /// Sets the private m_projectile field from the Projectile component on the same object
            /// before the original method runs.
            /// </summary>
            [HarmonyPrefix]
            public static void Prefix(ref Projectile ___m_projectile, ProjectileItem __instance)
            {
                ___m_projectile = __instance.GetComponent<Projectile>();
            }
        }

        /// <summary>
        /// Finalizer on the player stats update that clears a bow draw which has been flagged as
        /// drawn but never started charging.
        /// </summary>
        [HarmonyPatch(typeof(PlayerCharacterStats), "OnUpdateStats")]
        public class PlayerCharacterStats_OnUpdateStats
        {
            /// <summary>
            /// Runs after OnUpdateStats whether or not it throws, and returns null, so no exception
            /// is rethrown. The reset applies only to bows whose WeaponCharger has neither started
            /// charging nor recorded a StartChargeTime (it is negative).
            /// </summary>
            [HarmonyFinalizer]
            public static Exception Finalizer(PlayerCharacterStats __instance)
            {
                Character character = __instance.GetComponent<Character>();
                if (!character)
                {
                    return null;
                }

                // Reset a bow draw that never started charging.
                if (CharChargingAttack.Invoke(character) && CharBowDrawn.Invoke(character)
                    && character.CurrentWeapon && character.CurrentWeapon.Type == Weapon.WeaponType.Bow)
                {
                    // The WeaponCharger extension is looked up by name on the current bow.
                    WeaponCharger charger = (WeaponCharger)character.CurrentWeapon.GetExtension("WeaponCharger");
                    if (!charger.ChargeStarted && charger.StartChargeTime < 0)
                    {
                        CharChargingAttack.Invoke(character) = false;
                        CharBowDrawn.Invoke(character) = false;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Patches RegisterEffectReference so the per-category lists are created before a reference
        /// is stored.
        /// </summary>
        [HarmonyPatch(typeof(EffectSynchronizer), "RegisterEffectReference")]
        public class EffectSynchronizer_RegisterEffectReference
        {
            // Make sure the category lists exist before a reference is registered.
            [HarmonyPrefix]
            public static void Prefix(EffectSynchronizer __instance,
                ref List<string>[] ___m_categoryEffects)
            {
                // When the private array is null, it is created with one empty list for each of
                // EffectCategoriesCount categories.
                if (___m_categoryEffects == null)
                {
                    ___m_categoryEffects = new List<string>[EffectSynchronizer.EffectCategoriesCount];
                    for (int i = 0; i < ___m_categoryEffects.Length; i++)
                    {
                        ___m_categoryEffects[i] = new List<string>();
                    }
                }
            }
        }

        // Clears a fully bent Runic Bow draw once no quiver item is equipped.
        [HarmonyPatch(typeof(ProjectileWeapon), "UpdateProcessing")]
        public class ProjectileWeapon_UpdateProcessing
        {
            /// <summary>
            /// For a fully bent Runic Bow whose owner has nothing in the quiver slot, it cancels
            /// the draw: clears the bent and charging flags, releases the bow and resets the
            /// charger. With any quiver item equipped, the draw is kept.
            /// </summary>
            [HarmonyPostfix]
            public static void Postfix(ProjectileWeapon __instance, ref bool ___m_fullyBent)
            {
                if (!(IsRunicBow(__instance) && ___m_fullyBent))
                {
                    return;
                }
                Character owner = __instance.OwnerCharacter;
                if (!owner.Inventory.Equipment.GetEquippedItem(
                        EquipmentSlot.EquipmentSlotIDs.Quiver))
                {
                    ___m_fullyBent = false;
                    CharChargingAttack.Invoke(owner) = false;
                    owner.BowRelease();

                    ((WeaponCharger)__instance.GetExtension("WeaponCharger")).ResetCharging();
                }
            }
        }

        // Swallow exceptions thrown by ForceReturn.
        [HarmonyPatch(typeof(ProjectileItem), "ForceReturn")]
        public class ProjectileItem_ForceReturn
        {
            /// <summary>
            /// Returning null from a finalizer tells Harmony not to rethrow, so any exception
            /// inside ForceReturn stops there.
            /// </summary>
            [HarmonyFinalizer]
            public static Exception Finalizer()
            {
                return null;
            }
        }

        // For the local player's Runic Bow, loading depends on mana and on the
        // Runic Arrow being equipped.
        [HarmonyPatch(typeof(WeaponLoadout), "CanBeLoaded")]
        public class WeaponLoadout_CanBeLoaded
        {
            /// <summary>
            /// Bows held by remote players run the vanilla method. A local owner's bow, or one with
            /// no owner, is decided by CanBeLoaded, and the original method is skipped.
            /// </summary>
            [HarmonyPrefix]
            public static bool Prefix(WeaponLoadout __instance, ref bool __result)
            {
                Item item = __instance.Item;
                if (RunicBowManager.IsRunicBow(item))
                {
                    Character character = item.OwnerCharacter;
                    // An ownerless bow falls through to CanBeLoaded, which logs and returns false.
                    if (character && !character.IsLocalPlayer)
                    {
                        return true; //If the bow is held by a remote player we leave the original method alone.
                    }

                    __result = CanBeLoaded(item);
                    return false;

                }
                return true;
            }

            /// <summary>
            /// Loading gate for the Runic Bow, also used by AttackSkill_OwnerHasAllRequiredItems.
            /// It checks the owner, then mana, then ammunition. It only checks mana;
            /// ReduceShotAmount spends it. Loading succeeds only when the equipped ammunition is a
            /// Runic Arrow, so other equipped ammunition is refused here without being changed.
            /// </summary>
            public static bool CanBeLoaded(Item item)
            {
                Character owner = item.OwnerCharacter;
                if (!owner)
                {
                    Debug.Log("Runic bow has no owner!");
                    return false;
                }

                // With 7 mana and a final cost of 5, 7 - 5 = 2 passes. With 4 mana the result is
                // -1, which refuses.
                float manaStart = owner.Stats.CurrentMana;
                float manaConsumption = owner.Stats.GetFinalManaConsumption( null, RunicBowCost );
                if (manaStart - manaConsumption < 0f)
                {
                    // The timestamp also hides the vanilla no-ammunition notification for the next
                    // 0.5 s.
                    RunicBowManager.ManaRefusedAt = Time.time; //Recording that we refused due to mana
                    // Notifies once per attempt and only during an attack or charge start, or
                    // within 3 s of a quickslotted Skill: a skill used at t=10 and refused at
                    // t=12.5 notifies, at t=13.5 only if InAttackAttempt is set.
                    if ((RunicBowManager.InAttackAttempt || Time.time - RunicBowManager.SkillAttemptAt <= RunicBowManager.SkillAttemptWindow)
                        && !RunicBowManager.ManaNotified)
                    {
                        RunicBowManager.ManaNotified = true;
                        owner.CharacterUI.ShowInfoNotificationLoc("Notification_Skill_NotEnoughtMana");
                    }

                    return false;
                }

                Ammunition equippedAmmunition = owner.Inventory.GetEquippedAmmunition();
                // An empty ammunition slot is filled with the first owned Runic Arrow, or with a
                // newly generated networked one when the owner has none.
                if (equippedAmmunition == null)
                {
                    Ammunition candidate;
                    var owned = owner.Inventory.GetOwnedItems(RunicBowManager.RunicArrowID);
                    if (owned != null && owned.Count > 0)
                    {
                        candidate = owned[0] as Ammunition;
                    }
                    else
                    {
                        candidate = ItemManager.Instance.GenerateItemNetwork(RunicBowManager.RunicArrowID) as Ammunition;
                    }

                    // The slot is read again to see whether TakeItem equipped the arrow; if it did
                    // not, the check below refuses.
                    owner.Inventory.TakeItem(candidate, true);
                    equippedAmmunition = owner.Inventory.GetEquippedAmmunition();
                }

                if (equippedAmmunition == null || equippedAmmunition.ItemID != RunicBowManager.RunicArrowID)
                {
                    return false;
                }

                return true;
            }
        }

        // The Runic Bow spends mana instead of ammunition; for other loadout
        // items the ammunition reduction is done here in place of the original.
        [HarmonyPatch]
        public class WeaponLoadout_ReduceShotAmount
        {
            /// <summary>
            /// Harmony replaces this empty body with a copy of the unpatched
            /// WeaponLoadout.ReduceShotAmount, so calling it runs the base logic without going
            /// through the prefix below.
            /// </summary>
            [HarmonyReversePatch(HarmonyReversePatchType.Original)]
            [HarmonyPatch(typeof(WeaponLoadout), "ReduceShotAmount")]
            public static void ReversePatch(object instance, bool _destroyOnEmpty)
            {
            }

            /// <summary>
            /// Prefix on both the WeaponLoadout and WeaponLoadoutItem versions, ordered before the
            /// patch registered under the RaidMode Harmony ID. For the Runic Bow it spends mana and
            /// counts down shots, skipping the original. For a WeaponLoadoutItem it handles the
            /// ammunition bookkeeping itself, then runs the base method via ReversePatch. Any other
            /// loadout runs the original.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPatch(typeof(WeaponLoadout), "ReduceShotAmount")]
            [HarmonyPatch(typeof(WeaponLoadoutItem), "ReduceShotAmount")]
            [HarmonyBefore(new string[] { "com.examplemodder.RaidMode" })]
            public static bool Prefix(WeaponLoadout __instance, bool _destroyOnEmpty)
            {
                Item item = __instance.Item;
                if (IsRunicBow(item))
                {
                    Character character = item.OwnerCharacter;
                    if (character && character.IsLocalPlayer)
                    {
                        // Mana is spent only on the local owner's client, while the shot count
                        // below is reduced on every client.
                        character.Stats.UseMana( null, RunicBowCost );
                    }

                    // Remaining shots go from 1 to 0, which unloads the bow; starting at 0 gives
                    // -1, which is clamped to 0 and also unloads.
                    RemainingShots.Invoke(__instance)--;
                    if (RemainingShots.Invoke(__instance) < 0)
                    {
                        RemainingShots.Invoke(__instance) = 0;
                    }

                    if (RemainingShots.Invoke(__instance) == 0)
                    {
                        __instance.Unload();
                    }
                    SetHasChanged.Invoke(__instance);
                    return false;
                }
                // Skipping the original and calling ReversePatch means the WeaponLoadoutItem
                // override is not run, only the base WeaponLoadout version.
                if (__instance is WeaponLoadoutItem loadoutItem)
                {
                    // The bookkeeping applies only when ammunition is reduced per shot rather than
                    // on load.
                    if (!loadoutItem.ReduceAmmunitionOnLoad)
                    {
                        Ammunition ammunition = LoadedAmmunition.Invoke(loadoutItem);

                        // The local owner sends a one-unit use RPC. A non-master client in a room
                        // also lowers its own count, but only while at least one unit remains.
                        if (ammunition != null && __instance.Item.OwnerCharacter.IsLocalPlayer)
                        {
                            Global.RPCManager.SendSkillUseItem(ammunition.UID, 1);
                            if (PhotonNetwork.isNonMasterClientInRoom && ammunition.RemainingAmount >= 1)
                            {
                                --ammunition.RemainingAmount;
                            }
                        }

                        // With destroyOnEmpty set, only the loaded-ammunition reference is
                        // cleared.
                        if (_destroyOnEmpty)
                        {
                            LoadedAmmunition.Invoke(loadoutItem) = null;
                        }
                        else if (ammunition == null || ammunition.RemainingAmount == 0)
                        {
                            // An emptied stack is marked for deletion when the game quits.
                            if (ammunition)
                            {
                                ammunition.SaveType = Item.SaveTypes.DeleteOnGameQuit;
                            }

                            // Advances the queue: with [A, B] and A empty, A is removed, leaving
                            // [B], and B becomes the loaded ammunition. With one entry the queue
                            // empties and the reference is left as it was.
                            List<Item> lastLoadedItems = LastLoadedItems.Invoke(loadoutItem);
                            if (lastLoadedItems.Count > 0)
                            {
                                lastLoadedItems.RemoveAt(0);
                            }

                            if (lastLoadedItems.Count > 0)
                            {
                                LoadedAmmunition.Invoke(loadoutItem) = lastLoadedItems[0] as Ammunition;
                            }
                        }
                    }

                    // Runs the untouched base method for the shared shot-count logic.
                    ReversePatch(__instance, _destroyOnEmpty);

                    // Loadouts that reduce ammunition on load sync their data after the base call.
                    if (loadoutItem.ReduceAmmunitionOnLoad)
                    {
                        __instance.DataSynced();
                    }
                    return false;
                }
                return true;
            }
        }

        //----------- Here we make range attack skills accept it as a projectile weapon
        [HarmonyPatch(typeof(AttackSkill), "OwnerHasAllRequiredItems")]
        public class AttackSkill_OwnerHasAllRequiredItems
        {
            /// <summary>
            /// Only for range attack skills whose owner wields a Runic Bow: the result comes from
            /// CanBeLoaded, which may show the mana notification and may take or generate a Runic
            /// Arrow. Every other case uses the vanilla check.
            /// </summary>
            [HarmonyPrefix]
            public static bool Prefix(AttackSkill __instance, bool _TryingToActivate, ref bool __result)
            {
                if (!(__instance is RangeAttackSkill))
                {
                    return true;
                }

                if (__instance.OwnerCharacter)
                {
                    if (__instance.OwnerCharacter.CurrentWeapon is ProjectileWeapon bow && IsRunicBow(bow))
                    {
                        __result = WeaponLoadout_CanBeLoaded.CanBeLoaded(bow);
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Makes main-hand ammunition effects always pass their trigger conditions on the Runic
        /// Bow, bypassing the vanilla ammunition check.
        /// </summary>
        [HarmonyPatch(typeof(UseLoadoutAmunition), "TryTriggerConditions")]
        public class UseLoadoutAmmunition_TryTriggerConditions
        {
            [HarmonyPrefix]
            public static bool Prefix(UseLoadoutAmunition __instance, ref bool __result)
            {
                // Off-hand effects and other weapons go through the vanilla method.
                if (__instance.MainHand)
                {
                    if (__instance.OwnerCharacter.CurrentWeapon is ProjectileWeapon bow && IsRunicBow(bow))
                    {
                        __result = true;
                        return false;
                    }
                }
                return true;
            }
        }

        // For the Runic Bow, spend the shot through the loadout patch above
        // instead of using ammunition.
        [HarmonyPatch(typeof(UseLoadoutAmunition), "ActivateLocally")]
        public class UseLoadoutAmmunition_ActivateLocally
        {
            /// <summary>
            /// On the Runic Bow, the shot is spent by calling the ReduceShotAmount prefix directly
            /// with the bow's WeaponLoadout, so mana is used and the shot counted while the
            /// original activation is skipped.
            /// </summary>
            [HarmonyPrefix]
            public static bool Prefix(UseLoadoutAmunition __instance, Character _affectedCharacter, object[] _infos)
            {
                if (__instance.MainHand)
                {
                    if (_affectedCharacter.CurrentWeapon is ProjectileWeapon bow && IsRunicBow(bow))
                    {
                        WeaponLoadout_ReduceShotAmount.Prefix(bow.GetComponent<WeaponLoadout>(), __instance.DestroyOnEmpty);
                        return false;
                    }
                }
                return true;
            }
        }

        //Supresses sfx on equip and unequip. Might cover a range of cases, but it should be correct on this.
        [HarmonyPatch(typeof(CharacterInventory), "PlayEquipSFX")]
        public class CharacterInventory_PlayEquipSFX
        {
            /// <summary>
            /// Silences equip sounds only for the Runic Arrow, which the restore coroutines equip
            /// automatically; other equipment plays its sound.
            /// </summary>
            [HarmonyPrefix]
            public static bool Prefix(CharacterInventory __instance, Equipment _equipment)
            {
                if (_equipment.ItemID == RunicBowManager.RunicArrowID)
                {
                    return false;
                }

                return true;
            }
        }

        [HarmonyPatch(typeof(CharacterInventory), "PlayUnequipSFX")]
        public class CharacterInventory_PlayUnequipSFX
        {
            /// <summary>
            /// Same filter for the unequip sound, matching the re-equip and fallback unequip done
            /// by the coroutines.
            /// </summary>
            [HarmonyPrefix]
            public static bool Prefix(CharacterInventory __instance, Equipment _equipment)
            {
                if (_equipment.ItemID == RunicBowManager.RunicArrowID)
                {
                    return false;
                }

                return true;
            }
        }

        // Record a quickslotted Skill attempt, so its mana refusal may notify.
        [HarmonyPatch(typeof(Item), "TryQuickSlotUse")]
        public class Item_TryQuickSlotUse
        {
            /// <summary>
            /// Only Skills count. Recording the time and clearing the latch lets each quickslot use
            /// show at most one not-enough-mana notification within the 3 s window.
            /// </summary>
            [HarmonyPrefix]
            public static void Prefix(Item __instance)
            {
                if (!(__instance is Skill))
                {
                    return;
                }

                RunicBowManager.SkillAttemptAt = Time.time;
                RunicBowManager.ManaNotified = false;
            }
        }

        // When other ammunition or the Runic Bow itself is equipped while the
        // bow is owned, put the Runic Arrow back.
        [HarmonyPatch(typeof(Equipment), "OnEquip")]
        public class Equipment_OnEquip
        {
            /// <summary>
            /// Reacts when other ammunition, or the Runic Bow itself, is equipped by a local player
            /// who owns a bow. It stamps ArrowRestoreAt, hiding no-ammunition notifications for
            /// 0.75 s, and starts the restore coroutine.
            /// </summary>
            [HarmonyPostfix]
            public static void Postfix(Equipment __instance, Character _char)
            {
                if (!__instance)
                {
                    return;
                }

                Ammunition ammunition = __instance as Ammunition;
                // Equipping a Runic Arrow is excluded here, which keeps the restore coroutine from
                // triggering itself.
                bool isNonRunicArrow = ammunition != null && ammunition.ItemID != RunicArrowID;
                bool isBow = __instance.ItemID == RunicBowID;

                if (!(isNonRunicArrow || isBow))
                {
                    return;
                }

                if (!_char || !_char.IsLocalPlayer || _char.Inventory == null)
                {
                    return;
                }

                if (!_char.Inventory.OwnsItem(RunicBowID))
                {
                    return;
                }

                if (!RunicBowPlugin.Instance)
                {
                    return;
                }

                RunicBowManager.ArrowRestoreAt = Time.time;
                RunicBowPlugin.Instance.StartCoroutine(RestoreRunicArrowNextFrame(_char));
            }
        }

        // Re-equip the Runic Arrow when it is unequipped while the Runic Bow is owned.
        [HarmonyPatch(typeof(CharacterEquipment), nameof(CharacterEquipment.UnequipItem), new Type[] { typeof(Equipment), typeof(bool), typeof(ItemContainer) })]
        public class CharacterEquipment_UnequipItem
        {
            // Only a Runic Arrow unequipped by a local player who still owns a bow schedules a
            // re-equip of that same arrow instance, also stamping ArrowRestoreAt.
            [HarmonyPostfix]
            public static void Postfix(CharacterEquipment __instance, Equipment _itemToUnequip)
            {
                if (!_itemToUnequip || _itemToUnequip.ItemID != RunicBowManager.RunicArrowID)
                {
                    return;
                }

                Character ownerChar = _itemToUnequip.OwnerCharacter;
                if (!ownerChar || !ownerChar.IsLocalPlayer)
                {
                    return;
                }

                if (ownerChar.Inventory == null || !ownerChar.Inventory.OwnsItem(RunicBowManager.RunicBowID))
                {
                    return;
                }

                if (!RunicBowPlugin.Instance)
                {
                    return;
                }

                RunicBowManager.ArrowRestoreAt = Time.time;
                RunicBowPlugin.Instance.StartCoroutine(ReEquipArrowNextFrame(ownerChar, _itemToUnequip));
            }
        }

        // An expiring Runic Bow is held back while its owner is still drawing
        // or aiming, and its status is cleared once it is freed.
        [HarmonyPatch(typeof(SummonedEquipment), "FreeSummon")]
        public class SummonedEquipment_FreeSummon
        {
            // UIDs whose expire arrived mid-draw.
            private static readonly HashSet<string> Held = new HashSet<string>();

            /// <summary>
            /// For a Runic Bow that expires while its owner is charging an attack or aiming a range
            /// skill, the original is skipped: the UID goes into Held and the private
            /// m_unsummonWanted flag is set. A later expiry call that finds the draw over, or the
            /// owner gone, is let through and removes the UID from Held.
            /// </summary>
            [HarmonyPrefix]
            public static bool Prefix(SummonedEquipment __instance, bool _expired, out bool __state)
            {
                // False by default, so the postfix cleanses the status for every call that is not
                // held back.
                __state = false;
                // Only the expire path is held back.
                if (!_expired || !__instance)
                {
                    return true;
                }

                Item item = __instance.Item;
                if (!item || item.ItemID != RunicBowManager.RunicBowID)
                {
                    return true;
                }

                Character owner = item.OwnerCharacter;
                if (!owner || (!CharChargingAttack.Invoke(owner) && !owner.RangeSkillAim))
                {
                    if (Held.Remove(item.UID))
                    {
                        RunicBowPlugin.Log.LogMessage( "Runic Bow expired after the draw ended.");
                    }

                    return true;
                }

                // HashSet.Add returns false for a UID already held, so the message is logged once
                // per hold rather than on each repeated expiry call.
                if (Held.Add(item.UID))
                {
                    RunicBowPlugin.Log.LogMessage("Runic Bow expired mid-draw - held until the draw ends.");
                }

                SummonUnsummonWanted.Invoke(__instance) = true;
                __state = true;
                return false;
            }

            /// <summary>
            /// Runs for every FreeSummon call, including non-expiry ones, and returns only for
            /// calls the prefix held back. For a Runic Bow with an owner, it cleanses the bow
            /// status.
            /// </summary>
            [HarmonyPostfix]
            public static void Postfix(SummonedEquipment __instance, bool _expired, bool __state)
            {
                if (__state || !__instance)
                {
                    return;
                }

                Item item = __instance.Item;
                if (!item || item.ItemID != RunicBowManager.RunicBowID)
                {
                    return;
                }

                Character owner = item.OwnerCharacter;
                if (!owner || owner.StatusEffectMngr == null)
                {
                    return;
                }

                StatusEffect bowStatus =
                    owner.StatusEffectMngr.GetStatusEffectOfName(
                        RunicBowManager.RunicBowStatusIdentifier);
                if (bowStatus)
                {
                    owner.StatusEffectMngr.CleanseStatusEffect(bowStatus);
                }
            }
        }

        // Clean up the Runic Arrows when the bow leaves its owner.
        [HarmonyPatch(typeof(Item), "ChangeOwner")]
        public class Item_ChangeOwner
        {
            /// <summary>
            /// Records the current owner only when a tagged item moves to a different owner; an
            /// item without an owner leaves __state null, so nothing is cleaned up.
            /// </summary>
            [HarmonyPrefix]
            public static void Prefix(Item __instance, Character _newOwner, out Character __state)
            {
                __state = null;
                if (__instance.HasTag(RunicBowManager.RunicBowTag) && __instance.OwnerCharacter != _newOwner)
                {
                    __state = __instance.OwnerCharacter;
                }
            }

            /// <summary>
            /// Runs after ownership has changed, so OwnsItem on the old owner no longer counts the
            /// moved bow.
            /// </summary>
            [HarmonyPostfix]
            public static void Postfix(Character __state)
            {
                if (__state != null)
                {
                    RunicBowManager.CleanupArrowsIfBowGone(__state);
                }
            }
        }

        [HarmonyPatch(typeof(Item), "AboutToBeDestroyed")]
        public class Item_AboutToBeDestroyed
        {
            /// <summary>
            /// A destroyed bow has its owner's arrows cleaned up one frame later through
            /// CleanupNextFrame; ownerless bows do nothing.
            /// </summary>
            [HarmonyPrefix]
            public static void Prefix(Item __instance)
            {
                if (!RunicBowManager.IsRunicBow(__instance))
                {
                    return;
                }

                Character owner = __instance.OwnerCharacter;
                if (owner && RunicBowPlugin.Instance)
                {
                    RunicBowPlugin.Instance.StartCoroutine(RunicBowManager.CleanupNextFrame(owner));
                }
            }

            /// <summary>
            /// One frame after the call, removes a Banished status from the character if one is
            /// present; started by the BanishedRestore postfix.
            /// </summary>
            private static IEnumerator CleanseBanishedNextFrame(Character affected)
            {
                yield return null;

                if (!affected || affected.StatusEffectMngr == null)
                {
                    yield break;
                }

                StatusEffect banished = affected.StatusEffectMngr.GetStatusEffectOfName(
                    RunicBowManager.BanishedStatusIdentifier);
                if (banished)
                {
                    affected.StatusEffectMngr.CleanseStatusEffect(banished);
                }
            }

            // A Banished status is not applied to a character with death events.
            [HarmonyPatch(typeof(StatusEffectManager), "AddStatusEffect",
                new Type[] {
                    typeof(StatusEffect),
                    typeof(Character),
                    typeof(string[])
                })]
            public class StatusEffectManager_AddStatusEffect_BanishedBossGate
            {
                // Cached accessor to the manager's private owning character.
                private static readonly AccessTools.FieldRef<StatusEffectManager, Character> ManagerCharacter =
                    AccessTools.FieldRefAccess<StatusEffectManager, Character>("m_character");

                // Banished is not added to a character with HasEventOnDeath: the result is null
                // and the original is skipped. Every other status, or a character without death
                // events, takes the normal path.
                [HarmonyPrefix]
                public static bool Prefix(StatusEffectManager __instance, StatusEffect _statusEffect, ref StatusEffect __result)
                {
                    if (_statusEffect == null || _statusEffect.IdentifierName != BanishedStatusIdentifier)
                    {
                        return true;
                    }

                    Character character = ManagerCharacter.Invoke(__instance);
                    if (!character || !character.HasEventOnDeath)
                    {
                        return true;
                    }

                    __result = null;
                    return false;
                }
            }

            // A Banished status that was added but is not active gets cleansed next frame.
            [HarmonyPatch(typeof(StatusEffectManager), "AddStatusEffect",
                new Type[] {
                    typeof(StatusEffect),
                    typeof(Character),
                    typeof(string[])
                })]
            public class StatusEffectManager_AddStatusEffect_BanishedRestore
            {
                // Separate copy of the same accessor for this patch class.
                private static readonly AccessTools.FieldRef<StatusEffectManager, Character> ManagerCharacter =
                    AccessTools.FieldRefAccess<StatusEffectManager, Character>("m_character");

                // Both classes patch the same AddStatusEffect overload. When the gate prefix skips
                // the original, __result is null, so this postfix returns at its first check.
                [HarmonyPostfix]
                public static void Postfix(StatusEffectManager __instance, StatusEffect __result)
                {
                    if (__result == null || __result.IdentifierName != BanishedStatusIdentifier)
                    {
                        return;
                    }

                    // A Banished effect whose GameObject is active in the hierarchy is left in
                    // place; only inactive ones are cleansed next frame.
                    if (__result.gameObject.activeInHierarchy)
                    {
                        return;
                    }

                    Character character = ManagerCharacter.Invoke(__instance);
                    if (!character || character.StatusEffectMngr == null)
                    {
                        return;
                    }

                    if (!RunicBowPlugin.Instance)
                    {
                        return;
                    }

                    RunicBowPlugin.Instance.StartCoroutine(
                        RunicBowManager.Item_AboutToBeDestroyed.CleanseBanishedNextFrame(character));
                }
            }
        }
    }
}
