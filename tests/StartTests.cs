/*
 * Checks how both plug-ins start as GameFixture loads them. It covers Harmony patch counts per
 * owner id, startup log lines, plug-in metadata, and config files written back with defaults and
 * adjusted values. It also checks the registered class stone and its recipe, and a second load
 * with tamed animals disabled. The creature rule parsers are tested directly with mixed good and
 * bad entries.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using Computer.TamedAnimals;
using HarmonyLib;
using RenveNor.Core;
using RenveNor.Foundation.Classes;
using UnityEngine;
using Xunit;

[Collection("game")]
public sealed class StartTests
{
    /// <summary>
    /// Counts patched methods whose patch owners include this id. A method patched several times by
    /// the same owner counts once.
    /// </summary>
    static int Patched(string owner) => Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(owner));

    [Fact]
    public void EveryPatchOfBothPluginsApplies()
    {
        // The counts are exact, so adding or removing a patched method means updating them.
        Assert.Equal(10, Patched("com.examplemodder.renvenor.foundation"));
        Assert.Equal(14, Patched("com.computer.tamedanimals"));
    }

    [Fact]
    public void ClassesStartsWithItsSettingsAndRegistersTheClassStone()
    {
        // Single requires the line to be logged exactly once, so loading a plug-in twice in the
        // run would fail here.
        Assert.Single(GameFixture.Log("[Info   :Computer-classes] Computer-classes 0.3.1 loaded; patches active. Class Stone registration queued."));
        Assert.Single(GameFixture.Log("Registered Class Stone: "));
        var plugin = (BepInEx.BepInPlugin)System.Attribute.GetCustomAttribute(typeof(RenveNor.Foundation.RenveNorPlugin), typeof(BepInEx.BepInPlugin));
        Assert.Equal((PluginMetadata.Guid, PluginMetadata.Name, PluginMetadata.Version), (plugin.GUID, plugin.Name, plugin.Version));
        var file = File.ReadAllText(Path.Combine(GameFixture.ConfigDir, "com.examplemodder.renvenor.foundation.cfg"));
        // The fixture wrote 9, but the range is 1 to 5, so both the rewritten file and
        // ExperienceMultiplier hold 5.
        Assert.Contains("# Acceptable value range: From 1 to 5\nClass XP multiplier = 5", file);
        // These two keys are absent from the fixture's file, so they show defaults being written
        // back.
        Assert.Contains("Tank block stamina reduction = 0.15", file);
        Assert.Contains("Berserker melee radius bonus = 1", file);
        Assert.Contains("Combat class change lock = 20", file);
        Assert.Equal(5, ClassService.ExperienceMultiplier);

        var stone = ObjectDB.instance.GetItemPrefab("RenveNor_ClassStone").GetComponent<ItemDrop>().m_itemData;
        Assert.Equal(("Class Stone", ItemDrop.ItemData.ItemType.Consumable, 1), (stone.m_shared.m_name, stone.m_shared.m_itemType, stone.m_shared.m_maxStackSize));
        // The class stone is crafted from Stone, and Stone must still be a plain material
        // afterwards.
        Assert.Equal(ItemDrop.ItemData.ItemType.Material, ObjectDB.instance.GetItemPrefab("Stone").GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType);
        // Single means registration produced exactly one recipe for the stone.
        var recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item.m_itemData == stone);
        Assert.Equal("piece_workbench", recipe.m_craftingStation);
        Assert.Equal(new[] { ("Stone", 1) }, recipe.m_resources);
    }

    [Fact]
    public void TamedAnimalsStartsWithTheUsersSettings()
    {
        // The ride key is not in the fixture's file, while the hitch key comes from it.
        Assert.Single(GameFixture.Log("[Info   :Computer-TamedAnimals] Computer-TamedAnimals 0.1.0 loaded. Ride: R + LeftShift; hitch: J + LeftControl"));
        // The user wrote HitchRange = 1, yet it reads 2 and the file holds 2. TamingSeconds 10 is
        // kept.
        Assert.Equal((2f, 10f, 10f), (Plugin.Settings.HitchRange, Plugin.Settings.TamingTime, Plugin.Settings.BreakDistance));
        // "Troll" without "=" is warned about once, and the later Troll=RawMeat,DeerMeat entry is
        // the one kept.
        Assert.Single(GameFixture.Log("[Warning:Computer-TamedAnimals] Invalid food rule: Troll"));
        Assert.Equal(new[] { "RawMeat", "DeerMeat" }, Plugin.Settings.Foods["Troll"]);
        var file = File.ReadAllText(Path.Combine(GameFixture.ConfigDir, "com.computer.tamedanimals.cfg"));
        // Keys the user never wrote are expected in the file, along with the comment describing
        // cart pullers.
        foreach (var key in new[] { "Enabled = True", "AdditionalCreatures = Neck,", "SeatOffsets = Boar=", "FedSeconds = 600", "HitchRange = 2", "PreventAttachedDamage = True", "RideKey = R + LeftShift", "## Prefab names allowed to pull carts." })
            Assert.Contains(key, file);
    }

    [Fact]
    public void DisabledTamedAnimalsPatchesNothingAndIgnoresKeys()
    {
        // Loading another instance replaces the static Settings and Log, so both are saved here.
        // The finally block restores them and destroys the extra plug-in.
        var (settings, log) = (Plugin.Settings, Plugin.Log);
        var root = Path.Combine(GameFixture.Root, "disabled");
        Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(root, "BepInEx", "config", "com.computer.tamedanimals.cfg"), "[General]\nEnabled = false\n");
        var player = GameFixture.NewPlayer();
        var plugin = Chainloader.LoadPlugins(root, typeof(Plugin).Assembly).Single();
        try
        {
            Assert.False(Plugin.Settings.Enabled);
            // The count is unchanged, so the disabled instance patches no method that was not
            // already patched.
            Assert.Equal(14, Patched("com.computer.tamedanimals"));
            GameFixture.Press(KeyCode.LeftShift, KeyCode.R);
            Assert.Null(player.m_lastMessage);
        }
        finally { Object.Destroy(plugin.gameObject); (Plugin.Settings, Plugin.Log) = (settings, log); }
    }

    [Fact]
    public void CreatureRulesAcceptGoodEntriesAndWarnAboutBadOnes()
    {
        var warnings = new List<string>();
        // Entries are trimmed, blanks are dropped and a repeated name keeps its first position.
        Assert.Equal(new[] { "Neck", "Troll" }, CreatureRules.Names(" Neck, ,Troll,Neck").ToArray());
        Assert.Empty(CreatureRules.Names(null));

        // The empty segment is skipped silently. "Troll" lacks "=", "Neck2=" has no foods,
        // "=RawMeat" has no name and "A=B=C" has two "=", so each of these warns. The later
        // Neck=DeerMeat replaces the earlier Neck list.
        var foods = CreatureRules.Foods("Neck=RawMeat, FishRaw;;Troll;Neck2=;=RawMeat;A=B=C;Neck=DeerMeat", warnings.Add);
        Assert.Equal(new[] { "Neck" }, foods.Keys.ToArray());
        Assert.Equal(new[] { "DeerMeat" }, foods["Neck"]);
        Assert.Equal(new[] { "Invalid food rule: Troll", "Invalid food rule: Neck2=", "Invalid food rule: =RawMeat", "Invalid food rule: A=B=C" }, warnings);

        warnings.Clear();
        // The second Troll entry wins. Boar has two numbers, Wolf has a non-number, Ulv's 99 and
        // Neck's NaN are refused, while Lox accepts 1e1 and ±15.
        var offsets = CreatureRules.Offsets("Troll=0,4.2,-0.3;Boar=0,1;Wolf=0,x,0;Ulv=0,99,0;Neck=0,NaN,0;Lox=1e1,-15,15;Troll=1,2,3", warnings.Add);
        Assert.Equal(new[] { 1f, 2f, 3f }, offsets["Troll"]);
        Assert.Equal(new[] { 10f, -15f, 15f }, offsets["Lox"]);
        Assert.Equal(2, offsets.Count);
        Assert.Equal(new[] { "Invalid riding offset: Boar=0,1", "Invalid riding offset: Wolf=0,x,0", "Invalid riding offset: Ulv=0,99,0", "Invalid riding offset: Neck=0,NaN,0" }, warnings);
    }
}
