// Stand-in for the game Outward (its Assembly-CSharp, global namespace) and Photon: the managers the Runic Bow
// reads, each made on first use. ResourcesPrefabManager holds the vanilla prefabs that the packs and LateFix name.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class PhotonNetwork
{
    /// <summary>
    /// A settable static field here, while in Photon (PUN) isMasterClient is a read-only property.
    /// </summary>
    public static bool isMasterClient = true;

    /// <summary>
    /// True for any non-master here; in PUN it is true only when the client is also in a room.
    /// </summary>
    public static bool isNonMasterClientInRoom => !isMasterClient;
}

public static class Global
{
    public static readonly RPCManager RPCManager = new RPCManager();
}

public class RPCManager
{
    // The master applies the use at once; a client's use goes to the master, which is not in this process.
    public void SendSkillUseItem(string _itemUID, int _quantity)
    {
        if (PhotonNetwork.isMasterClient)
        {
            ItemManager.Instance.WorldItems[_itemUID].RemainingAmount -= _quantity;
        }
    }
}

public class ItemManager : MonoBehaviour
{
    public readonly SortedList<string, Item> WorldItems = new SortedList<string, Item>();
    public bool SceneLoaded;
    public bool FirstSyncCompleted;

    public static ItemManager Instance { get; } = new GameObject("ItemManager").AddComponent<ItemManager>();

    public Item GenerateItemNetwork(int _itemID)
    {
        Item item = Instantiate(ResourcesPrefabManager.Instance.GetItemPrefab(_itemID));
        item.UID = Guid.NewGuid().ToString("N");
        WorldItems.Add(item.UID, item);
        return item;
    }

    public void DestroyItem(string _itemUID)
    {
        if (!WorldItems.TryGetValue(_itemUID, out Item item))
        {
            return;
        }
        item.AboutToBeDestroyed();
        if (item.OwnerCharacter)
        {
            item.OwnerCharacter.Inventory.RemoveItem(item);
        }
        WorldItems.Remove(_itemUID);
        Destroy(item.gameObject);
    }
}

public class CharacterManager : MonoBehaviour
{
    public readonly Dictionary<string, Character> Characters = new Dictionary<string, Character>();

    public static CharacterManager Instance { get; } = new GameObject("CharacterManager").AddComponent<CharacterManager>();
}

public class NetworkLevelLoader : MonoBehaviour
{
    public bool IsGameplayPaused;

    public static NetworkLevelLoader Instance { get; } = new GameObject("NetworkLevelLoader").AddComponent<NetworkLevelLoader>();
}

public class EffectSynchronizer : MonoBehaviour
{
    public const int EffectCategoriesCount = 3;
    private List<string>[] m_categoryEffects;

    public void RegisterEffectReference(int _category, string _effectUID)
    {
        m_categoryEffects[_category].Add(_effectUID);
    }
}

public class ResourcesPrefabManager : MonoBehaviour
{
    public readonly Dictionary<int, Item> ItemPrefabs = new Dictionary<int, Item>();
    public readonly Dictionary<string, StatusEffect> StatusPrefabs = new Dictionary<string, StatusEffect>();

    public static ResourcesPrefabManager Instance { get; } = new GameObject("ResourcesPrefabManager").AddComponent<ResourcesPrefabManager>();

    public Item GetItemPrefab(int _itemID)
    {
        return ItemPrefabs.TryGetValue(_itemID, out Item item) ? item : null;
    }

    public StatusEffect GetStatusEffectPrefab(string _statusIdentifier)
    {
        return StatusPrefabs.TryGetValue(_statusIdentifier, out StatusEffect status) ? status : null;
    }

    // The vanilla prefabs: a bow, an arrow, a status and the six attack skills.
    private void Awake()
    {
        var bow = new GameObject("2200000_SimpleBow").AddComponent<ProjectileWeapon>();
        bow.ItemID = 2200000;
        bow.m_name = "Simple Bow";
        bow.Type = Weapon.WeaponType.Bow;
        bow.gameObject.AddComponent<WeaponLoadoutItem>();
        bow.gameObject.AddComponent<WeaponCharger>();
        ItemPrefabs[bow.ItemID] = bow;

        var projectile = new GameObject("ArrowProjectile");
        projectile.AddComponent<ProjectileItem>();
        projectile.AddComponent<RaycastProjectile>();
        var arrow = new GameObject("5200001_Arrow").AddComponent<Ammunition>();
        arrow.ItemID = 5200001;
        arrow.m_name = "Arrow";
        arrow.ProjectileFXPrefab = projectile.transform;
        ItemPrefabs[arrow.ItemID] = arrow;

        var status = new GameObject("Discipline").AddComponent<StatusEffect>();
        status.IdentifierName = "Discipline";
        status.StatusIcon = new Sprite();
        StatusPrefabs[status.IdentifierName] = status;

        foreach (int skillID in new[] { 8200100, 8200101, 8200102, 8200103, 2502001, 8200310 })
        {
            var skill = new GameObject(skillID + "_Skill").AddComponent<AttackSkill>();
            skill.ItemID = skillID;
            skill.RequiredWeaponTypes.Add(Weapon.WeaponType.Sword_1H);
            ItemPrefabs[skillID] = skill;
        }
    }
}
