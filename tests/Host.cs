/*
 * Builds the shared test world once and provides the helpers every test uses: creating characters,
 * generating or giving items, stepping frames, capturing console output and running code as a
 * non-master client. All tests share this static state and the Console redirection, so parallel
 * test runs are disabled for the assembly.
 */
using System;
using System.IO;
using RunicBow;
using SideLoader;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RunicBow.Tests
{
    // The host's part: BepInEx creates the plugin once, SideLoader loads the shipped packs, frames pass LateFix.
    public static class Host
    {
        static Host()
        {
            new GameObject("BepInEx_Manager").AddComponent<RunicBowPlugin>();
            SL.Setup(Path.GetDirectoryName(typeof(RunicBowPlugin).Assembly.Location));
            // Steps 1.1 seconds of frames before any test runs, so work the plugin defers to later
            // frames has already happened.
            Step(1.1f);
        }

        /// <summary>
        /// Empty; calling it triggers the static constructor, which the runtime runs only once.
        /// </summary>
        public static void Load()
        {
        }

        /// <summary>
        /// Advances one frame per 0.02 seconds of requested time, so Step(0.02f) is exactly one
        /// frame.
        /// </summary>
        public static void Step(float seconds)
        {
            for (float t = 0; t < seconds; t += 0.02f)
            {
                Time.StepFrame();
            }
        }

        public static Character Character(bool localPlayer = true, float mana = 100f)
        {
            foreach (Character other in CharacterManager.Instance.Characters.Values)
            {
                // Creating a local player clears IsLocalPlayer on every existing character;
                // creating a non-local one leaves them unchanged.
                other.IsLocalPlayer &= !localPlayer;
            }
            var character = new GameObject("Character").AddComponent<Character>();
            character.Name = "Character";
            character.IsLocalPlayer = localPlayer;
            character.OwnerPlayerSys = new PlayerSystem();
            character.Stats.CurrentMana = mana;
            return character;
        }

        public static Item Prefab(int itemID)
        {
            return ResourcesPrefabManager.Instance.GetItemPrefab(itemID);
        }

        public static Item Generate(int itemID)
        {
            return ItemManager.Instance.GenerateItemNetwork(itemID);
        }

        public static bool InWorld(Item item)
        {
            return ItemManager.Instance.WorldItems.ContainsKey(item.UID);
        }

        public static Item Give(Character owner, int itemID, bool equip = true)
        {
            Item item = Generate(itemID);
            owner.Inventory.TakeItem(item, equip);
            return item;
        }

        public static string Output(Action action)
        {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            // Console.Out is restored in finally even if the action throws, so a failing assertion
            // inside cannot capture all later output.
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        // Runs the action as a client that is not the master, then restores the master.
        public static void AsClient(Action action)
        {
            PhotonNetwork.isMasterClient = false;
            try
            {
                action();
            }
            finally
            {
                PhotonNetwork.isMasterClient = true;
            }
        }
    }
}
