// Stand-in for the library SideLoader: its events, custom tags, type lookup and item visual links, and a
// plain reader of the mod's pack files (SL_Item and SL_StatusEffect XML under <plugin folder>/SideLoader/).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using HarmonyLib;
using UnityEngine;

namespace SideLoader
{
    public static class SL
    {
        private static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";

        public static event Action BeforePacksLoaded;

        public static event Action OnPacksLoaded;

        public static event Action OnGameplayResumed;

        // The host's setup: raises BeforePacksLoaded, loads the packs of the plugin folder, raises OnPacksLoaded.
        public static void Setup(string pluginFolder)
        {
            BeforePacksLoaded?.Invoke();
            string packs = Path.Combine(pluginFolder, "SideLoader");
            foreach (string file in Directory.GetFiles(Path.Combine(packs, "Items"), "*.xml", SearchOption.AllDirectories))
            {
                LoadItem(XElement.Load(file));
            }
            foreach (string file in Directory.GetFiles(Path.Combine(packs, "StatusEffects"), "*.xml", SearchOption.AllDirectories))
            {
                LoadStatus(XElement.Load(file));
            }
            OnPacksLoaded?.Invoke();
        }

        public static void ResumeGameplay()
        {
            OnGameplayResumed?.Invoke();
        }

        /// <summary>
        /// Only the target and new IDs, the name, the tags and the extension types are read from an
        /// SL_Item pack, and extensions get only their component type. SideLoader itself applies
        /// the rest of the template and the extension settings too, so other elements in the packs
        /// have no effect under this stub.
        /// </summary>
        private static void LoadItem(XElement pack)
        {
            Item item = UnityEngine.Object.Instantiate(ResourcesPrefabManager.Instance.GetItemPrefab((int)pack.Element("Target_ItemID")));
            item.ItemID = (int)pack.Element("New_ItemID");
            item.m_name = (string)pack.Element("Name");
            foreach (XElement tag in pack.Element("Tags")?.Elements("string") ?? Enumerable.Empty<XElement>())
            {
                item.m_tags.Add(CustomTags.Tags[tag.Value]);
            }
            foreach (XElement extension in pack.Element("ItemExtensions")?.Elements("SL_ItemExtension") ?? Enumerable.Empty<XElement>())
            {
                item.gameObject.AddComponent(AccessTools.TypeByName(((string)extension.Attribute(Xsi + "type")).Substring("SL_".Length)));
            }
            ResourcesPrefabManager.Instance.ItemPrefabs[item.ItemID] = item;
        }

        private static void LoadStatus(XElement pack)
        {
            StatusEffect status = UnityEngine.Object.Instantiate(ResourcesPrefabManager.Instance.GetStatusEffectPrefab((string)pack.Element("TargetStatusIdentifier")));
            status.IdentifierName = (string)pack.Element("StatusIdentifier");
            ResourcesPrefabManager.Instance.StatusPrefabs[status.IdentifierName] = status;
        }
    }

    public static class CustomTags
    {
        internal static readonly Dictionary<string, Tag> Tags = new Dictionary<string, Tag>();

        public static Tag CreateTag(string name)
        {
            if (!Tags.TryGetValue(name, out Tag tag))
            {
                Tags[name] = tag = new Tag();
            }
            return tag;
        }
    }

    public static class At
    {
        public static Type GetTypeByName(string fullName)
        {
            return AccessTools.TypeByName(fullName);
        }
    }

    public static class CustomItemVisuals
    {
        private static readonly Dictionary<int, ItemVisualsLink> Links = new Dictionary<int, ItemVisualsLink>();

        public static ItemVisualsLink GetOrAddVisualLink(Item item)
        {
            if (!Links.TryGetValue(item.ItemID, out ItemVisualsLink link))
            {
                Links[item.ItemID] = link = new ItemVisualsLink();
            }
            return link;
        }

        public class ItemVisualsLink
        {
            public Transform ItemSpecialVisuals;
        }
    }
}
