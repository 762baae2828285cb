/*
 * Registers a BepInEx plugin that applies its Harmony patches on startup and hooks RunicBowManager
 * into SideLoader's pack-loading and gameplay-resume events. Three patches adjust game behaviour.
 * One renames items whose object name still follows the raw item-name pattern. One keeps Runic
 * Arrows out of non-player pouches. One moves imbue particle emission on the Runic Bow onto the
 * bow's skinned mesh. Each patch catches its own exceptions and logs only a capped number of
 * messages.
 */
using System;
using UnityEngine;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace RunicBow
{
    [BepInPlugin(GUID, NAME, VERSION)]
    public class RunicBowPlugin : BaseUnityPlugin
    {
        public const string GUID = "runicbow.runicbow";
        public const string NAME = "Runic Bow";
        public const string VERSION = "1.0.0";

        public static RunicBowPlugin Instance;
        public static ManualLogSource Log;
        public static Harmony harmony;

        /// <summary>
        /// Instance and Log are set before PatchAll and the event subscriptions, so patches and
        /// manager handlers can log as soon as they run.
        /// </summary>
        internal void Awake()
        {
            Instance = this;
            Log = Logger;
            harmony = new Harmony(GUID);
            harmony.PatchAll();

            SideLoader.SL.BeforePacksLoaded += RunicBowManager.BeforePacksLoaded;
            SideLoader.SL.OnPacksLoaded += RunicBowManager.OnPacksLoaded;
            SideLoader.SL.OnGameplayResumed += RunicBowManager.OnGameplayResumed;
        }
    }

    [HarmonyPatch(typeof(Item), "Start")]
    public class Item_Start_NameSync
    {
        /// <summary>
        /// Built once, this accessor reads the private m_name field of any Item without reflection
        /// on each call.
        /// </summary>
        static readonly AccessTools.FieldRef<Item, string> ItemRawName =
            AccessTools.FieldRefAccess<Item, string>("m_name");
        /// <summary>
        /// Counts logged renames so that only the first LOG_LIMIT are reported.
        /// </summary>
        static int _logged;
        const int LOG_LIMIT = 5;

        /// <summary>
        /// Runs after other postfixes on Item.Start, so it sees the name they leave.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        public static void Postfix(Item __instance)
        {
            try
            {
                if (__instance == null || string.IsNullOrEmpty(__instance.UID)) return;
                string raw = ItemRawName(__instance);
                if (string.IsNullOrEmpty(raw)) return;
                // Uses the first 10 characters of the UID, or the whole UID if it is shorter.
                string uidShort = __instance.UID.Length > 10 ? __instance.UID.Substring(0, 10) : __instance.UID;
                // For example, ItemID 2000010, raw name "Iron Sword" and UID "abcdefghijklmn" give
                // "2000010_IronSword_abcdefghij".
                string expected = __instance.ItemID + "_" + raw.Replace(" ", "") + "_" + uidShort;
                string want = __instance.ToShortString();
                // Renames only when the current name exactly equals that pattern and ToShortString
                // differs from it; any other name is left alone.
                if (__instance.name != expected || expected == want) return;
                __instance.name = want;
                if (_logged < LOG_LIMIT)
                {
                    _logged++;
                    RunicBowPlugin.Log.LogMessage("[NameSync] (" + _logged + "/" + LOG_LIMIT + ") renamed '" + expected + "' -> '" + want + "' to match the other clients");
                }
            }
            catch (Exception e)
            {
                RunicBowPlugin.Log.LogError("[NameSync] rename check threw: " + e);
            }
        }
    }

    [HarmonyPatch(typeof(CharacterInventory), "TakeItemToPouch")]
    public class CharacterInventory_TakeItemToPouch_RunicArrow
    {
        static int _logged;
        const int LOG_LIMIT = 3;

        /// <summary>
        /// Returning false skips the original TakeItemToPouch; ___m_character is the inventory's
        /// private character field.
        /// </summary>
        public static bool Prefix(Character ___m_character, Item _item)
        {
            try
            {
                if (_item == null || _item.ItemID != RunicBowManager.RunicArrowID) return true;
                if (!___m_character || ___m_character.OwnerPlayerSys != null) return true; // only ever NPC fire

                // The item is destroyed only when this is not a non-master client in a room; other
                // clients just skip the pouch.
                if (!PhotonNetwork.isNonMasterClientInRoom) ItemManager.Instance.DestroyItem(_item.UID);

                if (_logged < LOG_LIMIT)
                {
                    _logged++;
                    RunicBowPlugin.Log.LogMessage("[Runic Bow] (" + _logged + "/" + LOG_LIMIT + ") kept a Runic Arrow out of " + ___m_character.Name + "'s pouch");
                }
                return false;
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError("[Runic Bow] pouch check threw: " + e);
                // On an exception, returning true lets the original method run.
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(ItemVisual), "AddImbueFX")]
    public class ItemVisual_AddImbueFX_RunicBow
    {
        static int _logged;
        const int LOG_LIMIT = 3;

        /// <summary>
        /// __0 and __1 are the first and second arguments of AddImbueFX.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(ItemVisual __instance, ImbueStack __0, Weapon __1)
        {
            try
            {
                if (__instance == null || __0 == null || __1 == null) return;
                if (__1.ItemID != RunicBowManager.RunicBowID) return;
                var fx = __0.ParticleSystems;
                if (fx == null || fx.Length == 0) return;
                // Passing true also searches inactive children for the renderer.
                var renderer = __instance.GetComponentInChildren<SkinnedMeshRenderer>(true);
                if (!renderer) return;
                string was = "";
                for (int i = 0; i < fx.Length; i++)
                {
                    var ps = fx[i];
                    if (!ps) continue;
                    var shape = ps.shape;
                    // Records only the first system's original shape, for the log message.
                    if (i == 0) was = shape.shapeType.ToString() + (shape.shapeType == ParticleSystemShapeType.MeshRenderer ? " on " + (shape.meshRenderer ? shape.meshRenderer.name : "nothing") : "");
                    // Emission is switched to the bow's skinned mesh and the static mesh reference
                    // is cleared; Play then starts the system with the new shape.
                    shape.shapeType = ParticleSystemShapeType.SkinnedMeshRenderer;
                    shape.skinnedMeshRenderer = renderer;
                    shape.meshRenderer = null;
                    ps.Play();
                }
                if (_logged < LOG_LIMIT)
                {
                    _logged++;
                    RunicBowPlugin.Log.LogMessage("[Runic Bow] imbue (" + _logged + "/" + LOG_LIMIT + ") " + fx.Length + " system(s) " + (__0.ImbueFX ? __0.ImbueFX.name : "?") + " was " + was + " -> the bow's skinned mesh " + renderer.name);
                }
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError("[Runic Bow] imbue fix threw: " + e);
            }
        }
    }
}
