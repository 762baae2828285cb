// Stand-in for the game Outward (its Assembly-CSharp, global namespace): characters, their inventory,
// equipment, stats, statuses and UI, with only the members the Runic Bow calls or patches.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class PlayerSystem
{
}

public class Character : MonoBehaviour
{
    public string Name;
    public string UID;
    public bool IsLocalPlayer;
    public PlayerSystem OwnerPlayerSys;
    public bool HasEventOnDeath;
    public bool RangeSkillAim;
    private bool m_currentlyChargingAttack;
    private bool m_bowDrawn;

    public CharacterInventory Inventory => GetComponent<CharacterInventory>();

    public CharacterStats Stats => GetComponent<CharacterStats>();

    public StatusEffectManager StatusEffectMngr => GetComponent<StatusEffectManager>();

    public CharacterUI CharacterUI => GetComponent<CharacterUI>();

    public Weapon CurrentWeapon => Inventory.Equipment.GetEquippedItem(EquipmentSlot.EquipmentSlotIDs.RightHand) as Weapon;

    // The parts of the character prefab.
    private void Awake()
    {
        UID = Guid.NewGuid().ToString("N");
        CharacterManager.Instance.Characters.Add(UID, this);
        gameObject.AddComponent<CharacterInventory>();
        gameObject.AddComponent<CharacterEquipment>();
        gameObject.AddComponent<PlayerCharacterStats>();
        gameObject.AddComponent<StatusEffectManager>();
        gameObject.AddComponent<CharacterUI>();
    }

    public void StartAttack(int _type, int _id)
    {
        m_currentlyChargingAttack = true;
        CurrentWeapon.GetComponent<WeaponLoadout>().Load();
    }

    public void AttackReleased()
    {
        m_currentlyChargingAttack = false;
    }

    public void BowRelease()
    {
        m_bowDrawn = false;
    }
}

public class CharacterInventory : MonoBehaviour
{
    public readonly List<string> PlayedSounds = new List<string>();
    private Character m_character;

    public ItemContainer Pouch { get; } = new ItemContainer();

    public CharacterEquipment Equipment => GetComponent<CharacterEquipment>();

    private void Awake()
    {
        m_character = GetComponent<Character>();
    }

    public bool OwnsItem(int _itemID)
    {
        return GetOwnedItems(_itemID).Count > 0;
    }

    public List<Item> GetOwnedItems(int _itemID)
    {
        return Pouch.Items.Concat(Equipment.equipped).Where(i => i.ItemID == _itemID).ToList();
    }

    public Ammunition GetEquippedAmmunition()
    {
        return Equipment.GetEquippedItem(EquipmentSlot.EquipmentSlotIDs.Quiver) as Ammunition;
    }

    public void TakeItem(Item _item, bool _tryToEquip)
    {
        TakeItemToPouch(_item);
        if (_tryToEquip && _item is Equipment equipment && Pouch.Items.Contains(equipment))
        {
            Equipment.EquipItem(equipment, false);
        }
    }

    public void TakeItemToPouch(Item _item)
    {
        if (_item.OwnerCharacter)
        {
            _item.OwnerCharacter.Inventory.RemoveItem(_item);
        }
        _item.ChangeOwner(m_character);
        Pouch.Items.Add(_item);
    }

    internal void RemoveItem(Item _item)
    {
        Pouch.Items.Remove(_item);
        Equipment.equipped.Remove(_item as Equipment);
    }

    public void PlayEquipSFX(Equipment _equipment)
    {
        PlayedSounds.Add("equip " + _equipment.ItemID);
    }

    public void PlayUnequipSFX(Equipment _equipment)
    {
        PlayedSounds.Add("unequip " + _equipment.ItemID);
    }
}

public class CharacterEquipment : MonoBehaviour
{
    internal readonly List<Equipment> equipped = new List<Equipment>();
    private Character m_character;

    private void Awake()
    {
        m_character = GetComponent<Character>();
    }

    public Equipment GetEquippedItem(EquipmentSlot.EquipmentSlotIDs _slot)
    {
        return equipped.Find(e => e.EquipSlot == _slot);
    }

    public void EquipItem(Equipment _item, bool _playAnim)
    {
        CharacterInventory inventory = m_character.Inventory;
        Equipment current = GetEquippedItem(_item.EquipSlot);
        if (current)
        {
            UnequipItem(current, false, inventory.Pouch);
        }
        inventory.Pouch.Items.Remove(_item);
        equipped.Add(_item);
        _item.OnEquip(m_character);
        inventory.PlayEquipSFX(_item);
    }

    public void UnequipItem(Equipment _itemToUnequip, bool _playAnim, ItemContainer _container)
    {
        equipped.Remove(_itemToUnequip);
        _container.Items.Add(_itemToUnequip);
        m_character.Inventory.PlayUnequipSFX(_itemToUnequip);
    }
}

public class CharacterStats : MonoBehaviour
{
    public float CurrentMana;
    public float ManaCostModifier = 1f;

    public float GetFinalManaConsumption(Tag[] _tags, float _manaConsumption)
    {
        return _manaConsumption * ManaCostModifier;
    }

    public void UseMana(Tag[] _tags, float _amount)
    {
        CurrentMana -= GetFinalManaConsumption(_tags, _amount);
    }
}

public class PlayerCharacterStats : CharacterStats
{
    public void OnUpdateStats()
    {
    }
}

public class StatusEffect : MonoBehaviour
{
    public string IdentifierName;
    public Sprite StatusIcon;
}

public class StatusEffectManager : MonoBehaviour
{
    private readonly List<StatusEffect> m_statuses = new List<StatusEffect>();
    private Character m_character;

    private void Awake()
    {
        m_character = GetComponent<Character>();
    }

    public StatusEffect AddStatusEffect(StatusEffect _statusEffect, Character _source, string[] _modifiers)
    {
        StatusEffect status = Instantiate(_statusEffect);
        m_statuses.Add(status);
        return status;
    }

    public StatusEffect GetStatusEffectOfName(string _statusIdentifier)
    {
        return m_statuses.Find(s => s.IdentifierName == _statusIdentifier);
    }

    public void CleanseStatusEffect(StatusEffect _status)
    {
        m_statuses.Remove(_status);
        Destroy(_status.gameObject);
    }
}

public class CharacterUI : MonoBehaviour
{
    public readonly List<string> Shown = new List<string>();

    public void ShowInfoNotificationLoc(string _localizationKey)
    {
        Shown.Add(_localizationKey);
        Console.WriteLine("[Notification] " + _localizationKey);
    }
}
