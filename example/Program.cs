// The start: plays the host's part as BepInEx, SideLoader and the game would, and prints what the mod does.
using System;
using System.IO;
using RunicBow;
using SideLoader;
using UnityEngine;

// Runs the Runic Bow mod without the game and prints what it does at each step. It creates the
// plugin, loads its packs through SideLoader, gives a player mana and the RunicBow status, then
// summons the bow. It reports loaded shots, quiver and mana across three attacks, after equipping
// a plain arrow, after destroying the bow, and after gameplay resumes. Each step advances time
// with Frames, so Start methods, coroutines and pending destroys run before the next print.
new GameObject("BepInEx_Manager").AddComponent<RunicBowPlugin>();
SL.Setup(Path.GetDirectoryName(typeof(RunicBowPlugin).Assembly.Location));
Frames(1.1f);
Console.WriteLine("Packs loaded; skill 8200100 accepts bows: "
    + ((AttackSkill)ResourcesPrefabManager.Instance.GetItemPrefab(8200100)).RequiredWeaponTypes.Contains(Weapon.WeaponType.Bow));

var player = new GameObject("Player").AddComponent<Character>();
player.Name = "Player";
player.IsLocalPlayer = true;
player.OwnerPlayerSys = new PlayerSystem();
player.Stats.CurrentMana = 12f;
player.StatusEffectMngr.AddStatusEffect(ResourcesPrefabManager.Instance.GetStatusEffectPrefab("RunicBow"), player, null);
Item bow = ItemManager.Instance.GenerateItemNetwork(RunicBowManager.RunicBowID);
player.Inventory.TakeItem(bow, true);
Frames(0.6f);
Console.WriteLine("Summoned " + bow.ToShortString() + "; the player has " + player.Stats.CurrentMana + " mana");

var loadout = bow.GetComponent<WeaponLoadout>();
for (int attack = 1; attack <= 3; attack++)
{
    player.StartAttack(0, 0);
    Console.WriteLine("Attack " + attack + ": loaded " + loadout.RemainingShots + ", quiver holds " + player.Inventory.GetEquippedAmmunition()?.ToShortString());
    if (loadout.RemainingShots > 0)
    {
        // ReduceShotAmount is called only while a shot is loaded, so an empty loadout is never
        // reduced.
        loadout.ReduceShotAmount(false);
        Console.WriteLine("  shot; loaded " + loadout.RemainingShots + ", mana left " + player.Stats.CurrentMana);
    }
    player.AttackReleased();
}

player.Inventory.TakeItem(ItemManager.Instance.GenerateItemNetwork(5200001), true);
Console.WriteLine("Equipped a plain arrow: quiver holds " + player.Inventory.GetEquippedAmmunition().ToShortString());
Frames(0.1f);
Console.WriteLine("A few frames later: quiver holds " + player.Inventory.GetEquippedAmmunition().ToShortString());

ItemManager.Instance.DestroyItem(bow.UID);
Frames(0.1f);
Console.WriteLine("Bow destroyed: the player owns a Runic Arrow: " + player.Inventory.OwnsItem(RunicBowManager.RunicArrowID));

ItemManager.Instance.SceneLoaded = true;
ItemManager.Instance.FirstSyncCompleted = true;
SL.ResumeGameplay();
Frames(0.5f);
Console.WriteLine("Gameplay resumed: RunicBow status present: " + (bool)player.StatusEffectMngr.GetStatusEffectOfName("RunicBow"));

// Steps 0.02-second frames until the summed time reaches the given seconds, so Frames(0.6f) runs
// about 30 frames; float summation can add or drop one.
static void Frames(float seconds)
{
    for (float t = 0; t < seconds; t += 0.02f)
    {
        Time.StepFrame();
    }
}
