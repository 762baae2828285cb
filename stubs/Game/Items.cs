// Stand-in for the game Outward (its Assembly-CSharp, global namespace): items, their extensions,
// projectiles and effects, with only the members the Runic Bow calls or patches.
using System.Collections.Generic;
using UnityEngine;

public class Tag
{
}

public class Item : MonoBehaviour
{
    public int ItemID;
    public string UID;
    public int RemainingAmount = 1;
    public SaveTypes SaveType;
    internal string m_name;
    internal List<Tag> m_tags = new List<Tag>();

    public enum SaveTypes
    {
        Savable,
        DeleteOnGameQuit
    }

    public Character OwnerCharacter { get; private set; }

    public bool HasTag(Tag _tag)
    {
        return m_tags.Contains(_tag);
    }

    public string ToShortString()
    {
        return ItemID + "_" + m_name + "_" + UID;
    }

    public void TryQuickSlotUse()
    {
    }

    public void ChangeOwner(Character _newOwner)
    {
        OwnerCharacter = _newOwner;
    }

    internal void AboutToBeDestroyed()
    {
    }

    private void Start()
    {
    }
}

public class ItemContainer
{
    public readonly List<Item> Items = new List<Item>();
}

public class EquipmentSlot
{
    public enum EquipmentSlotIDs
    {
        RightHand,
        Quiver
    }
}

public class Equipment : Item
{
    public virtual EquipmentSlot.EquipmentSlotIDs EquipSlot => EquipmentSlot.EquipmentSlotIDs.RightHand;

    public void OnEquip(Character _char)
    {
    }
}

public class Weapon : Equipment
{
    public WeaponType Type;

    public enum WeaponType
    {
        Sword_1H,
        Bow
    }

    public ItemExtension GetExtension(string _extension)
    {
        return (ItemExtension)gameObject.components.Find(c => c.GetType().Name == _extension);
    }

    public void OnStartCharging()
    {
        GetComponent<WeaponLoadout>().Load();
    }
}

public class ProjectileWeapon : Weapon
{
    private bool m_fullyBent;

    public void UpdateProcessing()
    {
        m_fullyBent = ((WeaponCharger)GetExtension("WeaponCharger")).ChargeStarted;
    }
}

public class Ammunition : Equipment
{
    public Transform ProjectileFXPrefab;

    public override EquipmentSlot.EquipmentSlotIDs EquipSlot => EquipmentSlot.EquipmentSlotIDs.Quiver;
}

public class Skill : Item
{
}

public class AttackSkill : Skill
{
    public List<Weapon.WeaponType> RequiredWeaponTypes = new List<Weapon.WeaponType>();

    public bool OwnerHasAllRequiredItems(bool _TryingToActivate)
    {
        return OwnerCharacter && OwnerCharacter.CurrentWeapon && RequiredWeaponTypes.Contains(OwnerCharacter.CurrentWeapon.Type);
    }
}

public class RangeAttackSkill : AttackSkill
{
}

public class ItemExtension : MonoBehaviour
{
    public Item Item => GetComponent<Item>();

    public bool HasChanged { get; private set; }

    private void SetHasChanged()
    {
        HasChanged = true;
    }
}

public class WeaponLoadout : ItemExtension
{
    private int m_remainingShots;

    public int RemainingShots => m_remainingShots;

    public bool CanBeLoaded()
    {
        Character owner = Item.OwnerCharacter;
        return owner && owner.Inventory.GetEquippedAmmunition();
    }

    public void Load()
    {
        if (CanBeLoaded())
        {
            m_remainingShots = 1;
        }
    }

    public virtual void ReduceShotAmount(bool _destroyOnEmpty)
    {
        m_remainingShots--;
    }

    public void Unload()
    {
        m_remainingShots = 0;
    }

    public void DataSynced()
    {
    }
}

public class WeaponLoadoutItem : WeaponLoadout
{
    public bool ReduceAmmunitionOnLoad;
    private Ammunition m_loadedAmmunition;
    private List<Item> m_lastLoadedItems = new List<Item>();

    public override void ReduceShotAmount(bool _destroyOnEmpty)
    {
        base.ReduceShotAmount(_destroyOnEmpty);
    }

    public void ShootItemFromLoadout(ProjectileItem _projItem)
    {
    }
}

public class WeaponCharger : ItemExtension
{
    public bool ChargeStarted;
    public float StartChargeTime = -1f;

    public void ResetCharging()
    {
        ChargeStarted = false;
        StartChargeTime = -1f;
    }
}

public class SummonedEquipment : ItemExtension
{
    public Sprite StatusIcon;
    private bool m_unsummonWanted;

    public void FreeSummon(bool _expired)
    {
        ItemManager.Instance.DestroyItem(Item.UID);
    }
}

public class Projectile : MonoBehaviour
{
}

public enum EquipmentSoundMaterials
{
    Wood,
    Metal,
    None
}

public class RaycastProjectile : Projectile
{
    public GameObject ProjectileVisualsToDisable;
    public EquipmentSoundMaterials ImpactSoundMaterial;
}

public class ProjectileItem : MonoBehaviour
{
    public CollisionBehaviorTypes CollisionBehavior;
    public bool EphemeralProjectile;
    private int m_itemID;
    private Item m_item;
    private Projectile m_projectile;

    public enum CollisionBehaviorTypes
    {
        Destroyed,
        AtEndOfTrajectory
    }

    public void AssignVisual()
    {
    }

    public void ForceReturn()
    {
        m_projectile.gameObject.SetActive(false);
    }
}

public class ImbueStack
{
    public ParticleSystem[] ParticleSystems;
    public Transform ImbueFX;
}

public class ItemVisual : MonoBehaviour
{
    public void AddImbueFX(ImbueStack _newStack, Weapon _linkedWeapon)
    {
    }
}

public class UseLoadoutAmunition : MonoBehaviour
{
    public bool MainHand = true;
    public bool DestroyOnEmpty;
    public Character OwnerCharacter;

    public bool TryTriggerConditions()
    {
        return OwnerCharacter.Inventory.GetEquippedAmmunition();
    }

    public void ActivateLocally(Character _affectedCharacter, object[] _infos)
    {
        _affectedCharacter.CurrentWeapon.GetComponent<WeaponLoadout>().ReduceShotAmount(DestroyOnEmpty);
    }
}
