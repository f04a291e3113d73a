// Stand-in for the Jotunn modding library: its item configs, custom items copied from the game's
// item prefabs and registered with ObjectDB, the vanilla-prefabs event, input blocking, and the
// configuration and network-compatibility attributes, which only hold values.
using System;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

public sealed class ConfigurationManagerAttributes { public bool? IsAdminOnly; }

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }
    public enum VersionStrictness { Patch }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel enforceMod, VersionStrictness enforceVersion) { EnforceModOnClients = enforceMod; EnforceSameVersion = enforceVersion; }
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }
}

namespace Jotunn.Configs
{
    public sealed class RequirementConfig { public string Item; public int Amount; }
    public sealed class ItemConfig
    {
        public string Name, Description, CraftingStation;
        public int StackSize = 1;
        public RequirementConfig[] Requirements = new RequirementConfig[0];
    }
}

namespace Jotunn.Entities
{
    /// <summary>A copy of a game item prefab under a new name, with the config's texts, stack size and recipe.</summary>
    public sealed class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public Recipe Recipe { get; }
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            var source = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(basePrefabName) : null;
            var sourceDrop = source ? source.GetComponent<ItemDrop>() : null;
            if (!sourceDrop) return;
            ItemPrefab = new GameObject(name);
            ItemPrefab.SetActive(false);
            ItemDrop = ItemPrefab.AddComponent<ItemDrop>();
            ItemDrop.m_itemData = sourceDrop.m_itemData.Clone();
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
            var shared = ItemDrop.m_itemData.m_shared;
            shared.m_name = itemConfig.Name ?? shared.m_name;
            shared.m_description = itemConfig.Description ?? shared.m_description;
            shared.m_maxStackSize = itemConfig.StackSize;
            Recipe = new Recipe { m_item = ItemDrop, m_craftingStation = itemConfig.CraftingStation, m_resources = itemConfig.Requirements.Select(r => (r.Item, r.Amount)).ToArray() };
        }
    }
}

namespace Jotunn.Managers
{
    public static class PrefabManager
    {
        public static event Action OnVanillaPrefabsAvailable;
        internal static void VanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();
    }

    public sealed class ItemManager
    {
        public static ItemManager Instance { get; } = new();
        /// <summary>Adds the item's prefab to ObjectDB and its recipe to the recipe list; false for a name already there.</summary>
        public bool AddItem(CustomItem customItem)
        {
            var db = ObjectDB.instance;
            if (!db || customItem?.ItemPrefab == null || db.GetItemPrefab(customItem.ItemPrefab.name)) return false;
            db.m_items.Add(customItem.ItemPrefab);
            db.m_recipes.Add(customItem.Recipe);
            return true;
        }
    }

    public static class GUIManager
    {
        public static bool IsInputBlocked { get; private set; }
        public static void BlockInput(bool state) => IsInputBlocked = state;
    }
}
